/*
 * Editable Task Scheduler settings defaulting to a daily run at 02:05 on all seven days with a
 * one-day interval, plus a weekday checkbox item that notifies bindings when its checked state
 * changes.
 */
using System.ComponentModel;
using Microsoft.Win32.TaskScheduler;

namespace BackupPanel.Models;

public class ScheduleSettings
{
    public bool TaskFound;
    public bool Enabled;
    public TaskTriggerType TriggerType = TaskTriggerType.Daily;
    public TimeSpan StartTime          = new TimeSpan(2, 5, 0);
    /// <summary>
    /// Enum.GetValues yields all seven days, Sunday first.
    /// </summary>
    public List<DayOfWeek> WeeklyDays = Enum.GetValues<DayOfWeek>().ToList();
    public int DaysInterval            = 1;
    public bool WakeToRun;
    public bool StartWhenAvailable     = true;
    public string Summary              = "";
}

public class WeekdayItem : INotifyPropertyChanged
{
    public DayOfWeek Day       { get; set; }
    public bool IsChecked
    {
        get => _isChecked;
        set {
            // Raises PropertyChanged only on a real change, so setting the same value again stays
            // silent.
            if (_isChecked == value) return;
            _isChecked = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
        }
    }
    public string Display      { get; set; } = "";
    private bool _isChecked;

    public event PropertyChangedEventHandler? PropertyChanged;
}
