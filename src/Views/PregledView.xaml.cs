/*
 * Shows a dashboard summary of the backup task and lets the user start or stop it. A snapshot is
 * loaded off the UI thread by OverviewService.Load on each load and refresh, then Apply writes it
 * into the controls and ApplySetup renders a four-step setup checklist. The start and stop buttons
 * call BackupJobService, wait 1.5 seconds and reload, while the checklist and details buttons ask
 * the hosting MainWindow to switch sections. The only state kept between refreshes is
 * _setupExpanded, the user's own choice of whether the checklist is open.
 */
using System.Windows;
using System.Windows.Controls;
using BackupPanel.Models;
using BackupPanel.Services;

namespace BackupPanel.Views
{
    /// <summary>
    /// Pregled — centralna konzola sa glavne table.
    /// </summary>
    public partial class PregledView : UserControl
    {
        public PregledView()
        {
            InitializeComponent();
            // Loaded can fire again whenever the control is put back into the visual tree, so the
            // snapshot is reloaded each time the view is shown.
            Loaded += async (_, _) => await RefreshAsync();
        }

        private static Localization L => Localization.Instance;

        private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

        /// <summary>
        /// Both the button handler and the Loaded handler await this, and any error from loading or
        /// applying is logged and shown rather than rethrown, so neither async void caller ends in
        /// an unhandled exception.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshAsync()
        {
            try
            {
                // Task.Run keeps the UI responsive during loading, and the await resumes on the UI
                // thread, which Apply needs because it touches controls.
                var snap = await System.Threading.Tasks.Task.Run(OverviewService.Load);
                Apply(snap);
            }
            catch (System.Exception ex)
            {
                AppLogger.Log("Pregled", "Refresh: " + ex.Message);
                ThemedMessageBox.Show(Window.GetWindow(this), ex.Message,
                    L["Msg_Error"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Apply(OverviewSnapshot s)
        {
            RunningBanner.Visibility = s.JobRunning ? Visibility.Visible : Visibility.Collapsed;
            BtnBackupNow.IsEnabled = !s.JobRunning;
            BtnStop.Visibility = s.JobRunning ? Visibility.Visible : Visibility.Collapsed;

            // The display name wins, then the raw target, and only when both are empty does the
            // localized "no task" text appear.
            TargetText.Text = !string.IsNullOrEmpty(s.TargetDisplay) ? s.TargetDisplay
                            : !string.IsNullOrEmpty(s.BackupTarget) ? s.BackupTarget
                            : L["Prg_NoTask"];

            // The total-bytes check prevents a division by zero below.
            if (s.DiskFound && s.DiskTotalBytes > 0)
            {
                DiskBar.Visibility = Visibility.Visible;
                // Shows the used share as a percentage, so a total of 500 GB with 125 GB free
                // gives 75.
                DiskBar.Value = 100.0 * (s.DiskTotalBytes - s.DiskFreeBytes) / s.DiskTotalBytes;
                DiskSpaceText.Text = L.GetFormat("Prg_FreeSpace",
                    OverviewService.FormatSize(s.DiskFreeBytes),
                    OverviewService.FormatSize(s.DiskTotalBytes));
            }
            else
            {
                DiskBar.Visibility = Visibility.Collapsed;
                // The "no data" text appears only when a task exists but its disk could not be
                // read; with no task the line stays blank.
                DiskSpaceText.Text = s.TaskFound ? L["Prg_DiskNoData"] : "";
            }

            NextRunText.Text = s.NextRunTime.HasValue
                ? s.NextRunTime.Value.ToString("dd.MM.yyyy. HH:mm") : L["Prg_NotScheduled"];
            // The outcome time is preferred, and the last run time is the fallback.
            var when = s.OutcomeTime ?? s.LastRunTime;
            LastRunText.Text = when.HasValue
                ? when.Value.ToString("dd.MM.yyyy. HH:mm") : L["Prg_NoBackupYet"];

            // Each outcome picks its text and a brush resource key, and any other value leaves the
            // text empty in the dimmed brush.
            var (outcomeText, outcomeBrush) = s.Outcome switch
            {
                BackupOutcomeKind.Success  => (L["Prg_OutcomeSuccess"],  "SuccessBrush"),
                BackupOutcomeKind.Canceled => (L["Prg_OutcomeCanceled"], "MissingFileBrush"),
                BackupOutcomeKind.Failed   => (L["Prg_OutcomeFailed"],   "WarningBrush"),
                _                          => ("",                       "DimmedForegroundBrush"),
            };
            OutcomeText.Text = outcomeText;
            OutcomeText.Foreground = (System.Windows.Media.Brush)TryFindResource(outcomeBrush);
            OutcomeText.ToolTip = string.IsNullOrEmpty(s.OutcomeMessage) ? null : s.OutcomeMessage;

            ContentsText.Text = string.IsNullOrEmpty(s.ActionSummary) ? "—" : s.ActionSummary;
            ScheduleText.Text = string.IsNullOrEmpty(s.ScheduleSummary) ? "—" : s.ScheduleSummary;
            // The three known scheduler states are localized, and any other state string is shown
            // exactly as received.
            TaskStateText.Text = s.TaskFound
                ? (s.TaskState switch
                    {
                        "Ready" => L["Prg_StateReady"],
                        "Running" => L["Prg_StateRunning"],
                        "Disabled" => L["Prg_StateDisabled"],
                        _ => s.TaskState,
                    })
                : L["Prg_NoTask"];

            ApplySetup(s);
        }

        /// <summary>
        /// Null means the user has not toggled the checklist, so it opens only while setup is
        /// incomplete, and after a toggle the choice holds across refreshes.
        /// </summary>
        private bool? _setupExpanded;

        private void ApplySetup(OverviewSnapshot s)
        {
            // šta tačno nedostaje, korak po korak
            bool[] done =
            {
                s.TaskFound && !string.IsNullOrEmpty(s.BackupTarget),
                s.NextRunTime.HasValue,
                s.LastRunTime.HasValue || s.OutcomeTime.HasValue,
                s.Outcome == BackupOutcomeKind.Success,
            };
            var marks = new[] { Step1Mark, Step2Mark, Step3Mark, Step4Mark };
            for (int i = 0; i < marks.Length; i++)
            {
                marks[i].Text = done[i] ? "✓" : "○";
                marks[i].Foreground = (System.Windows.Media.Brush)TryFindResource(
                    done[i] ? "SuccessBrush" : "DimmedForegroundBrush");
            }

            // Setup counts as complete only when all four steps are done.
            bool complete = System.Linq.Enumerable.All(done, x => x);
            SetupTitle.Text = complete ? L["Prg_SetupDone"] : L["Prg_SetupTitle"];
            SetupHint.Text = L["Prg_SetupHint"];
            SetupHint.Visibility = complete ? Visibility.Collapsed : Visibility.Visible;
            SetupCard.BorderBrush = (System.Windows.Media.Brush)TryFindResource(
                complete ? "BorderBrush" : "AccentBrush");
            SetupCard.Visibility = Visibility.Visible;
            bool expanded = _setupExpanded ?? !complete;
            SetupSteps.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            SetupToggle.Content = expanded ? "▾" : "▸";
        }

        private void SetupToggle_Click(object sender, RoutedEventArgs e)
        {
            // The new state comes from the current visibility rather than the stored value, so the
            // first click works while the field is still null.
            _setupExpanded = SetupSteps.Visibility != Visibility.Visible;
            SetupSteps.Visibility = _setupExpanded.Value ? Visibility.Visible : Visibility.Collapsed;
            SetupToggle.Content = _setupExpanded.Value ? "▾" : "▸";
        }

        private void SetupStep_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the section name, and nothing happens when the view is not
            // hosted in a MainWindow.
            if (sender is Button b && b.Tag is string tab
                && Window.GetWindow(this) is MainWindow main)
            {
                main.NavigateToSection(tab);
            }
        }

        private void Details_Click(object sender, RoutedEventArgs e)
        {
            if (Window.GetWindow(this) is MainWindow main)
                main.NavigateToSection("akcije");
        }

        private async void BackupNow_Click(object sender, RoutedEventArgs e)
        {
            // On failure the error is shown and the refresh is skipped.
            if (!BackupJobService.StartBackupNow(out string err))
            {
                ThemedMessageBox.Show(Window.GetWindow(this), err,
                    L["Prg_StartError"], MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Zadatak se pokreće asinhrono — prvo čitanje može da vidi sve kao "Ready",
            // zato posle kratkog odlaganja opet osvežavamo.
            await System.Threading.Tasks.Task.Delay(1500);
            await RefreshAsync();
        }

        private async void Stop_Click(object sender, RoutedEventArgs e)
        {
            var w = Window.GetWindow(this);
            if (ThemedMessageBox.Show(w, L["Prg_ConfirmStop"], L["Prg_StopJob"],
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // The view refreshes even when stopping fails, so it shows whatever state the job is
            // actually in.
            if (!BackupJobService.StopJob(out string err))
            {
                ThemedMessageBox.Show(w, err, L["Prg_StopError"],
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // The wait gives the stop request time to take effect before the view reads the task
            // state again.
            await System.Threading.Tasks.Task.Delay(1500);
            await RefreshAsync();
        }
    }
}
