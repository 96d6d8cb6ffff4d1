/*
 * Enumerates backup log entry kinds and backup outcomes; Unknown is the outcome's default value.
 */
namespace BackupPanel.Models;

public enum BackupLogKind
{
    Started,
    Succeeded,
    Failed,
    Canceled,
    Completed,
    Information,
    Warning,
    Error
}

public enum BackupOutcomeKind
{
    Unknown,
    Success,
    Canceled,
    Failed
}
