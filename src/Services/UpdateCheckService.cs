/*
 * Checks for, downloads and applies application updates. FetchAsync reads a small text file of
 * "key=value" lines followed by release notes. DownloadAsync streams the setup executable into an
 * "update" folder beside the running executable. RunPendingUpdate then writes and starts a hidden
 * batch script that waits for this process to exit and runs that setup silently. SetupPath is the
 * one source of that path, so IsUpdateDownloaded, DownloadAsync and RunPendingUpdate agree on it,
 * while ClearPendingUpdate removes the whole folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace BackupPanel.Services;

public sealed record UpdateInfo(string Version, string Url, string NotesMarkdown);

public static class UpdateCheckService
{
    private const string VersionUrl = "https://updates.example/BackupPanel/version.txt";
    private const string SetupFileName = "BackupPanel-setup.exe";

    public static async Task<UpdateInfo?> FetchAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            // The settings value Update/Url overrides VersionUrl; a failed request, a timeout
            // after 10 seconds or any parse error makes the method return null.
            var text = await http.GetStringAsync(AppSettings.GetValue("Update", "Url", VersionUrl));
            string version = "";
            string? url = null;
            var sb = new System.Text.StringBuilder();
            bool inNotes = false;
            // CRLF is turned into LF so the split works for either line ending. Before the first
            // "---" line only "version=" and "url=" lines count, and a later one overrides an
            // earlier one. Everything after the separator is kept verbatim as notes, including
            // lines that look like keys.
            foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
            {
                var line = raw.TrimEnd();
                if (inNotes) { sb.AppendLine(raw); continue; }
                if (line.StartsWith("version=")) version = line["version=".Length..].Trim();
                else if (line.StartsWith("url=")) url = line["url=".Length..].Trim();
                else if (line.TrimStart().StartsWith("---"))
                {
                    inNotes = true;
                }
            }
            // A file without these keys still yields a result, with an empty version and a null
            // url.
            return new UpdateInfo(version, url, sb.ToString().Trim());
        }
        catch { return null; }
    }

    // MARK: - Download & apply

    /// <summary>Putanja na koju se skida update.</summary>
    private static string? SetupPath()
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return null;
        var dir = Path.GetDirectoryName(exe)!;
        return Path.Combine(dir, "update", SetupFileName);
    }

    /// <summary>Je li već postoji skinuti installer koji čeka.</summary>
    public static bool IsUpdateDownloaded()
    {
        var p = SetupPath();
        return p != null && File.Exists(p);
    }

    /// <summary>Skida installer u update folder. Vraća true ako je uspješno.</summary>
    public static async Task<bool> DownloadAsync(string url, IProgress<long>? progress = null)
    {
        try
        {
            var setup = SetupPath();
            if (setup == null) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(setup)!);

            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            // Reading only the headers first lets the body be streamed in 80 KB chunks instead of
            // being buffered whole.
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            var total = resp.Content.Headers.ContentLength ?? -1L;
            await using var src = await resp.Content.ReadAsStreamAsync();
            await using var dst = File.Create(setup);
            var buffer = new byte[80 * 1024];
            long read = 0;
            int n;
            while ((n = await src.ReadAsync(buffer)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, n));
                read += n;
                // Reports a percentage, not bytes: 40960 of 204800 bytes gives 20. Without a
                // Content-Length header, total is -1 and nothing is reported.
                if (total > 0) progress?.Report(read * 100 / total);
            }
            return true;
        }
        catch
        {
            // Prekinuto skidanje ne ostavlja krnji installer koji bi RunPendingUpdate pokrenuo.
            try { if (SetupPath() is { } setup) File.Delete(setup); } catch { }
            return false;
        }
    }

    /// <summary>
    /// Zapisuje pomoćni .bat koji čeka da se aplikacija zatvori, a zatim tiho pokreće
    /// Inno Setup installer skinut u update folder. Skripta se izvršava bez prozora.
    /// </summary>
    public static void RunPendingUpdate()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return;
            var dir = Path.GetDirectoryName(exe)!;
            var setup = SetupPath();
            if (string.IsNullOrEmpty(setup) || !File.Exists(setup)) return;

            int pid = Environment.ProcessId;
            var bat = Path.Combine(dir, "update", "_apply_update.bat");
            // The loop polls tasklist once a second until this process id is gone, so the setup
            // only starts after the app has exited. /DIR points the install at the current folder,
            // and the last line deletes the script itself.
            var script =
                "@echo off\r\n" +
                ":wait\r\n" +
                $"tasklist /fi \"PID eq {pid}\" 2>nul | find \"{pid}\" >nul\r\n" +
                "if not errorlevel 1 (\r\n" +
                "    timeout /t 1 /nobreak >nul\r\n" +
                "    goto wait\r\n" +
                ")\r\n" +
                $"start \"\" \"{setup}\" /SILENT /NORESTART /NOCANCEL /CLOSEAPPLICATIONS=FALSE /DIR=\"{dir}\"\r\n" +
                "del \"%~f0\"\r\n";
            File.WriteAllText(bat, script);

            var psi = new ProcessStartInfo
            {
                FileName = bat,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = dir,
            };
            // Not awaited: the started script keeps running after this process exits.
            Process.Start(psi);
        }
        catch { /* ne blokiraj izlaz aplikacije ako update ne uspije */ }
    }

    /// <summary>Obriši update folder.</summary>
    public static void ClearPendingUpdate()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return;
            var dir = Path.GetDirectoryName(exe)!;
            var updDir = Path.Combine(dir, "update");
            if (Directory.Exists(updDir)) Directory.Delete(updDir, true);
        }
        catch { }
    }
}
