/*
 * Holds one backup log event as plain settable properties and derives three display strings from
 * them, each looked up through Localization.Instance so it follows the current language.
 */
using BackupPanel.Services;
using System;

namespace BackupPanel.Models;

public class BackupLogEntry
{
    public DateTime Time { get; set; }
    public int EventId { get; set; }
    public byte? Level { get; set; }
    public long? RecordId { get; set; }
    public int? ProcessId { get; set; }
    public int? ThreadId { get; set; }
    public BackupLogKind Kind { get; set; }
    public TimeSpan? Duration { get; set; }
    public string ProviderName { get; set; } = "";
    public string MachineName { get; set; } = "";
    public string TaskDisplayName { get; set; } = "";
    public string OpcodeDisplayName { get; set; } = "";
    public string KeywordsDisplayNames { get; set; } = "";
    public string Message { get; set; } = "";
    public string Summary { get; set; } = "";

    /// <summary>
    /// Under an hour this shows rounded minutes, e.g. 45.4 minutes gives "45 min"; otherwise it
    /// shows whole hours plus the minute component, e.g. 135 minutes gives "2 h 15 min". A null
    /// duration shows an empty string.
    /// </summary>
    public string DurationText => Duration == null ? ""
        : Duration.Value.TotalMinutes < 60 ? $"{(int)Math.Round(Duration.Value.TotalMinutes)} min"
        : $"{(int)Duration.Value.TotalHours} h {Duration.Value.Minutes} min";
    /// <summary>
    /// Levels 1 and 2 share the error text; any other value, such as 0 or 5, is shown as its
    /// number, and a null level as an empty string.
    /// </summary>
    public string LevelText => Level switch
    {
        1 or 2 => Localization.Instance["Log_LevelError"],
        3 => Localization.Instance["Log_LevelWarning"],
        4 => Localization.Instance["Log_LevelInformation"],
        _ => Level?.ToString() ?? "",
    };
    /// <summary>
    /// Any kind not listed here falls back to the information text.
    /// </summary>
    public string KindText => Kind switch
    {
        BackupLogKind.Started => Localization.Instance["Log_TypeStarted"],
        BackupLogKind.Succeeded => Localization.Instance["Log_TypeSuccess"],
        BackupLogKind.Failed => Localization.Instance["Log_TypeFailed"],
        BackupLogKind.Canceled => Localization.Instance["Log_TypeCanceled"],
        BackupLogKind.Completed => Localization.Instance["Log_TypeCompleted"],
        BackupLogKind.Warning => Localization.Instance["Log_LevelWarning"],
        BackupLogKind.Error => Localization.Instance["Log_LevelError"],
        _ => Localization.Instance["Log_LevelInformation"],
    };
}
