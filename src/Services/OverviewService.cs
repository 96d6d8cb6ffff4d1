/*
 * Builds the Overview snapshot in three independent steps: task state and parsed wbadmin
 * arguments, then free space on the target, then the newest outcome from the backup log. Each step
 * has its own try block, so a failure is logged and only that step's fields stay unset. The target
 * step runs only if the task step parsed the arguments. The interrupted flag at the end compares
 * the task's last start with the log's last outcome.
 */
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32.TaskScheduler;
using BackupPanel.Models;

namespace BackupPanel.Services;

/// <summary>
/// Stanje za Pregled i Akcije: backup zadatak, cilj i njegov prostor, zadnji ishod iz dnevnika.
/// Svaki Windows poziv koji ne uspije bilježi se u dnevnik i ostavlja svoj dio praznim.
/// </summary>
public static class OverviewService
{
    private static Localization L => Localization.Instance;

    public static OverviewSnapshot Load()
    {
        var s = new OverviewSnapshot();
        BackupSettings? settings = null;
        try
        {
            using var ts = new TaskService();
            var task = ts.GetTask(BackupTask.Name);
            if (task != null)
            {
                s.TaskFound = true;
                s.TaskState = task.State.ToString();
                s.JobRunning = task.State == TaskState.Running;
                // Times with a year of 2000 or earlier are treated as no recorded run, leaving
                // LastRunTime, LastJobStart and LastTaskResult unset.
                if (task.LastRunTime.Year > 2000)
                {
                    s.LastRunTime = task.LastRunTime;
                    s.LastJobStart = task.LastRunTime;
                    s.LastTaskResult = task.LastTaskResult;
                }
                if (task.NextRunTime.Year > 2000) s.NextRunTime = task.NextRunTime;
                var schedule = ScheduleService.Read(task);
                s.ScheduleSummary = schedule.Summary;
                settings = BackupSettingsService.ParseArguments(BackupTask.WbadminAction(task.Definition)?.Arguments ?? "");
                s.BackupTarget = settings.TargetRaw;
                // With -allCritical the text is the critical-contents label plus any included
                // volumes after " + ". Without it, the included volumes are formatted into the
                // volumes label.
                s.ActionSummary = settings.AllCritical
                    ? L["Prg_ContentsCritical"] + (settings.IncludeVolumes.Count > 0 ? " + " + string.Join(", ", settings.IncludeVolumes) : "")
                    : L.GetFormat("Prg_ContentsVolumes", string.Join(", ", settings.IncludeVolumes));
            }
        }
        catch (Exception ex) { AppLogger.Log("Pregled", "Task: " + ex.Message); }

        // This is skipped when there is no task or the task step failed, which leaves the target
        // fields empty.
        if (settings != null) LoadTarget(s, settings);

        try
        {
            // The log is read in full, newest first, and the first Succeeded, Failed or Canceled
            // entry is the last outcome. Completed entries are not counted here.
            var outcome = BackupLogService.Load(null).FirstOrDefault(e =>
                e.Kind is BackupLogKind.Succeeded or BackupLogKind.Failed or BackupLogKind.Canceled);
            if (outcome != null)
            {
                s.Outcome = outcome.Kind switch
                {
                    BackupLogKind.Succeeded => BackupOutcomeKind.Success,
                    BackupLogKind.Canceled => BackupOutcomeKind.Canceled,
                    _ => BackupOutcomeKind.Failed,
                };
                // For example, a last start at 22:00, a last outcome at 21:30 and a task that is
                // no longer running mark the job as interrupted.
                s.OutcomeTime = outcome.Time;
                s.OutcomeMessage = outcome.Message;
            }
        }
        catch (Exception ex) { AppLogger.Log("Pregled", "Log: " + ex.Message); }

        // Zadnje pokretanje bez ishoda nakon njega, a zadatak više ne radi → posao je prekinut.
        s.JobInterrupted = s.LastJobStart != null && !s.JobRunning
            && (s.OutcomeTime == null || s.OutcomeTime < s.LastJobStart);
        return s;
    }

    private static void LoadTarget(OverviewSnapshot s, BackupSettings settings)
    {
        try
        {
            // GetDiskFreeSpaceEx wants a trailing backslash, also on a UNC path.
            string? root = settings.TargetIsUnc ? settings.TargetUncPath + @"\"
                : settings.TargetDriveLetter != "" ? settings.TargetDriveLetter + @"\" : null;
            // A target that resolved to neither a drive letter nor a UNC path leaves the display
            // and disk fields unset.
            if (root == null) return;
            if (settings.TargetIsUnc)
                s.TargetDisplay = settings.TargetUncPath;
            else
            {
                var drive = new DriveInfo(settings.TargetDriveLetter);
                s.TargetDisplay = drive.IsReady && drive.VolumeLabel != ""
                    ? $"{drive.VolumeLabel} ({settings.TargetDriveLetter})" : settings.TargetDriveLetter;
            }
            // If the call fails, for example on an unreachable share, DiskFound stays false and
            // the sizes stay zero.
            if (GetDiskFreeSpaceEx(root, out long free, out long total, out _))
            {
                s.DiskFound = true;
                s.DiskFreeBytes = free;
                s.DiskTotalBytes = total;
            }
        }
        catch (Exception ex) { AppLogger.Log("Pregled", "Target: " + ex.Message); }
    }

    /// <summary>TB s dvije decimale, GB s jednom, inače MB (binarne jedinice).</summary>
    public static string FormatSize(long b)
    {
        // The thresholds are 2^40 and 2^30 bytes. For example, 1_610_612_736 bytes gives "1.5 GB"
        // and 5_242_880 gives "5 MB". The decimal separator follows the current culture.
        if (b >= 1_099_511_627_776) return $"{b / 1_099_511_627_776.0:0.##} TB";
        if (b >= 1_073_741_824)     return $"{b / 1_073_741_824.0:0.#} GB";
        return $"{b / 1_048_576.0:0.#} MB";
    }

    /// <summary>"\\?\Volume{…}\" → "D:" preko Win32_Volume; null ako volumen nema slovo.</summary>
    public static string? ResolveVolumeGuid(string volumePath)
    {
        try
        {
            // Trailing backslashes are trimmed on both sides before the case-insensitive
            // comparison, so paths written with or without the final '\' match. No matching
            // volume, or a WMI failure, gives null.
            var wanted = volumePath.TrimEnd('\\');
            using var search = new ManagementObjectSearcher("SELECT DeviceID, DriveLetter FROM Win32_Volume");
            foreach (ManagementBaseObject o in search.Get())
            {
                if (string.Equals((o["DeviceID"]?.ToString() ?? "").TrimEnd('\\'), wanted, StringComparison.OrdinalIgnoreCase))
                    return o["DriveLetter"] is string letter && letter != "" ? letter : null;
            }
        }
        catch (Exception ex) { AppLogger.Log("Pregled", "ResolveVolumeGuid: " + ex.Message); }
        return null;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDiskFreeSpaceEx(string directory, out long freeBytesAvailable,
        out long totalBytes, out long totalFreeBytes);
}
