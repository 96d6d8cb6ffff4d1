/*
 * Loads the backup settings, candidate target drives, selectable volumes and critical volume
 * letters on a background task, then fills the drive grid, the volume list and the radio buttons
 * from them. The `_loaded` flag keeps `UpdateVisibility` from acting while `RefreshAsync` is still
 * setting radio buttons, so the enabled and visible states are applied once, after every value is
 * in place. `Save` checks the chosen target (a UNC path or a selected drive) and the included
 * volumes, and writes the choices into `_settings`. It turns them into an argument string with
 * `BackupSettingsService`, stores that string, and can then start a backup and switch to the
 * "akcije" section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using BackupPanel.Models;
using BackupPanel.Services;

namespace BackupPanel.Views
{
    /// <summary>
    /// Stranica "Postavke": cilj backup-a (lokalni disk ili UNC share),
    /// glasnosti koje se kopiraju (sve kriticne ili izabrane) i
    /// VSS rezim (copy ili full).
    /// </summary>
    public partial class PostavkeView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// False while `RefreshAsync` copies settings into the controls; `UpdateVisibility` returns
        /// early until it becomes true.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Replaced on each refresh; `Save` changes this object and passes it to `BuildArguments`.
        /// </summary>
        private BackupSettings _settings = new BackupSettings();
        private List<IncludeVolumeItem> _includeItems = new List<IncludeVolumeItem>();

        public PostavkeView()
        {
            InitializeComponent();
            // Runs on every `Loaded` event, so the data is read again each time the control is
            // shown, not only once.
            Loaded += async (_, _) => await RefreshAsync();
        }

        private static Localization L => Localization.Instance;

        private async void RefreshDrives_Click(object sender, RoutedEventArgs e)
        {
            await RefreshAsync();
        }

        private async Task RefreshAsync()
        {
            try
            {
                // The service calls run on a pool thread; the code after the await touches
                // controls, so it depends on resuming on the UI thread.
                var (settings, targets, includes, critical) = await Task.Run(() =>
                {
                    var s = BackupSettingsService.Load();
                    var t = BackupSettingsService.LoadTargetDrives(s.TargetDriveLetter);
                    var i = BackupSettingsService.LoadIncludeVolumes(s.IncludeVolumes);
                    var c = BackupSettingsService.GetCriticalVolumeLetters();
                    return (s, t, i, c);
                });

                _settings = settings;
                _includeItems = includes;
                // Cleared before the radio buttons are set, so any change handlers that fire
                // during the assignments below do nothing.
                _loaded = false;

                CriticalVolumesText.Text = critical.Count > 0
                    ? string.Format(L["Pos_CriticalVolumes"], string.Join(", ", critical))
                    : "";

                DrivesGrid.ItemsSource = targets;
                // Selects the current target if one is marked, otherwise the first row; with no
                // drives there is no selection, and `Save` then shows `Pos_ErrNoDrive`.
                var cur = targets.FirstOrDefault(d => d.IsCurrent);
                if (cur != null)
                {
                    DrivesGrid.SelectedItem = cur;
                }
                else if (targets.Count > 0)
                {
                    DrivesGrid.SelectedIndex = 0;
                }

                IncludeList.ItemsSource = _includeItems;

                RbUnc.IsChecked = _settings.TargetIsUnc;
                RbLocal.IsChecked = !_settings.TargetIsUnc;
                // For a local target the box still starts with a bare "\\" prefix, ready for a UNC
                // path to be typed.
                UncBox.Text = _settings.TargetIsUnc ? _settings.TargetUncPath : @"\\";
                RbAllCritical.IsChecked = _settings.AllCritical;
                RbInclude.IsChecked = !_settings.AllCritical;
                RbVssCopy.IsChecked = _settings.VssCopy;
                RbVssFull.IsChecked = !_settings.VssCopy;

                ScheduleText.Text = !string.IsNullOrEmpty(_settings.ScheduleSummary)
                    ? _settings.ScheduleSummary
                    : L["Prg_NotScheduled"];

                // Set only after every checked state is assigned, so the single `UpdateVisibility`
                // call below sees final values.
                _loaded = true;
                UpdateVisibility();
                SavedText.Text = "";
            }
            catch (Exception ex)
            {
                AppLogger.Log("Postavke", "Refresh: " + ex.Message);
                ThemedMessageBox.Show(Window.GetWindow(this), ex.Message, L["Msg_Error"], MessageBoxButton.OK, MessageBoxImage.Error, false);
            }
        }

        private void TargetKind_Changed(object sender, RoutedEventArgs e)
        {
            UpdateVisibility();
        }

        private void Contents_Changed(object sender, RoutedEventArgs e)
        {
            UpdateVisibility();
        }

        private void UpdateVisibility()
        {
            if (!_loaded)
            {
                return;
            }

            // `IsChecked` is a nullable bool, and comparing with true treats null as unchecked.
            bool unc = RbUnc.IsChecked == true;
            DrivesGrid.IsEnabled = !unc;
            UncArea.Visibility = unc ? Visibility.Visible : Visibility.Collapsed;
            UncHint.Visibility = unc ? Visibility.Visible : Visibility.Collapsed;
            IncludeList.IsEnabled = RbInclude.IsChecked == true;
        }

        private void ChangeSchedule_Click(object sender, RoutedEventArgs e)
        {
            // "Promeni raspored" prelazi na stranu "Raspored".
            if (Window.GetWindow(this) is MainWindow main)
            {
                main.NavigateToSection("raspored");
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            Save(false);
        }

        private void SaveRun_Click(object sender, RoutedEventArgs e)
        {
            Save(true);
        }

        private void Save(bool runAfter)
        {
            var window = Window.GetWindow(this);
            string target;

            if (RbUnc.IsChecked == true)
            {
                // Prihvata \\server\share i dublje putanje; kosa crta na kraju se uklanja.
                string unc = UncBox.Text.Trim().TrimEnd('\\');
                // Requires two leading backslashes, a server part with no backslash or whitespace,
                // a backslash, then a share that does not start with either. After trimming,
                // "\\nas\backup\" becomes "\\nas\backup" and passes, while "\\nas\" becomes
                // "\\nas" and fails.
                if (!Regex.IsMatch(unc, @"^\\\\[^\\\s]+\\[^\\\s].*"))
                {
                    ThemedMessageBox.Show(window, L["Pos_ErrUnc"], L["Msg_Error"], MessageBoxButton.OK, MessageBoxImage.Error, false);
                    return;
                }

                target = unc;
            }
            else
            {
                var drive = DrivesGrid.SelectedItem as TargetDriveItem;
                if (drive == null)
                {
                    ThemedMessageBox.Show(window, L["Pos_ErrNoDrive"], L["Msg_Error"], MessageBoxButton.OK, MessageBoxImage.Error, false);
                    return;
                }

                // When a volume GUID is known, the target takes the `\\?\Volume...\` path form;
                // otherwise it falls back to the drive letter.
                target = !string.IsNullOrEmpty(drive.VolumeGuid)
                    ? @"\\?\Volume" + drive.VolumeGuid + @"\"
                    : drive.Letter;
            }

            // Checked letters are collected in both modes, so they are also stored when "all
            // critical" is selected.
            var includes = _includeItems.Where(i => i.IsChecked).Select(i => i.Letter).ToList();
            if (RbInclude.IsChecked == true)
            {
                if (includes.Count == 0)
                {
                    ThemedMessageBox.Show(window, L["Pos_ErrNoVolumes"], L["Msg_Error"], MessageBoxButton.OK, MessageBoxImage.Error, false);
                    return;
                }

                // Applies only to a local target in include mode, and compares letters
                // case-insensitively, so a target "d" and an included "D" are rejected.
                if (RbLocal.IsChecked == true && DrivesGrid.SelectedItem is TargetDriveItem sel
                    && includes.Contains(sel.Letter, StringComparer.OrdinalIgnoreCase))
                {
                    ThemedMessageBox.Show(window, L.GetFormat("Pos_ErrTargetIncluded", sel.Letter), L["Msg_Error"], MessageBoxButton.OK, MessageBoxImage.Error, false);
                    return;
                }
            }

            _settings.AllCritical = RbAllCritical.IsChecked == true;
            _settings.IncludeVolumes = includes;
            _settings.VssCopy = RbVssCopy.IsChecked == true;

            string arguments = BackupSettingsService.BuildArguments(_settings, target);

            // Disables the whole view during the synchronous save and start; the finally block
            // re-enables it on every return path.
            IsEnabled = false;
            try
            {
                if (!BackupSettingsService.SaveArguments(arguments, out string error))
                {
                    ThemedMessageBox.Show(window, error, L["Pos_SaveFail"], MessageBoxButton.OK, MessageBoxImage.Error, false);
                    return;
                }

                // A plain save only shows the saved message; the backup starts only through
                // `SaveRun_Click`.
                if (!runAfter)
                {
                    SavedText.Text = L["Pos_Saved"];
                    return;
                }

                if (!BackupJobService.StartBackupNow(out string startError))
                {
                    ThemedMessageBox.Show(window, startError, L["Prg_StartError"], MessageBoxButton.OK, MessageBoxImage.Error, false);
                    return;
                }

                // Navigates only when the host window is a `MainWindow`.
                if (window is MainWindow main)
                {
                    main.NavigateToSection("akcije");
                }
            }
            finally
            {
                IsEnabled = true;
            }
        }
    }
}
