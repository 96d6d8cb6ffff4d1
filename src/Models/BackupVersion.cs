/*
 * Describes one stored backup version and its volumes, plus a mounted backup image, and derives
 * display text from the raw values. Sizes are formatted by OverviewService.FormatSize and labels
 * come from Localization, so both must be usable whenever the text properties are read.
 */
using System.IO;
using BackupPanel.Services;

namespace BackupPanel.Models;

public class BackupVersionInfo
{
    public DateTime Time {  get; set; }
    public string   Machine {  get; set; } = "";
    public long     TotalBytes {  get; set; }
    public List<BackupVolumeInfo> Volumes {  get; set; } = [];
    public bool     AllCritical {  get; set; }
    public string   FolderPath {  get; set; } = "";
    public bool     SystemState {  get; set; }

    /// <summary>
    /// Uses the invariant culture with two-digit month, day, hour and minute in 24-hour form, so
    /// the text is the same under every user locale.
    /// </summary>
    public string WbadminVersionId => Time.ToString("MM/dd/yyyy-HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    public string SizeText => OverviewService.FormatSize(TotalBytes);
    public string ContentsText => Localization.Instance[AllCritical ? "Ver_SystemImage" : "Ver_DrivesOnly"];
    public string DrivesText => string.Join(", ", Volumes.Select(x => x.Path));
}

public class BackupVolumeInfo
{
    /// <summary>"C:" / "\\?\Volume{GUID}\" → source drive path</summary>
    public string Path {  get; set; } = "";
    /// <summary>vhdx file name</summary>
    public string RawName {  get; set; } = "";
    /// <summary>Backup source volume name</summary>
    public string Description {  get; set; } = "";

    public long VhdxBytes {  get; set; }
    public string? VhdxName {  get; set; }


    public string Tooltip
    {
        get
        {
            var sb = new System.Text.StringBuilder(Description);
            // The description is followed by a newline, then either the vhdx name with its size or
            // the no-vhdx text, chosen by whether VhdxName is null.
            sb.Append('\n').Append(VhdxName is not null
                 ? Localization.Instance.GetFormat("Ver_TipVhdx", VhdxName, SizeText)
                 : Localization.Instance["Ver_TipNoVhdx"]);
            return sb.ToString();
        }
    }

    public string SizeText => OverviewService.FormatSize(VhdxBytes);
}

public class MountedBackupVolume
{
    public string ImagePath { get; set; } = "";
    public int? DiskNumber { get; set; }
    public List<string> MountPoints { get; set; } = [];
    public int PartitionCount { get; set; }
    public bool ManagedByApp { get; set; }
    public DateTime MountedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// Prefers the first mount point that exists as a directory, then the first listed one, and
    /// returns an empty string when the list is empty.
    /// </summary>
    public string PrimaryMountPoint =>
        MountPoints.FirstOrDefault(Directory.Exists) ?? MountPoints.FirstOrDefault() ?? "";

    public string MountPointsText => string.Join(", ", MountPoints);
}
