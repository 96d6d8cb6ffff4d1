/*
 * Display items for picking a target drive and the volumes to include, showing the label with the
 * letter in parentheses, or just the letter when the label is empty.
 */
namespace BackupPanel.Models;

public class TargetDriveItem
{
    public string Letter     { get; set; } = "";
    public string Label      { get; set; } = "";
    public string VolumeGuid { get; set; } = "";
    public long   FreeBytes  { get; set; }
    public long   TotalBytes { get; set; }
    public bool   IsCurrent  { get; set; }

    public string Display => string.IsNullOrEmpty(Label) ? Letter : $"{Label} ({Letter})";
    public string FreeText  => FormatSize(FreeBytes);
    public string TotalText => FormatSize(TotalBytes);

    /// <summary>
    /// Binary units: at least 2^40 bytes gives TB with up to two decimals, at least 2^30 gives GB,
    /// and anything else gives MB; e.g. 1,610,612,736 bytes gives 1.5 GB.
    /// </summary>
    private static string FormatSize(long b)
    {
        if (b >= 1_099_511_627_776) return $"{b / 1_099_511_627_776.0:0.##} TB";
        if (b >= 1_073_741_824)     return $"{b / 1_073_741_824.0:0.#} GB";
        return $"{b / 1_048_576.0:0.#} MB";
    }
}

public class IncludeVolumeItem
{
    public string Letter    { get; set; } = "";
    public string Label     { get; set; } = "";
    public bool   IsChecked { get; set; }

    public string Display => string.IsNullOrEmpty(Label) ? Letter : $"{Label} ({Letter})";
}
