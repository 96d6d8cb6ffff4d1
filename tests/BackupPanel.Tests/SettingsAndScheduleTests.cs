using BackupPanel.Models;
using BackupPanel.Services;
using Microsoft.Win32.TaskScheduler;
using Xunit;

namespace BackupPanel.Tests;

public class SettingsAndScheduleTests
{
    [Fact]
    public void DriveTargetWithAllCriticalAndVssCopy()
    {
        var settings = new BackupSettings { AllCritical = true, VssCopy = true };
        var args = BackupSettingsService.BuildArguments(settings, "E:");
        Assert.Equal("start backup -backupTarget:E: -allCritical -vssCopy -quiet", args);

        var parsed = BackupSettingsService.ParseArguments(args);
        Assert.Equal(("E:", "E:", false, true, true), (parsed.TargetRaw, parsed.TargetDriveLetter,
            parsed.TargetIsUnc, parsed.AllCritical, parsed.VssCopy));
        Assert.Empty(parsed.IncludeVolumes);
        Assert.Equal("", parsed.OtherArgs);
    }

    [Fact]
    public void UncTargetWithChosenVolumesVssFullAndOtherArgsKept()
    {
        var settings = new BackupSettings
        {
            AllCritical = false, IncludeVolumes = ["C:", "D:"], VssCopy = false, OtherArgs = "-systemState",
        };
        var args = BackupSettingsService.BuildArguments(settings, @"\\nas\backup share");
        Assert.Equal(@"start backup -backupTarget:""\\nas\backup share"" -include:C:,D: -vssFull -systemState -quiet", args);

        var parsed = BackupSettingsService.ParseArguments(args);
        Assert.Equal((true, @"\\nas\backup share", "", false, false, "-systemState"), (parsed.TargetIsUnc,
            parsed.TargetUncPath, parsed.TargetDriveLetter, parsed.AllCritical, parsed.VssCopy, parsed.OtherArgs));
        Assert.Equal(["C:", "D:"], parsed.IncludeVolumes);
        Assert.Equal(args, BackupSettingsService.BuildArguments(parsed, parsed.TargetRaw));
    }

    [Fact]
    public void ScheduleSummaryInTheWordsOfRaspored()
    {
        var daily = new ScheduleSettings { TaskFound = true, Enabled = true, StartTime = new TimeSpan(2, 5, 0) };
        Assert.Equal("Svaki dan u 02:05", ScheduleService.Summary(daily));

        daily.DaysInterval = 3;
        Assert.Equal("Svakih 3 dana u 02:05", ScheduleService.Summary(daily));

        var weekly = new ScheduleSettings
        {
            TaskFound = true, Enabled = true, TriggerType = TaskTriggerType.Weekly, StartTime = new TimeSpan(21, 30, 0),
            WeeklyDays = [DayOfWeek.Sunday, DayOfWeek.Wednesday, DayOfWeek.Monday],
        };
        Assert.Equal("Tjedno u 21:30 — Pon, Sri, Ned", ScheduleService.Summary(weekly));

        weekly.Enabled = false;
        Assert.Equal("Zakazani backup je isključen.", ScheduleService.Summary(weekly));
        Assert.Equal("", ScheduleService.Summary(new ScheduleSettings()));
    }
}
