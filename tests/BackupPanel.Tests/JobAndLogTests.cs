using BackupPanel.Models;
using BackupPanel.Services;
using Xunit;

namespace BackupPanel.Tests;

public class JobAndLogTests
{
    private static (OverviewSnapshot, EngineInfo) StuckEngine() => (
        new OverviewSnapshot { JobRunning = false, JobInterrupted = true },
        new EngineInfo { QuerySucceeded = true, EngineAlive = true, ClientAlive = false,
                         EngineStart = DateTime.Now.AddMinutes(-5), EnginePid = 42 });

    [Fact]
    public void RecoveryOnlyForAStuckEngineAfterAnInterruptedJob()
    {
        var (snap, eng) = StuckEngine();
        Assert.True(JobStatusService.CanRecover(snap, eng));

        var refusals = new List<Action<OverviewSnapshot, EngineInfo>>
        {
            (_, e) => e.QuerySucceeded = false,
            (_, e) => e.EngineAlive = false,
            (s, _) => s.JobRunning = true,
            (_, e) => e.ClientAlive = true,
            (_, e) => e.EngineStart = null,
            (_, e) => e.EngineStart = DateTime.Now.AddSeconds(-30),
            (s, _) => s.JobInterrupted = false,
        };
        foreach (var refuse in refusals)
        {
            (snap, eng) = StuckEngine();
            refuse(snap, eng);
            Assert.False(JobStatusService.CanRecover(snap, eng));
        }
    }

    [Theory]
    [InlineData(524_288_000, "500 MB")]
    [InlineData(1_610_612_736, "1.5 GB")]
    [InlineData(2_199_023_255_552, "2 TB")]
    public void FormatSizeUsesBinaryUnits(long bytes, string expected)
    {
        var culture = Thread.CurrentThread.CurrentCulture;
        Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        try { Assert.Equal(expected, OverviewService.FormatSize(bytes)); }
        finally { Thread.CurrentThread.CurrentCulture = culture; }
    }

    [Fact]
    public void LogKindsComeFromEventIdsElseFromLevel()
    {
        Assert.Equal(BackupLogKind.Started, BackupLogService.KindOf(1, 4));
        Assert.Equal(BackupLogKind.Succeeded, BackupLogService.KindOf(4, 4));
        Assert.Equal(BackupLogKind.Failed, BackupLogService.KindOf(5, 2));
        Assert.Equal(BackupLogKind.Canceled, BackupLogService.KindOf(8, 3));
        Assert.Equal(BackupLogKind.Completed, BackupLogService.KindOf(14, 4));
        Assert.Equal(BackupLogKind.Error, BackupLogService.KindOf(100, 2));
        Assert.Equal(BackupLogKind.Warning, BackupLogService.KindOf(100, 3));
        Assert.Equal(BackupLogKind.Information, BackupLogService.KindOf(100, null));
    }

    [Fact]
    public void AnOutcomeTakesItsDurationFromItsOwnStart()
    {
        var t = new DateTime(2026, 3, 1, 2, 0, 0);
        var newestFirst = new List<BackupLogEntry>
        {
            new() { Time = t.AddDays(1).AddMinutes(90), Kind = BackupLogKind.Failed },
            new() { Time = t.AddDays(1), Kind = BackupLogKind.Started },
            new() { Time = t.AddMinutes(40), Kind = BackupLogKind.Succeeded },
            new() { Time = t.AddMinutes(5), Kind = BackupLogKind.Information },
            new() { Time = t, Kind = BackupLogKind.Started },
            new() { Time = t.AddDays(-1), Kind = BackupLogKind.Canceled },
        };
        BackupLogService.SetDurations(newestFirst);
        Assert.Equal(TimeSpan.FromMinutes(90), newestFirst[0].Duration);
        Assert.Equal(TimeSpan.FromMinutes(40), newestFirst[2].Duration);
        Assert.Null(newestFirst[3].Duration);
        Assert.Null(newestFirst[5].Duration);
        Assert.Equal("1 h 30 min", newestFirst[0].DurationText);
    }
}
