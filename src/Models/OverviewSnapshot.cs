/*
 * Collects in one mutable object the values an overview shows: scheduled task times and state,
 * target disk space, the last backup outcome, and whether a job is running or was interrupted.
 */
namespace BackupPanel.Models;

public class OverviewSnapshot
{
    public bool TaskFound { get; set; }
    public DateTime? LastRunTime { get; set; }
    public int LastTaskResult { get; set; }
    public DateTime? NextRunTime { get; set; }
    public string TaskState { get; set; }           = "";
    public string ScheduleSummary { get; set; }     = "";
    public string ActionSummary { get; set; }       = "";
    public string BackupTarget { get; set; }        = "";

    public bool DiskFound { get; set; }
    public long DiskFreeBytes { get; set; }
    public long DiskTotalBytes { get; set; }
    public string TargetDisplay { get; set; }       = "";

    /// <summary>
    /// Stays Unknown until an outcome is assigned.
    /// </summary>
    public BackupOutcomeKind Outcome { get; set; }  = BackupOutcomeKind.Unknown;
    public DateTime? OutcomeTime { get; set; }
    public string OutcomeMessage { get; set; }      = "";

    public bool JobRunning { get; set; }

    public bool JobInterrupted { get; set; }
    public DateTime? LastJobStart { get; set; }
}
