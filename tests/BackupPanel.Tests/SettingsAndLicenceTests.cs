using BackupPanel.Services;
using Xunit;

namespace BackupPanel.Tests;

public class SettingsAndLicenceTests
{
    [Fact]
    public void SettingsStartWithDefaultsAndPersistAcrossReload()
    {
        var first = AppSettings.Load();
        Assert.Equal(("HR", AppTheme.Dark, "pregled", double.MinValue),
            (first.Language, first.Theme, first.SelectedSection, first.WindowLeft));

        first.Language = "EN";
        first.Theme = AppTheme.Light;
        first.WindowLeft = 12.5;
        first.WindowMaximized = true;
        first.SelectedSection = "log";
        first.Save();
        AppSettings.SetValue("Update", "Url", "http://127.0.0.1:1/v.txt");

        var reloaded = AppSettings.Load();
        Assert.Equal(("EN", AppTheme.Light, "log", 12.5, true),
            (reloaded.Language, reloaded.Theme, reloaded.SelectedSection, reloaded.WindowLeft, reloaded.WindowMaximized));
        Assert.Equal("http://127.0.0.1:1/v.txt", AppSettings.GetValue("Update", "Url", ""));

        AppSettings.DeleteValue("Update", "Url");
        Assert.Equal("default", AppSettings.GetValue("Update", "Url", "default"));
        new AppSettings().Save();
    }

    [Theory]
    [InlineData("XAZAZ")]                 // too short
    [InlineData("AAZAZAZAZAZA")]          // no X in front
    [InlineData("XAZAZAZAZAZA")]          // build digits missing
    public void ActivationRefusesBadCodesAndStaysMissing(string code)
    {
        Assert.Equal(Licenca.ActivationState.Missing, Licenca.CheckActivation());
        Assert.False(Licenca.ValidateActivationCode(code));
        Assert.False(Licenca.Activate(code));
        Assert.Equal(Licenca.ActivationState.Missing, Licenca.CheckActivation());
    }

    [Fact]
    public void CodeOnlyInSettingsIsAMismatchNotAnActivation()
    {
        AppSettings.SetValue("Licenca", "Sifra", "ABCD-EFGH-IJ");
        Assert.Equal(Licenca.ActivationState.Mismatch, Licenca.CheckActivation());
        Licenca.Deactivate();
        Assert.Equal(Licenca.ActivationState.Missing, Licenca.CheckActivation());
    }

    [Theory]
    [InlineData("AZZZZ")]                // too short
    [InlineData("1ZZZZZZZZZ")]           // first character is not a letter
    [InlineData("AZZZZZZZZZ")]           // no version digits
    public void InstallCodeIsRefused(string code) =>
        Assert.False(Licenca.ValidateInstallCode(code, "1002"));
}
