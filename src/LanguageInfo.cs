namespace BackupPanel;

/// <summary>One language file found in Languages/ (its "# Code:" and "# Name:" lines).</summary>
public class LanguageInfo
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
}
