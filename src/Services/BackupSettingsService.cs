/*
 * Turns the argument string of the backup task's wbadmin action into a BackupSettings object and
 * back. ParseArguments and BuildArguments form a round trip, with unknown options carried over
 * unchanged in OtherArgs. SaveArguments writes a built string into the task and creates the task
 * if needed. The drive lists offer ready fixed and removable volumes for picking a target and the
 * volumes to include.
 */
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.TaskScheduler;
using BackupPanel.Models;

namespace BackupPanel.Services;

/// <summary>
/// Argumenti "wbadmin start backup" u backup zadatku: čitanje u BackupSettings, sastavljanje
/// iz njih i spremanje; popisi lokalnih diskova za cilj i za sadržaj.
/// </summary>
public static class BackupSettingsService
{
    /// <summary>
    /// A token is a run of non-space characters and quoted spans, so -backupTarget:"\\srv\my share"
    /// stays one token with its quotes.
    /// </summary>
    private static readonly Regex Token = new(@"(?:""[^""]*""|\S)+", RegexOptions.Compiled);

    public static BackupSettings Load()
    {
        try
        {
            using var ts = new TaskService();
            var task = ts.GetTask(BackupTask.Name);
            if (task == null) return new BackupSettings();
            var s = ParseArguments(BackupTask.WbadminAction(task.Definition)?.Arguments ?? "");
            s.TaskFound = true;
            s.ScheduleSummary = ScheduleService.Read(task).Summary;
            return s;
        }
        catch (Exception ex)
        {
            AppLogger.Log("Postavke", "Load: " + ex.Message);
            return new BackupSettings();
        }
    }

    /// <summary>Rastavlja argumente zadatka; nepoznati ostaju u OtherArgs.</summary>
    internal static BackupSettings ParseArguments(string arguments)
    {
        // Defaults for flags missing from the text are no -allCritical and -vssCopy, so a later
        // -allCritical or -vssFull token flips them.
        var s = new BackupSettings { ActionArguments = arguments, AllCritical = false, VssCopy = true };
        var other = new List<string>();
        var tokens = Token.Matches(arguments).Select(m => m.Value).ToList();
        // A leading "start backup" is dropped case-insensitively, so text with or without it
        // parses the same.
        if (tokens.Count >= 2 && tokens[0].Equals("start", StringComparison.OrdinalIgnoreCase)
            && tokens[1].Equals("backup", StringComparison.OrdinalIgnoreCase))
            tokens.RemoveRange(0, 2);
        foreach (var raw in tokens)
        {
            // Quotes are removed before matching, but an unknown option is kept in its raw quoted
            // form so BuildArguments writes it back unchanged. -vssCopy and -quiet are dropped
            // because BuildArguments always adds the VSS flag and -quiet again. For example,
            // "start backup -backupTarget:E: -include:C:,D: -quiet" gives target "E:", volumes
            // [C:, D:], VssCopy true and empty OtherArgs.
            var t = raw.Replace("\"", "");
            if (t.StartsWith("-backupTarget:", StringComparison.OrdinalIgnoreCase))
                SetTarget(s, t["-backupTarget:".Length..]);
            else if (t.Equals("-allCritical", StringComparison.OrdinalIgnoreCase))
                s.AllCritical = true;
            else if (t.StartsWith("-include:", StringComparison.OrdinalIgnoreCase))
                s.IncludeVolumes = t["-include:".Length..].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            else if (t.Equals("-vssFull", StringComparison.OrdinalIgnoreCase))
                s.VssCopy = false;
            else if (!t.Equals("-vssCopy", StringComparison.OrdinalIgnoreCase) && !t.Equals("-quiet", StringComparison.OrdinalIgnoreCase))
                other.Add(raw);
        }
        s.OtherArgs = string.Join(" ", other);
        return s;
    }

    private static void SetTarget(BackupSettings s, string target)
    {
        s.TargetRaw = target;
        // The volume-path test must come before the UNC test, because a "\\?\Volume{" path also
        // starts with two backslashes. A volume with no drive letter leaves TargetDriveLetter
        // empty.
        if (target.StartsWith(@"\\?\Volume{", StringComparison.OrdinalIgnoreCase))
            s.TargetDriveLetter = OverviewService.ResolveVolumeGuid(target) ?? "";
        else if (target.StartsWith(@"\\"))
        {
            s.TargetIsUnc = true;
            s.TargetUncPath = target.TrimEnd('\\');
        }
        else if (target.Length >= 2 && target[1] == ':')
            s.TargetDriveLetter = target[..2].ToUpperInvariant();
    }

    public static string BuildArguments(BackupSettings settings, string target)
    {
        // Option order is fixed: target, -allCritical, -include, VSS flag, other options, then
        // -quiet. An empty target leaves out -backupTarget, and a target with a space is quoted.
        // For example, target "E:" with AllCritical, IncludeVolumes [D:] and VssCopy gives "start
        // backup -backupTarget:E: -allCritical -include:D: -vssCopy -quiet".
        var sb = new StringBuilder("start backup");
        if (target != "")
            sb.Append(" -backupTarget:").Append(target.Contains(' ') ? $"\"{target}\"" : target);
        if (settings.AllCritical) sb.Append(" -allCritical");
        if (settings.IncludeVolumes.Count > 0) sb.Append(" -include:").Append(string.Join(",", settings.IncludeVolumes));
        sb.Append(settings.VssCopy ? " -vssCopy" : " -vssFull");
        if (settings.OtherArgs != "") sb.Append(' ').Append(settings.OtherArgs);
        sb.Append(" -quiet");
        return sb.ToString();
    }

    /// <summary>Upisuje argumente u akciju zadatka; zadatak se stvara ako ne postoji.</summary>
    public static bool SaveArguments(string arguments, out string error)
    {
        error = "";
        try
        {
            using var ts = new TaskService();
            var td = BackupTask.Definition(ts);
            var action = BackupTask.WbadminAction(td);
            // The first ExecAction of the task is treated as the wbadmin action. Only if there is
            // none is a new one added, so other actions of the task are kept.
            if (action == null) td.Actions.Add(new ExecAction("wbadmin.exe", arguments));
            else action.Arguments = arguments;
            BackupTask.Register(ts, td);
            AppLogger.Log("Postavke", "Saved: wbadmin " + arguments);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            AppLogger.Log("Postavke", "SaveArguments: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Only fixed and removable drives that report ready are listed, so empty card readers and
    /// network drives do not appear.
    /// </summary>
    private static IEnumerable<DriveInfo> LocalDrives() =>
        DriveInfo.GetDrives().Where(d => d.DriveType is DriveType.Fixed or DriveType.Removable && d.IsReady);

    public static List<TargetDriveItem> LoadTargetDrives(string currentLetter) =>
        LocalDrives().Select(d =>
        {
            // The letter is the root without its backslash, e.g. "D:\" becomes "D:", which matches
            // the form that SetTarget and -include use.
            var letter = d.Name.TrimEnd('\\');
            return new TargetDriveItem
            {
                Letter = letter,
                Label = d.VolumeLabel,
                VolumeGuid = VolumeGuidOf(d.Name),
                FreeBytes = d.AvailableFreeSpace,
                TotalBytes = d.TotalSize,
                IsCurrent = letter.Equals(currentLetter, StringComparison.OrdinalIgnoreCase),
            };
        }).ToList();

    public static List<IncludeVolumeItem> LoadIncludeVolumes(List<string> selected) =>
        LocalDrives().Select(d =>
        {
            var letter = d.Name.TrimEnd('\\');
            return new IncludeVolumeItem
            {
                Letter = letter,
                Label = d.VolumeLabel,
                IsChecked = selected.Contains(letter, StringComparer.OrdinalIgnoreCase),
            };
        }).ToList();

    /// <summary>Slova boot i system volumena (Win32_Volume).</summary>
    public static List<string> GetCriticalVolumeLetters()
    {
        var letters = new List<string>();
        try
        {
            using var search = new ManagementObjectSearcher(
                "SELECT DriveLetter, BootVolume, SystemVolume FROM Win32_Volume");
            foreach (ManagementBaseObject o in search.Get())
            {
                // Only volumes flagged as boot or system that also have a non-empty drive letter
                // are returned. A WMI failure is logged and returns whatever letters were
                // collected before it.
                if ((o["BootVolume"] is true || o["SystemVolume"] is true)
                    && o["DriveLetter"] is string letter && letter != "")
                    letters.Add(letter);
            }
        }
        catch (Exception ex) { AppLogger.Log("Postavke", "Critical volumes: " + ex.Message); }
        return letters;
    }

    /// <summary>"D:\" → "{GUID}" iz "\\?\Volume{GUID}\"; prazno ako se ne može očitati.</summary>
    private static string VolumeGuidOf(string mountPoint)
    {
        var sb = new StringBuilder(64);
        if (!GetVolumeNameForVolumeMountPoint(mountPoint, sb, sb.Capacity)) return "";
        // Only the braced GUID is kept from the "\\?\Volume{…}\" name. A failed call or a name
        // without a GUID gives "".
        var m = Regex.Match(sb.ToString(), @"\{[0-9a-fA-F-]{36}\}");
        return m.Success ? m.Value : "";
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeNameForVolumeMountPoint(string mountPoint, StringBuilder volumeName, int length);
}
