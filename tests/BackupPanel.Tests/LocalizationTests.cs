using BackupPanel;
using Xunit;

namespace BackupPanel.Tests;

public class LocalizationTests
{
    [Fact]
    public void LanguagesAreFoundHrIsDefaultAndEnLoads()
    {
        var l = new Localization();
        Assert.Contains(l.AvailableLanguages, x => x.Code == "HR" && x.Name == "Hrvatski");
        Assert.Contains(l.AvailableLanguages, x => x.Code == "EN" && x.Name == "English");
        Assert.Equal("HR", l.CurrentCode);
        Assert.Equal("Pregled", l["Sec_Pregled"]);

        l.Load("EN");
        Assert.Equal("Overview", l["Sec_Pregled"]);
        Assert.Equal("Every 3 days at 02:05", l.GetFormat("Pos_SchedEveryNDays", 3, "02:05"));
        Assert.Equal("No_Such_Key", l["No_Such_Key"]);
    }
}
