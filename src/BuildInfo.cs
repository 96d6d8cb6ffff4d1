using System.Diagnostics;
using System.Runtime.InteropServices;
using BackupPanel.Services;

namespace BackupPanel;

/// <summary>Verzija i broj izrade (iz &lt;Version&gt; u csproj-u) te podaci o sustavu.</summary>
public static class BuildInfo
{
    private static Version AppVersion => typeof(BuildInfo).Assembly.GetName().Version ?? new Version(1, 0);

    public static string GetVersionText() => $"{AppVersion.Major}.{AppVersion.Minor}.{GetBuildNumber()}";

    /// <summary>Broj izrade, najmanje četiri znamenke (Licenca čita prve četiri).</summary>
    public static string GetBuildNumber() => Math.Max(AppVersion.Build, 0).ToString("D4");

    public static string GetOsName() => RuntimeInformation.OSDescription;

    public static string GetArchitecture() => RuntimeInformation.OSArchitecture.ToString();

    public static string GetMemoryUsage()
    {
        using var p = Process.GetCurrentProcess();
        return OverviewService.FormatSize(p.WorkingSet64);
    }
}
