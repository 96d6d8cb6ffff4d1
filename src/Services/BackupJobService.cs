/*
 * Both methods look up the one scheduled backup task by name and report failure as false plus a
 * message, never as an exception, and each result is logged. StartBackupNow only asks Task
 * Scheduler to run the task. StopJob runs wbadmin to stop the current job and then stops the task
 * if it is still running.
 */
using System.Diagnostics;
using Microsoft.Win32.TaskScheduler;

namespace BackupPanel.Services;

/// <summary>Pokretanje backup zadatka odmah i zaustavljanje posla koji radi.</summary>
public static class BackupJobService
{
    public static bool StartBackupNow(out string error)
    {
        error = "";
        try
        {
            using var ts = new TaskService();
            var task = ts.GetTask(BackupTask.Name);
            if (task == null)
            {
                error = Localization.Instance["Job_NoTask"];
                return false;
            }
            // True here only means the task was started, not that the backup succeeded.
            task.Run();
            AppLogger.Log("Posao", "Backup task started");
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            AppLogger.Log("Posao", "StartBackupNow: " + ex.Message);
            return false;
        }
    }

    /// <summary>"wbadmin stop job -quiet", zatim zaustavi i sam zadatak ako još radi.</summary>
    public static bool StopJob(out string error)
    {
        error = "";
        try
        {
            var psi = new ProcessStartInfo("wbadmin", "stop job -quiet")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var p = Process.Start(psi)!;
            // stderr se čita usporedno, da pun pipe ne zaustavi wbadmin dok se čeka stdout.
            var errors = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEnd() + errors.Result;
            p.WaitForExit(60_000);

            using var ts = new TaskService();
            var task = ts.GetTask(BackupTask.Name);
            // The task is stopped before wbadmin's exit code is checked, so this happens whether
            // or not wbadmin succeeded.
            if (task?.State == TaskState.Running) task.Stop();

            if (p.ExitCode != 0)
            {
                // The combined stdout and stderr text is used as the message, and only empty
                // output falls back to the bare exit code.
                error = string.IsNullOrWhiteSpace(output) ? $"wbadmin exit code {p.ExitCode}" : output.Trim();
                AppLogger.Log("Posao", $"stop job → {p.ExitCode}");
                return false;
            }
            AppLogger.Log("Posao", "Backup job stopped");
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            AppLogger.Log("Posao", "StopJob: " + ex.Message);
            return false;
        }
    }
}
