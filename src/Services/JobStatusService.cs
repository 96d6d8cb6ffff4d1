/*
 * Reports on Windows Server Backup processes and recovers from a stuck engine. IsJobRunning does a
 * quick check by process name. GetEngineInfo queries WMI for the engine and for any client running
 * a backup command, and fills an EngineInfo that CanRecover combines with a loaded overview
 * snapshot. RestartEngine rereads both, applies CanRecover, confirms the PID still belongs to the
 * same engine, and kills it. StartStatusStream and StopStream start and end a live status process
 * whose output lines go to caller callbacks.
 */
using System.Diagnostics;
using System.Management;
using System.Text.RegularExpressions;
using BackupPanel.Models;

namespace BackupPanel.Services;

public static class JobStatusService
{
    /// <summary>
    /// Returns true when any wbadmin or wbengine process exists, with startedAt set to the earliest
    /// start time. A process whose start time can't be read counts as starting now. Any exception
    /// returns false.
    /// </summary>
    public static bool IsJobRunning(out DateTime? startedAt)
    {
        startedAt = null;
        try
        {
            var procs = Process.GetProcessesByName("wbadmin")
                .Concat(Process.GetProcessesByName("wbengine")).ToList();
            if (procs.Count == 0) return false;
            startedAt = procs.Select(p =>
            {
                try { return p.StartTime; }
                catch { return DateTime.Now; }
            }).Min();
            procs.ForEach(p => p.Dispose());
            return true;
        }
        catch { return false; }
    }

    /// <summary>Stanje wbengine/wbadmin procesa očitano preko WMI-ja.</summary>
    public static EngineInfo GetEngineInfo()
    {
        // Fields start as false, zero and null, so after a failed query the returned info has
        // QuerySucceeded false and holds only what was filled before the failure.
        var info = new EngineInfo();
        try
        {
            using var search = new ManagementObjectSearcher(
                "SELECT Name, ProcessId, CommandLine, CreationDate, " +
                "ReadTransferCount, WriteTransferCount " +
                "FROM Win32_Process WHERE Name='wbengine.exe' OR Name='wbadmin.exe'");
            foreach (ManagementBaseObject o in search.Get())
            {
                string name = o["Name"]?.ToString() ?? "";
                DateTime? created = ParseWmiDate(o["CreationDate"]?.ToString());
                // Engine PID and start come from the last wbengine row seen, while the read and
                // write transfer counts add up across all such rows.
                if (name.StartsWith("wbengine", StringComparison.OrdinalIgnoreCase))
                {
                    info.EngineAlive = true;
                    info.EnginePid = Convert.ToInt32(o["ProcessId"]);
                    info.EngineStart = created;
                    info.EngineReadBytes += ToLong(o["ReadTransferCount"]);
                    info.EngineWriteBytes += ToLong(o["WriteTransferCount"]);
                }
                else if (Regex.IsMatch(o["CommandLine"]?.ToString() ?? "",
                    @"\bstart\s+backup\b", RegexOptions.IgnoreCase))
                {
                    // Reached only for wbadmin processes whose command line contains start and
                    // backup as separate words, so a get status process like the one
                    // StartStatusStream launches does not count as a client.
                    info.ClientAlive = true;
                    // Keeps the earliest known client start, and a null creation date never
                    // replaces a value already set.
                    if (info.ClientStart == null || (created != null && created < info.ClientStart))
                        info.ClientStart = created;
                }
            }
            // Set only after every row has been processed, and CanRecover requires it.
            info.QuerySucceeded = true;
        }
        catch (Exception ex) { AppLogger.Log("Akcije", "GetEngineInfo: " + ex.Message); }
        return info;
    }

    /// <summary>
    /// Converts a WMI DMTF timestamp to a local DateTime; empty or malformed input gives null.
    /// </summary>
    private static DateTime? ParseWmiDate(string? dmtf)
    {
        try
        {
            return string.IsNullOrEmpty(dmtf) ? null
                : ManagementDateTimeConverter.ToDateTime(dmtf);
        }
        catch { return null; }
    }

    /// <summary>
    /// Missing or non-numeric WMI values count as zero bytes.
    /// </summary>
    private static long ToLong(object v)
    {
        try { return Convert.ToInt64(v); } catch { return 0; }
    }

    /// <summary>Zaustavi wbengine proces zaostao nakon prekinutog job-a.
    /// Prije Kill-a mora vrijediti CanRecover, a vrijeme pokretanja procesa
    /// s tim PID-om mora se poklapati s izmjerenim. Vraća false i poruku
    /// greške kad uvjeti nisu ispunjeni ili zaustavljanje ne uspije.</summary>
    public static bool RestartEngine(out string error)
    {
        error = "";
        try
        {
            // Both states are read fresh here instead of being taken from the caller, so the
            // recovery decision uses current data.
            OverviewSnapshot snapshot = OverviewService.Load();
            EngineInfo engine = GetEngineInfo();

            if (!CanRecover(snapshot, engine))
                throw new InvalidOperationException(Localization.Instance["Akc_RecoveryUnsafe"]);

            using var p = Process.GetProcessById(engine.EnginePid);
            // Compares the live process's start time with the one WMI reported, allowing one
            // second, so that a PID now held by another process is not killed. For example,
            // 10:00:00.4 against 10:00:01.2 differs by 0.8 s and passes. GetProcessById throws if
            // the PID no longer exists, which ends in the catch.
            if (engine.EngineStart == null ||
                Math.Abs((p.StartTime - engine.EngineStart.Value).TotalSeconds) > 1)
                throw new InvalidOperationException(Localization.Instance["Akc_RecoveryUnsafe"]);

            p.Kill();
            // Waits at most five seconds; if the engine has not exited by then, the call reports a
            // timeout.
            if (!p.WaitForExit(5000))
                throw new InvalidOperationException(Localization.Instance["Akc_RecoveryTimeout"]);
            AppLogger.Log("Akcije", $"Recovery: stopped engine PID {engine.EnginePid}");
            return true;
        }
        catch (Exception ex)
        {
            // Every failure, including the refusals above, becomes the message in error and a
            // false result.
            error = ex.Message;
            AppLogger.Log("Akcije", "RestartEngine: " + ex.Message);
            return false;
        }
    }

    /// <summary>Kriterij oporavka — svi uvjeti moraju vrijediti, inače se ne dira ništa.</summary>
    public static bool CanRecover(OverviewSnapshot snapshot, EngineInfo engine) =>
        engine.QuerySucceeded && engine.EngineAlive && !snapshot.JobRunning
        && !engine.ClientAlive
        && engine.EngineStart is { } start && start < DateTime.Now.AddSeconds(-90)
        && snapshot.JobInterrupted;

    /// <summary>Live stream — `wbadmin get status` traje dok job traje.</summary>
    public static Process? StartStatusStream(Action<string> onLine, Action onExit)
    {
        try
        {
            // SafeEncoding picks the console code page so that wbadmin's output decodes as it
            // would in a console window.
            var psi = new ProcessStartInfo("wbadmin", "get status")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = SafeEncoding()
            };
            // EnableRaisingEvents is needed for Exited to fire, and the handlers are attached
            // before Start so that no early line is lost.
            var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
            // A null Data marks the end of that stream and is not forwarded. Lines from standard
            // output and standard error go to the same callback and arrive on background threads.
            p.OutputDataReceived += (_, e) => { if (e.Data != null) onLine(e.Data); };
            p.ErrorDataReceived += (_, e) => { if (e.Data != null) onLine(e.Data); };
            p.Exited += (_, _) => onExit();
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // The caller owns the returned process and ends it through StopStream; null means it
            // could not be started.
            return p;
        }
        catch (Exception ex)
        {
            AppLogger.Log("Akcije", "StartStatusStream: " + ex.Message);
            return null;
        }
    }

    public static void StopStream(Process? p)
    {
        // Accepts null and ignores errors from a process that has already exited or can't be
        // killed, then still tries to dispose it.
        try { if (p != null && !p.HasExited) p.Kill(); } catch { }
        try { p?.Dispose(); } catch { }
    }

    private static System.Text.Encoding SafeEncoding()
    {
        // Falls back to Encoding.Default when the console code page has no matching encoding.
        try { return System.Text.Encoding.GetEncoding(Console.OutputEncoding.CodePage); }
        catch { return System.Text.Encoding.Default; }
    }
}

/// <summary>
/// Result of one WMI query; its values are meaningful only when QuerySucceeded is true, and
/// EnginePid and EngineStart only when EngineAlive is also true.
/// </summary>
public class EngineInfo
{
    public bool QuerySucceeded;
    public int EnginePid;
    public bool EngineAlive;
    public bool ClientAlive;
    public DateTime? EngineStart;
    public DateTime? ClientStart;
    public long EngineReadBytes;
    public long EngineWriteBytes;
}
