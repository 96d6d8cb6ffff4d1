using System.Net;
using System.Net.Sockets;
using System.Text;
using BackupPanel.Models;
using BackupPanel.Services;
using Xunit;

namespace BackupPanel.Tests;

public class VersionsAndGuidesTests
{
    private const string Guid1 = "11111111-2222-3333-4444-555555555555";
    private const string Guid2 = "66666666-7777-8888-9999-000000000000";

    private static void Version(string machineDir, string name, int vhdxBytes, bool allCritical)
    {
        var dir = Directory.CreateDirectory(Path.Combine(machineDir, name)).FullName;
        File.WriteAllBytes(Path.Combine(dir, Guid1 + ".vhdx"), new byte[vhdxBytes]);
        File.WriteAllBytes(Path.Combine(dir, Guid2 + ".vhdx"), new byte[100]);
        File.WriteAllText(Path.Combine(dir, "BackupSpecs.xml"),
            $$"""
            <BackupSpecs>
              <AllCritical IsPresent="{{(allCritical ? "true" : "false")}}" />
              <SystemState IsPresent="{{(allCritical ? "true" : "false")}}" />
              <FileSpecs>
                <Volume AccessPath="C:" Name="\\?\Volume{{{Guid1}}}\" Label="" />
                <Volume AccessPath="" Name="\\?\Volume{{{Guid2}}}\" Label="Data" />
              </FileSpecs>
            </BackupSpecs>
            """);
    }

    [Fact]
    public void VersionsAreReadFromTheTargetNewestFirst()
    {
        // On Linux "D:\" is an ordinary folder name, resolved against the current directory.
        var root = Directory.CreateTempSubdirectory("bp-target-").FullName;
        var machine = Path.Combine(root, @"D:\", "WindowsImageBackup", "SERVER1");
        Version(machine, "Backup 2026-03-01 020500", 1000, allCritical: false);
        Version(machine, "Backup 2026-03-02 020500", 3000, allCritical: true);
        Directory.CreateDirectory(Path.Combine(machine, "Logs"));
        var cwd = Environment.CurrentDirectory;
        Environment.CurrentDirectory = root;
        try
        {
            var versions = VersionService.LoadVersions("D:");
            Assert.Equal(2, versions.Count);
            var newest = versions[0];
            Assert.Equal((new DateTime(2026, 3, 2, 2, 5, 0), "SERVER1", 3100L, true, true),
                (newest.Time, newest.Machine, newest.TotalBytes, newest.AllCritical, newest.SystemState));
            Assert.False(versions[1].AllCritical);
            Assert.Equal(["C:", "Data"], newest.Volumes.Select(v => v.Path));
            Assert.Equal([3000L, 100L], newest.Volumes.Select(v => v.VhdxBytes));
            Assert.Equal(Guid1 + ".vhdx", newest.Volumes[0].VhdxName);

            Assert.False(VersionService.DeleteOldest("D:", out var error));
            Assert.NotEqual("", error);
        }
        finally { Environment.CurrentDirectory = cwd; }
    }

    [Fact]
    public void DeleteWaitsForAWbadminThatWritesMoreThanAPipeHolds()
    {
        var bin = Directory.CreateTempSubdirectory("bp-bin-").FullName;
        var wbadmin = Path.Combine(bin, "wbadmin");
        File.WriteAllText(wbadmin, "#!/bin/sh\nyes 'Deleting backup version' | head -n 20000\nexit 0\n");
        File.SetUnixFileMode(wbadmin, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        try
        {
            var started = DateTime.Now;
            Assert.True(VersionService.DeleteOldest("D:", out var error), error);
            Assert.True(DateTime.Now - started < TimeSpan.FromSeconds(60));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public async Task UpdateCheckReadsTheVersionFileFromTheConfiguredAddress()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var serving = Task.Run(async () =>
        {
            var ctx = await server.GetContextAsync();
            var body = Encoding.UTF8.GetBytes(
                $"version=1002\r\nurl=http://127.0.0.1:{port}/setup.exe\r\n---\r\n# 1002\r\n- Fixes\r\n");
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        });
        try
        {
            AppSettings.SetValue("Update", "Url", $"http://127.0.0.1:{port}/version.txt");
            var info = await UpdateCheckService.FetchAsync();
            await serving;
            Assert.NotNull(info);
            Assert.Equal(("1002", $"http://127.0.0.1:{port}/setup.exe"), (info.Version, info.Url));
            Assert.Equal("# 1002\n- Fixes", info.NotesMarkdown.ReplaceLineEndings("\n"));

            server.Stop();
            Assert.Null(await UpdateCheckService.FetchAsync());
        }
        finally { AppSettings.DeleteValue("Update", "Url"); }
    }

    [Fact]
    public async Task ADownloadCutShortLeavesNoInstallerBehind()
    {
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        int port = ((IPEndPoint)server.LocalEndpoint).Port;
        var serving = Task.Run(async () =>
        {
            using var client = await server.AcceptTcpClientAsync();
            var stream = client.GetStream();
            await stream.ReadAsync(new byte[4096]);
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                "HTTP/1.1 200 OK\r\nContent-Length: 100000\r\n\r\n" + new string('x', 1000)));
        });
        try
        {
            Assert.False(await UpdateCheckService.DownloadAsync($"http://127.0.0.1:{port}/setup.exe"));
            await serving;
            Assert.False(UpdateCheckService.IsUpdateDownloaded());
        }
        finally
        {
            server.Stop();
            UpdateCheckService.ClearPendingUpdate();
        }
    }

    [Fact]
    public void GuidesAreCopiedToTheBackupTarget()
    {
        var target = Directory.CreateTempSubdirectory("bp-share-").FullName;
        var cfg = new BackupSettings { TargetIsUnc = true, TargetUncPath = target };
        Assert.True(RecoveryReadinessService.CopyHelpFilesToArchive(cfg, out int copied, out _));
        Assert.Equal(2, copied);
        Assert.True(File.Exists(Path.Combine(target, "BackupPanel-Upute", "Restore-Windows.hr.md")));

        Assert.False(RecoveryReadinessService.CopyHelpFilesToArchive(new BackupSettings(), out copied, out var error));
        Assert.Equal((0, Localization.Instance["Upt_CopyNoTarget"]), (copied, error));
    }
}
