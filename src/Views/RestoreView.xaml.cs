/*
 * Code-behind for a restore screen that lists backup versions of the configured target, shows the
 * volumes of the selected version, and lets the user mount one volume image, open the mount or the
 * version folder, and dismount. Refreshing loads the overview and versions on a worker thread,
 * then fills the versions grid. Each version selection refills the volumes grid and picks a
 * preferred volume, which drives the details panel, button states and mount status. The view
 * tracks one mounted volume in _mounted, and _busy blocks overlapping mount and dismount work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BackupPanel.Models;
using BackupPanel.Services;

namespace BackupPanel.Views;

public partial class RestoreView : UserControl
{
    private static Localization L => Localization.Instance;

    /// <summary>
    /// Replaced as a whole on each refresh and used directly as the versions grid's ItemsSource.
    /// </summary>
    private List<BackupVersionInfo> _versions = [];
    private string _target = "";
    /// <summary>
    /// The single volume this view treats as mounted; null means none, and while it is set the
    /// mount button stays disabled.
    /// </summary>
    private MountedBackupVolume? _mounted;
    /// <summary>
    /// True while a mount or dismount runs on a worker thread; the handlers return early and
    /// UpdateButtons disables the action buttons.
    /// </summary>
    private bool _busy;

    public RestoreView()
    {
        InitializeComponent();
        // Adopts the first mount RestoreService already manages, so a mount that exists before
        // this view is created is shown and can be dismounted.
        _mounted = RestoreService.GetManagedMounts().FirstOrDefault();
        // The refresh runs on every Loaded event, so the list is reloaded whenever the control is
        // loaded into the tree again.
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
        => await RefreshAsync();

    private void RestoreGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Height-only changes keep the current layout.
        if (!e.WidthChanged) return;
        // At a width of 900 the details card sits beside the list in a 390-wide column 1 and row 2
        // collapses; at 700, column 1 gets width 0 and the card moves below the list, with rows 1
        // and 2 sharing height 2:3.
        var wide = e.NewSize.Width >= 860;
        RestoreGrid.RowDefinitions[1].Height = new GridLength(wide ? 1 : 2, GridUnitType.Star);
        RestoreGrid.RowDefinitions[2].Height = wide ? new GridLength(0) : new GridLength(3, GridUnitType.Star);
        RestoreGrid.ColumnDefinitions[1].Width = new GridLength(wide ? 390 : 0);
        Grid.SetRow(DetailsCard, wide ? 1 : 2);
        Grid.SetColumn(DetailsCard, wide ? 1 : 0);
        // The right gap of 12 only separates the two cards when they sit side by side.
        VersionsCard.Margin = new Thickness(0, 14, wide ? 12 : 0, 0);
    }

    private async Task RefreshAsync()
    {
        try
        {
            // Only the tuple crosses back from the worker; fields and controls are assigned after
            // the await, on the UI thread.
            var (target, display, versions) = await Task.Run(() =>
            {
                var overview = OverviewService.Load();
                var items = VersionService.LoadVersions(overview.BackupTarget);
                return (overview.BackupTarget, overview.TargetDisplay, items);
            });

            _target = target;
            _versions = versions;
            // Falls back from the display name to the raw target, then to the localized no-target
            // text.
            TargetText.Text = !string.IsNullOrEmpty(display) ? display :
                              !string.IsNullOrEmpty(target) ? target : L["Ver_NoTarget"];
            // Keep the user's current selection across refreshes (the new list holds new objects,
            // so it is found again by folder), and select the first row only when nothing is
            // selected yet.
            var selected = SelectedVersion?.FolderPath;
            VersionsGrid.ItemsSource = _versions;
            // Selects nothing when the previous folder is absent from the new list, which lets the
            // next step pick row 0.
            VersionsGrid.SelectedItem = _versions.FirstOrDefault(v => v.FolderPath == selected);
            if (_versions.Count > 0 && VersionsGrid.SelectedIndex < 0)
                VersionsGrid.SelectedIndex = 0;
            // Called explicitly because the selection may come out unchanged, and then no
            // SelectionChanged runs to update the panel.
            UpdateDetails();
        }
        catch (Exception ex)
        {
            // On failure the earlier list, target and selection stay as they were.
            AppLogger.Log("Restore", "Refresh: " + ex.Message);
            ThemedMessageBox.Show(Window.GetWindow(this), ex.Message, L["Msg_Error"], MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private BackupVersionInfo? SelectedVersion => VersionsGrid.SelectedItem as BackupVersionInfo;
    private BackupVolumeInfo? SelectedVolume => VolumesGrid.SelectedItem as BackupVolumeInfo;

    private void VersionsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        SelectPreferredVolume();
        UpdateDetails();
    }

    private void VolumesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => UpdateDetails();

    /// <summary>
    /// Prefers the first volume with an image whose Path starts with a drive letter such as "D:",
    /// then any volume with an image; if neither exists the selection is cleared.
    /// </summary>
    private void SelectPreferredVolume()
    {
        var version = SelectedVersion;
        if (version == null) return;

        VolumesGrid.ItemsSource = version.Volumes;
        var preferred = version.Volumes.FirstOrDefault(x => x.VhdxName != null &&
            System.Text.RegularExpressions.Regex.IsMatch(x.Path, @"^[A-Za-z]:")) ??
            version.Volumes.FirstOrDefault(x => x.VhdxName != null);
        VolumesGrid.SelectedItem = preferred;
    }

    private void UpdateDetails()
    {
        var version = SelectedVersion;
        var selected = version != null;
        EmptyText.Visibility = selected ? Visibility.Collapsed : Visibility.Visible;
        VersionDetails.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;

        // Day.month.year with a trailing dot, then 24-hour time.
        DetTime.Text = selected ? version!.Time.ToString("dd.MM.yyyy. HH:mm") : "";
        DetMachine.Text = selected ? version!.Machine : "";
        DetSize.Text = selected ? version!.SizeText : "";
        // Empty parts are dropped before joining, so a version without system state or critical
        // flags shows only its contents text, without stray commas.
        DetType.Text = !selected ? "" : string.Join(", ", new[]
        {
            version!.ContentsText,
            version.SystemState ? L["Ver_SystemState"] : "",
            version.AllCritical ? L["Ver_AllCritical"] : ""
        }.Where(s => s != ""));

        var imagePath = SelectedImagePath();
        // The path is null when no version is selected or the volume has no image file; the prompt
        // to pick a volume is shown instead.
        ImagePathText.Text = imagePath ?? L["Res_SelectVolume"];
        UpdateButtons();
        UpdateMountStatus();
    }

    private string? SelectedImagePath()
    {
        var version = SelectedVersion;
        var volume = SelectedVolume;
        if (version == null || volume?.VhdxName == null) return null;
        // The image file is expected to sit directly in the version's folder.
        return System.IO.Path.Combine(version.FolderPath, volume.VhdxName);
    }

    private void UpdateButtons()
    {
        // Mounting needs an idle view, no current mount, a selected version and a volume that has
        // an image file.
        BtnMount.IsEnabled = !_busy && _mounted == null && SelectedVersion != null &&
                             SelectedVolume?.VhdxName != null;
        BtnOpenMount.IsEnabled = !_busy && _mounted != null && !string.IsNullOrEmpty(_mounted.PrimaryMountPoint);
        BtnOpenArchive.IsEnabled = !_busy && SelectedVersion != null;
        // Only mounts managed by the app can be dismounted here; other reported mounts can still
        // be opened.
        BtnUnmount.IsEnabled = !_busy && _mounted?.ManagedByApp == true;
    }

    private void UpdateMountStatus()
    {
        if (_mounted == null)
        {
            MountStatus.Text = L["Res_StatusNone"];
            MountStatus.Foreground = (System.Windows.Media.Brush)FindResource("DimmedForegroundBrush");
            MountPath.Text = "";
            return;
        }

        // A mount the app manages is shown with the success brush, any other with the info brush
        // and the text for an existing mount.
        MountStatus.Text = _mounted.ManagedByApp ? L["Res_StatusMounted"] : L["Res_StatusExisting"];
        MountStatus.Foreground = (System.Windows.Media.Brush)FindResource(_mounted.ManagedByApp ? "SuccessBrush" : "InfoBrush");
        MountPath.Text = _mounted.MountPointsText;
    }

    private async void Mount_Click(object sender, RoutedEventArgs e)
    {
        var version = SelectedVersion;
        var volume = SelectedVolume;
        if (version == null || volume == null || _busy)
            return;
        if (_mounted != null)
        {
            ThemedMessageBox.Show(Window.GetWindow(this), L["Res_AlreadyMounted"], L["Sec_Restore"],
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        _busy = true;
        UpdateButtons();
        MountStatus.Text = L["Res_Mounting"];
        try
        {
            // MountVolume's out values cannot leave the lambda, so they are packed into a tuple;
            // on failure the mount is null.
            var (ok, mount, message) = await Task.Run(() =>
                RestoreService.MountVolume(version, volume, out var mounted, out var result)
                    ? (true, mounted!, result)
                    : (false, (MountedBackupVolume?)null, result));

            if (!ok || mount == null)
            {
                // The service's message is appended after a blank line only when it holds text.
                ThemedMessageBox.Show(Window.GetWindow(this), L["Res_MountFail"] +
                    (string.IsNullOrWhiteSpace(message) ? "" : "\n\n" + message),
                    L["Sec_Restore"], MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            _mounted = mount;
            UpdateMountStatus();
            // Opens the new mount point at once; with no primary mount point a warning is shown
            // instead.
            OpenMountedPath();
        }
        finally
        {
            // Runs on success, failure and the early return, clearing the busy state and replacing
            // the in-progress status text.
            _busy = false;
            UpdateButtons();
            UpdateMountStatus();
        }
    }

    private void OpenMounted_Click(object sender, RoutedEventArgs e)
        => OpenMountedPath();

    private void OpenMountedPath()
    {
        var path = _mounted?.PrimaryMountPoint;
        if (string.IsNullOrWhiteSpace(path))
        {
            ThemedMessageBox.Show(Window.GetWindow(this), L["Res_NoMountPath"], L["Sec_Restore"],
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try { RestoreService.OpenPath(path); }
        catch (Exception ex)
        {
            ThemedMessageBox.Show(Window.GetWindow(this), ex.Message, L["Msg_Error"], MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OpenArchive_Click(object sender, RoutedEventArgs e)
    {
        var path = SelectedVersion?.FolderPath;
        // With no selected version or a blank folder path the click does nothing.
        if (string.IsNullOrWhiteSpace(path)) return;
        try { RestoreService.OpenPath(path); }
        catch (Exception ex)
        {
            ThemedMessageBox.Show(Window.GetWindow(this), ex.Message, L["Msg_Error"], MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Unmount_Click(object sender, RoutedEventArgs e)
    {
        // Copied so the worker dismounts this mount even if the field changes during the await.
        var mount = _mounted;
        if (mount == null || _busy) return;
        var w = Window.GetWindow(this);
        // Any answer other than Yes cancels before _busy is set.
        if (ThemedMessageBox.Show(w, L["Res_ConfirmUnmount"],
            L["Res_Unmount"], MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        _busy = true;
        UpdateButtons();
        MountStatus.Text = L["Res_Unmounting"];
        try
        {
            var (ok, message) = await Task.Run(() =>
                RestoreService.DismountVolume(mount, out var result) ? (true, result) : (false, result));
            if (!ok)
            {
                ThemedMessageBox.Show(w, L["Res_UnmountFail"] + (string.IsNullOrWhiteSpace(message) ? "" : "\n\n" + message),
                    L["Sec_Restore"], MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Cleared only after a successful dismount; on failure _mounted stays set, so the user
            // can try again.
            _mounted = null;
        }
        finally
        {
            _busy = false;
            UpdateButtons();
            UpdateMountStatus();
        }
    }
}
