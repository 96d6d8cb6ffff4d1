using Microsoft.Win32.TaskScheduler;
using BackupPanel.Models;

namespace BackupPanel.Services;

/// <summary>
/// Raspored backup zadatka: prvi okidač (dnevni s razmakom u danima ili tjedni s danima),
/// vrijeme pokretanja, buđenje računala i pokretanje nakon propuštenog termina.
/// Isključen raspored = isključen okidač; sam zadatak ostaje uključen za "Pokreni sada".
/// </summary>
public static class ScheduleService
{
    public static ScheduleSettings Load()
    {
        try
        {
            using var ts = new TaskService();
            var task = ts.GetTask(BackupTask.Name);
            return task == null ? WithSummary(new ScheduleSettings()) : Read(task);
        }
        catch (Exception ex)
        {
            AppLogger.Log("Raspored", "Load: " + ex.Message);
            return WithSummary(new ScheduleSettings());
        }
    }

    internal static ScheduleSettings Read(Microsoft.Win32.TaskScheduler.Task task)
    {
        var td = task.Definition;
        var s = new ScheduleSettings
        {
            TaskFound = true,
            WakeToRun = td.Settings.WakeToRun,
            StartWhenAvailable = td.Settings.StartWhenAvailable,
        };
        var trigger = td.Triggers.FirstOrDefault(t => t is DailyTrigger or WeeklyTrigger);
        if (trigger != null)
        {
            s.Enabled = task.Enabled && trigger.Enabled;
            s.StartTime = trigger.StartBoundary.TimeOfDay;
            if (trigger is WeeklyTrigger weekly)
            {
                s.TriggerType = TaskTriggerType.Weekly;
                s.WeeklyDays = Enum.GetValues<DayOfWeek>()
                    .Where(d => weekly.DaysOfWeek.HasFlag((DaysOfTheWeek)(1 << (int)d))).ToList();
            }
            else
                s.DaysInterval = ((DailyTrigger)trigger).DaysInterval;
        }
        return WithSummary(s);
    }

    private static ScheduleSettings WithSummary(ScheduleSettings s)
    {
        s.Summary = Summary(s);
        return s;
    }

    /// <summary>Opis rasporeda riječima kojima ga opisuje i Raspored.</summary>
    internal static string Summary(ScheduleSettings s)
    {
        var L = Localization.Instance;
        if (!s.TaskFound) return "";
        if (!s.Enabled) return L["Ras_Disabled"];
        var time = s.StartTime.ToString(@"hh\:mm");
        if (s.TriggerType == TaskTriggerType.Weekly)
        {
            var days = s.WeeklyDays.OrderBy(d => ((int)d + 6) % 7).Select(d => L[$"Ras_{d.ToString()[..3]}"]).ToList();
            return L["Ras_WeeklySummary"] + " " + time + " — "
                + (days.Count > 0 ? string.Join(", ", days) : L["Ras_NoDays"]);
        }
        return s.DaysInterval > 1
            ? L.GetFormat("Pos_SchedEveryNDays", s.DaysInterval.ToString(), time)
            : L.GetFormat("Pos_SchedDaily", time);
    }

    /// <summary>Zapisuje raspored u zadatak; zadatak se stvara ako ne postoji.</summary>
    public static bool Save(ScheduleSettings s, out string error)
    {
        error = "";
        try
        {
            using var ts = new TaskService();
            var td = BackupTask.Definition(ts);
            var start = DateTime.Today + s.StartTime;
            Trigger trigger = s.TriggerType == TaskTriggerType.Weekly
                ? new WeeklyTrigger(s.WeeklyDays.Aggregate((DaysOfTheWeek)0, (all, d) => all | (DaysOfTheWeek)(1 << (int)d)))
                : new DailyTrigger((short)Math.Max(1, s.DaysInterval));
            trigger.StartBoundary = start;
            trigger.Enabled = s.Enabled;
            td.Triggers.Clear();
            td.Triggers.Add(trigger);
            td.Settings.Enabled = true;
            td.Settings.WakeToRun = s.WakeToRun;
            td.Settings.StartWhenAvailable = s.StartWhenAvailable;
            BackupTask.Register(ts, td);
            s.TaskFound = true;
            s.Summary = Summary(s);
            AppLogger.Log("Raspored", "Saved: " + s.Summary);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            AppLogger.Log("Raspored", "Save: " + ex.Message);
            return false;
        }
    }
}
