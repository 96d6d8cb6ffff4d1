/*
 * Builds an ordered list of readiness checks, each with a level, a localized title, a status text
 * and a detail. It reuses the task settings, the overview snapshot and the versions found on the
 * target. The last check looks for the guide files, and CopyHelpFilesToArchive copies the bundled
 * .md guides into the same folder on the target.
 */
using System.Diagnostics;
using System.IO;
using BackupPanel.Models;

namespace BackupPanel.Services;

/// <summary>
/// Holds the checks in display order together with the settings they were derived from.
/// </summary>
public sealed class RecoveryReadinessReport
{
    public List<ReadinessCheckItem> Checks { get; } = [];
    public BackupSettings Settings { get; init; } = new();
}

/// <summary>
/// Spremnost za oporavak: provjere iz onoga što aplikacija već čita (zadatak i cilj, zadnji
/// ishod, verzije na cilju, sistemska slika, Windows RE, upute na cilju) i kopiranje uputa
/// pokraj backupa.
/// </summary>
public static class RecoveryReadinessService
{
    internal const string HelpFolderName = "BackupPanel-Upute";

    private static Localization L => Localization.Instance;

    private static string HelpSourceDir => Path.Combine(AppContext.BaseDirectory, "Upute");

    public static RecoveryReadinessReport LoadReport()
    {
        var settings = BackupSettingsService.Load();
        var report = new RecoveryReadinessReport { Settings = settings };
        var checks = report.Checks;

        // Configured requires both the task and a parsed target, and the version check below is
        // only attempted when it holds.
        bool configured = settings.TaskFound && settings.TargetRaw != "";
        checks.Add(Item(configured ? ReadinessLevel.Ok : ReadinessLevel.Error, "Rdy_Task",
            configured ? L["Rdy_TaskOk"] : L["Rdy_TaskMissing"], settings.TargetRaw));

        var overview = OverviewService.Load();
        // When there is no outcome, when stays empty and the last-backup check uses the no-backup
        // text.
        var when = overview.OutcomeTime?.ToString("dd.MM.yyyy. HH:mm") ?? "";
        checks.Add(overview.Outcome switch
        {
            BackupOutcomeKind.Success => Item(ReadinessLevel.Ok, "Rdy_LastBackup", L.GetFormat("Rdy_LastOk", when), ""),
            BackupOutcomeKind.Failed => Item(ReadinessLevel.Error, "Rdy_LastBackup", L.GetFormat("Rdy_LastFailed", when), overview.OutcomeMessage),
            BackupOutcomeKind.Canceled => Item(ReadinessLevel.Warning, "Rdy_LastBackup", L.GetFormat("Rdy_LastCanceled", when), overview.OutcomeMessage),
            _ => Item(ReadinessLevel.Warning, "Rdy_LastBackup", L["Rdy_LastNone"], ""),
        });

        // The first version returned is treated as the newest, and its time and folder go into the
        // Ok detail. With no versions the check is an Error.
        var versions = configured ? VersionService.LoadVersions(settings.TargetRaw) : [];
        var newest = versions.FirstOrDefault();
        checks.Add(newest == null
            ? Item(ReadinessLevel.Error, "Rdy_Versions", L["Rdy_VersionsNone"], "")
            : Item(ReadinessLevel.Ok, "Rdy_Versions",
                L.GetFormat("Rdy_VersionsOk", versions.Count, newest.Time.ToString("dd.MM.yyyy. HH:mm")), newest.FolderPath));

        // The image check is added only when a version exists, so the report has five or six
        // checks.
        if (newest != null)
            checks.Add(newest.AllCritical
                ? Item(ReadinessLevel.Ok, "Rdy_Image", L["Rdy_ImageOk"], newest.DrivesText)
                : Item(ReadinessLevel.Warning, "Rdy_Image", L["Rdy_ImageMissing"], newest.DrivesText));

        checks.Add(WindowsReCheck());

        var helpDir = HelpTargetDir(settings);
        // The guides count as present only if the folder exists and holds at least one .md file.
        // Their absence is Info, not a warning.
        bool helpPresent = helpDir != null && Directory.Exists(helpDir)
            && Directory.EnumerateFiles(helpDir, "*.md").Any();
        checks.Add(Item(helpPresent ? ReadinessLevel.Ok : ReadinessLevel.Info, "Rdy_Help",
            helpPresent ? L["Rdy_HelpOk"] : L["Rdy_HelpMissing"], helpDir ?? ""));
        return report;
    }

    private static ReadinessCheckItem Item(ReadinessLevel level, string titleKey, string status, string detail) =>
        new() { Level = level, Title = L[titleKey], StatusText = status, Detail = detail };

    /// <summary>Stanje Windows RE iz "reagentc /info".</summary>
    private static ReadinessCheckItem WindowsReCheck()
    {
        try
        {
            var psi = new ProcessStartInfo("reagentc", "/info")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
            };
            using var p = Process.Start(psi)!;
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(30_000);
            // The "Windows RE status" line is used if present. Otherwise the whole output is
            // searched, and any text containing "Enabled" counts as Ok. A failure to start
            // reagentc gives an Info check with the exception message.
            var status = output.Split('\n').Select(l => l.Trim())
                .FirstOrDefault(l => l.StartsWith("Windows RE status", StringComparison.OrdinalIgnoreCase)) ?? output.Trim();
            return status.Contains("Enabled", StringComparison.OrdinalIgnoreCase)
                ? Item(ReadinessLevel.Ok, "Rdy_WinRe", L["Rdy_WinReOk"], status)
                : Item(ReadinessLevel.Warning, "Rdy_WinRe", L["Rdy_WinReOff"], status);
        }
        catch (Exception ex)
        {
            AppLogger.Log("Upute", "reagentc: " + ex.Message);
            return Item(ReadinessLevel.Info, "Rdy_WinRe", L["Rdy_WinReUnknown"], ex.Message);
        }
    }

    /// <summary>Mapa s uputama na cilju backupa; null kad cilj nema slovo ni UNC putanju.</summary>
    private static string? HelpTargetDir(BackupSettings cfg)
    {
        // The drive letter gets a backslash because Path.Combine("E:", name) would give the
        // drive-relative "E:name". "E:" gives "E:\BackupPanel-Upute", and "\\srv\bk" gives
        // "\\srv\bk\BackupPanel-Upute".
        var root = cfg.TargetIsUnc ? cfg.TargetUncPath
            : cfg.TargetDriveLetter != "" ? cfg.TargetDriveLetter + @"\" : null;
        return string.IsNullOrEmpty(root) ? null : Path.Combine(root, HelpFolderName);
    }

    public static bool CopyHelpFilesToArchive(BackupSettings cfg, out int copied, out string error)
    {
        copied = 0;
        error = "";
        var dest = HelpTargetDir(cfg);
        if (dest == null)
        {
            error = L["Upt_CopyNoTarget"];
            return false;
        }
        try
        {
            // Existing guides on the target are overwritten. If a copy fails, copied still holds
            // the number of files copied before the error. A missing Upute folder next to the
            // program also ends in false with the exception message.
            Directory.CreateDirectory(dest);
            foreach (var file in Directory.EnumerateFiles(HelpSourceDir, "*.md"))
            {
                File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), true);
                copied++;
            }
            AppLogger.Log("Upute", $"Copied {copied} guides to {dest}");
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            AppLogger.Log("Upute", "CopyHelpFiles: " + ex.Message);
            return false;
        }
    }
}
