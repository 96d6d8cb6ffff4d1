/*
 * Detects and installs the WebView2 runtime. GetInstalledVersion prefers the version registered
 * with the updater in the registry and falls back to asking the WebView2 loader. InstallAsync
 * downloads the bootstrapper to the temp folder, runs it silently, and then repeats that detection
 * to confirm success.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace BackupPanel.Services;

public static class WebView2RuntimeService
{
    private const string BootstrapperUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
    private const string DownloadPageUrl = "https://developer.microsoft.com/en-us/microsoft-edge/webview2/";
    private const string RuntimeClientId = "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
    private static readonly string[] RuntimeKeyPaths =
    {
        $@"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{RuntimeClientId}",
        $@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{RuntimeClientId}",
    };

    public static string? GetInstalledVersion()
    {
        var registeredVersion = GetRegisteredVersion();
        if (!string.IsNullOrWhiteSpace(registeredVersion)) return registeredVersion;
        try
        {
            // This call throws when no runtime is found, which maps to null, as does a blank
            // version string.
            var version = CoreWebView2Environment.GetAvailableBrowserVersionString();
            return string.IsNullOrWhiteSpace(version) ? null : version;
        }
        catch { return null; }
    }

    private static string? GetRegisteredVersion()
    {
        // Four lookups in order: LocalMachine, then CurrentUser, each under WOW6432Node first; the
        // first usable pv value wins, and a key that fails to open is skipped.
        foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            foreach (var keyPath in RuntimeKeyPaths)
            {
                try
                {
                    using var key = root.OpenSubKey(keyPath);
                    // An uninstalled runtime can leave "0.0.0.0" behind.
                    if (key?.GetValue("pv") is string version && !string.IsNullOrWhiteSpace(version)
                        && version != "0.0.0.0")
                        return version;
                }
                catch { }
            }
        }
        return null;
    }

    public static async Task<bool> InstallAsync()
    {
        var installerPath = Path.Combine(Path.GetTempPath(), "MicrosoftEdgeWebView2RuntimeInstallerX64.exe");
        using (var http = new HttpClient())
        {
            // The download is not wrapped in try, so network errors reach the caller; the file in
            // the temp folder is overwritten on every run.
            var bytes = await http.GetByteArrayAsync(BootstrapperUrl);
            await File.WriteAllBytesAsync(installerPath, bytes);
        }

        var startInfo = new ProcessStartInfo(installerPath, "/silent /install")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Installer did not start.");
        await process.WaitForExitAsync();
        // A non-zero installer exit returns false without re-checking; success is reported only if
        // the runtime is then detected.
        if (process.ExitCode != 0) return false;
        // Give Windows a moment to register the runtime.
        await Task.Delay(1000);
        return GetInstalledVersion() != null;
    }

    public static void OpenDownloadPage()
    {
        // UseShellExecute is needed to open a URL in the default browser.
        Process.Start(new ProcessStartInfo(DownloadPageUrl) { UseShellExecute = true });
    }
}
