/*
 * Code-behind for a schedule-settings view: it loads ScheduleSettings from ScheduleService on a
 * background thread and copies them into the controls. Checkbox, radio, text and weekday-item
 * changes keep the enabled states and a localized summary line current. Save_Click validates the
 * controls, writes them back into the same _settings instance and hands it to
 * ScheduleService.Save. The _loaded flag gates every change handler, so the UI is reacted to only
 * after RefreshAsync has filled it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using BackupPanel.Models;
using BackupPanel.Services;

namespace BackupPanel.Views
{
    public partial class RasporedView : UserControl
    {
        /// <summary>
        /// Holds the last loaded settings; Save_Click mutates this instance, so fields the view
        /// does not edit are written back as they were loaded.
        /// </summary>
        private ScheduleSettings _settings = new ScheduleSettings();
        private List<WeekdayItem> _days = new List<WeekdayItem>();
        /// <summary>
        /// False while the controls are being filled, so Checked/TextChanged events raised by that
        /// filling do not run the handlers below.
        /// </summary>
        private bool _loaded = false;

        public RasporedView()
        {
            InitializeComponent();
            // This is a singleton that outlives the view; without this the
            // subscriptions (and UI state it references) leak on every tab trip.
            // Loaded attaches the handler again.
            Unloaded += (_, _) => Localization.Instance.PropertyChanged -= Localization_Changed;
            // Subscribing here pairs with the Unloaded removal, so each load attaches exactly one
            // handler and refreshes from the service.
            Loaded += async (_, _) =>
            {
                Localization.Instance.PropertyChanged += Localization_Changed;
                await RefreshAsync();
            };
        }

        private static Localization L => Localization.Instance;

        private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

        private async System.Threading.Tasks.Task RefreshAsync()
        {
            try
            {
                // Load runs on a thread-pool thread; after the await the code continues on the UI
                // thread, where touching the controls is allowed.
                ScheduleSettings s = await System.Threading.Tasks.Task.Run(ScheduleService.Load);
                _settings = s;

                _loaded = false;
                CbEnabled.IsChecked = s.Enabled;
                // Any trigger type other than Weekly is shown as daily, so exactly one radio
                // button ends up checked.
                RbDaily.IsChecked = s.TriggerType != Microsoft.Win32.TaskScheduler.TaskTriggerType.Weekly;
                RbWeekly.IsChecked = s.TriggerType == Microsoft.Win32.TaskScheduler.TaskTriggerType.Weekly;
                // Formats as two-digit hours and minutes, e.g. 7 h 5 min becomes "07:05", which
                // matches the pattern Save_Click checks.
                TimeBox.Text = s.StartTime.ToString(@"hh\:mm");
                CbStartWhenAvailable.IsChecked = s.StartWhenAvailable;
                CbWakeToRun.IsChecked = s.WakeToRun;

                RebuildDays(s.WeeklyDays);

                _loaded = true;

                UpdateVisibility();
                UpdateSummary();
                SavedText.Text = "";
            }
            catch (System.Exception ex)
            {
                AppLogger.Log("Raspored", "Refresh: " + ex.Message);
                ThemedMessageBox.Show(Window.GetWindow(this), ex.Message, L["Msg_Error"],
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RebuildDays(System.Collections.Generic.IEnumerable<System.DayOfWeek> selectedDays)
        {
            var selected = selectedDays.ToHashSet();
            // Shifts indexes so Monday (1) maps to 0 and Sunday (0) maps to 6, giving a
            // Monday-first list.
            _days = System.Enum.GetValues<System.DayOfWeek>()
                .OrderBy(d => ((int)d + 6) % 7)  // Mon .. Sun
                .Select(d => new WeekdayItem { Day = d, Display = DayName(d), IsChecked = selected.Contains(d) })
                .ToList();
            foreach (WeekdayItem item in _days)
            {
                // Every tick or untick of a day rewrites the summary; UpdateSummary returns early
                // while _loaded is false.
                item.PropertyChanged += (_, _) => UpdateSummary();
            }
            DaysList.ItemsSource = _days;
        }

        private void Localization_Changed(object? sender, PropertyChangedEventArgs e)
        {
            // Before the first load there is nothing to rebuild; changes reported for CurrentCode
            // are ignored, and any other property change rebuilds.
            if (!_loaded || e.PropertyName == nameof(Localization.CurrentCode))
            {
                return;
            }
            // No in-place list updates from WeekdayItem — recreate checkbox grid with selections preserved.
            RebuildDays(_days.Where(d => d.IsChecked).Select(d => d.Day));
            UpdateSummary();
            SavedText.Text = "";
        }

        private void Enabled_Changed(object sender, RoutedEventArgs e) => UpdateVisibility();
        private void Freq_Changed(object sender, RoutedEventArgs e)
        {
            // Switching to daily checks every day, so a later switch back to weekly starts with
            // all seven selected.
            if (_loaded && RbDaily.IsChecked == true)
            {
                // Daily — inicijaliziraj sve dane u odabir
                foreach (WeekdayItem item in _days)
                {
                    item.IsChecked = true;
                }
            }
            UpdateVisibility();
        }
        private void Time_Changed(object sender, TextChangedEventArgs e) => UpdateSummary();

        private void UpdateVisibility()
        {
            if (!_loaded)
            {
                return;
            }
            bool enabled = CbEnabled.IsChecked == true;
            RbDaily.IsEnabled = enabled;
            RbWeekly.IsEnabled = enabled;
            TimeBox.IsEnabled = enabled;
            DaysList.IsEnabled = enabled;
            WeeklyArea.Visibility = enabled && RbWeekly.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            // Save stays available while disabled if a task already exists, so turning the
            // schedule off can be saved.
            BtnSave.IsEnabled = enabled || _settings.TaskFound;
            UpdateSummary();
        }

        private void UpdateSummary()
        {
            if (!_loaded)
            {
                return;
            }
            if (CbEnabled.IsChecked != true)
            {
                SummaryText.Text = L["Ras_Disabled"];
                return;
            }
            if (RbWeekly.IsChecked == true)
            {
                var checkedDays = _days.Where(d => d.IsChecked).Select(d => d.Display).ToList();
                SummaryText.Text = checkedDays.Count > 0
                    ? L["Ras_WeeklySummary"] + " " + TimeBox.Text + " — " + string.Join(", ", checkedDays)
                    : L["Ras_WeeklySummary"] + " " + TimeBox.Text + " — " + L["Ras_NoDays"];
            }
            else
            {
                // Values of 1 or less fall back to 1: DaysInterval 0 gives the plain daily text,
                // while 3 gives the every-N-days text with 3 and the time.
                int interval = _settings.DaysInterval > 1 ? _settings.DaysInterval : 1;
                SummaryText.Text = interval > 1
                    ? L.GetFormat("Pos_SchedEveryNDays", interval.ToString(), TimeBox.Text)
                    : L.GetFormat("Pos_SchedDaily", TimeBox.Text);
            }
        }

        /// <summary>
        /// The fallback arm returns the enum name, though every DayOfWeek value has its own arm
        /// above it.
        /// </summary>
        private static string DayName(System.DayOfWeek d) => d switch
        {
            System.DayOfWeek.Monday => Localization.Instance["Ras_Mon"],
            System.DayOfWeek.Tuesday => Localization.Instance["Ras_Tue"],
            System.DayOfWeek.Wednesday => Localization.Instance["Ras_Wed"],
            System.DayOfWeek.Thursday => Localization.Instance["Ras_Thu"],
            System.DayOfWeek.Friday => Localization.Instance["Ras_Fri"],
            System.DayOfWeek.Saturday => Localization.Instance["Ras_Sat"],
            System.DayOfWeek.Sunday => Localization.Instance["Ras_Sun"],
            _ => d.ToString()
        };

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            Window? owner = Window.GetWindow(this);
            if (CbEnabled.IsChecked == true)
            {
                string t = TimeBox.Text.Trim();
                // The pattern requires H:MM or HH:MM and TryParse must also succeed; "7:30"
                // becomes 07:30:00, while "730" is rejected by the pattern.
                if (!Regex.IsMatch(t, @"^\d{1,2}:\d{2}$") || !System.TimeSpan.TryParse(t, out System.TimeSpan start))
                {
                    ThemedMessageBox.Show(owner, L["Ras_ErrTime"], L["Msg_Error"], MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                _settings.Enabled = true;
                _settings.StartTime = start;
                _settings.TriggerType = RbWeekly.IsChecked == true
                    ? Microsoft.Win32.TaskScheduler.TaskTriggerType.Weekly
                    : Microsoft.Win32.TaskScheduler.TaskTriggerType.Daily;
                if (RbWeekly.IsChecked == true)
                {
                    // Only checked items are saved, in Monday-first order; with none checked the
                    // user is told and nothing is saved.
                    _settings.WeeklyDays = _days.Where(d => d.IsChecked).Select(d => d.Day).ToList();
                    if (_settings.WeeklyDays.Count == 0)
                    {
                        ThemedMessageBox.Show(owner, L["Ras_ErrNoDays"], L["Msg_Error"], MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
            }
            else
            {
                _settings.Enabled = false;   // zadrzi lastrun / days-interval iz postojeceg stanja
            }
            // These two flags are taken from the controls whether or not the schedule is enabled.
            _settings.StartWhenAvailable = CbStartWhenAvailable.IsChecked == true;
            _settings.WakeToRun = CbWakeToRun.IsChecked == true;

            // Disables the whole view during the synchronous save so no second click or edit can
            // run; finally re-enables it even after the early return on failure.
            IsEnabled = false;
            try
            {
                // On failure msg carries the service's text and is shown as is; on success the
                // summary is redrawn from the controls.
                if (!ScheduleService.Save(_settings, out string msg))
                {
                    ThemedMessageBox.Show(owner, msg, L["Pos_SaveFail"], MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                SavedText.Text = L["Pos_Saved"];
                UpdateSummary();
            }
            finally
            {
                IsEnabled = true;
            }
        }
    }
}
