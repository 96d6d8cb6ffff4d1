/*
 * Lists the backup versions on the current backup target and lets the user delete the selected
 * version, the oldest one, or all but n of them. RefreshAsync loads the overview snapshot and the
 * version list on a background thread, then binds the grid, selects the first row and fills the
 * detail fields. Each delete asks for confirmation first. It then goes through RunDelete, which
 * disables the view while the service call runs off the UI thread and reloads the list afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BackupPanel.Services;
using BackupPanel.Models;

namespace BackupPanel.Views;

public partial class VerzijeView : UserControl
{
    private List<BackupVersionInfo> _versions = new();
    /// <summary>
    /// Target from the overview snapshot, passed to each VersionService delete call; it stays empty
    /// until the first refresh finishes.
    /// </summary>
    private string _target = "";

    public VerzijeView()
    {
        InitializeComponent();
        Loaded += async (_, _) => await RefreshAsync();
    }

    private static Localization L => Localization.Instance;

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    private async Task RefreshAsync()
    {
        try
        {
            // Both loads run together on the thread pool; an exception from either one is caught
            // below and shown in a message box.
            var (target, display, versions) = await Task.Run<(string, string, List<BackupVersionInfo>)>(() =>
            {
                var snap = OverviewService.Load();
                var vs = VersionService.LoadVersions(snap.BackupTarget);
                return (snap.BackupTarget, snap.TargetDisplay, vs);
            });

            _target = target;
            _versions = versions;
            // The display name is preferred, then the raw target, then the localized no-target
            // text.
            TargetText.Text = !string.IsNullOrEmpty(display) ? display : (!string.IsNullOrEmpty(target) ? target : L["Ver_NoTarget"]);
            VersionsGrid.ItemsSource = _versions;
            // Selecting the first row raises SelectionChanged, which updates the details; the
            // explicit UpdateDetails call below also covers an empty list.
            if (_versions.Count > 0)
                VersionsGrid.SelectedIndex = 0;
            UpdateDetails();
        }
        catch (Exception ex)
        {
            AppLogger.Log("Verzije", "Refresh: " + ex.Message);
            ThemedMessageBox.Show(Window.GetWindow(this), ex.Message, L["Msg_Error"], MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void VersionsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateDetails();

    private BackupVersionInfo? Selected => VersionsGrid.SelectedItem as BackupVersionInfo;

    private void UpdateDetails()
    {
        var v = Selected;
        bool has = v != null;
        DetEmpty.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
        BtnDeleteSel.IsEnabled = has;

        DetTime.Text = has ? v!.Time.ToString("dd.MM.yyyy. HH:mm") : "";
        DetMachine.Text = has ? v!.Machine : "";
        DetSize.Text = has ? v!.SizeText : "";
        // Joins ContentsText with the localized system-state and all-critical labels when those
        // flags are set; empty parts are filtered out so no stray separators appear.
        DetType.Text = !has ? "" : string.Join(", ", new[]
        {
            v!.ContentsText,
            v.SystemState ? L["Ver_SystemState"] : "",
            v.AllCritical ? L["Ver_AllCritical"] : ""
        }.Where(s => s != ""));
        VolumesGrid.ItemsSource = has ? v!.Volumes : null;
    }

    private async void DeleteSel_Click(object sender, RoutedEventArgs e)
    {
        var v = Selected;
        if (v == null) return;
        if (ThemedMessageBox.Show(Window.GetWindow(this),
                L.GetFormat("Ver_ConfirmDelete", v.Time.ToString("dd.MM.yyyy. HH:mm")),
                L["Ver_DeleteSel"], MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        string err = "";
        // The lambda writes err through the out parameter on the worker thread; getError is called
        // only after the action completes, so it reads the final message.
        await RunDelete(() => VersionService.DeleteVersion(v, _target, out err), () => err);
    }

    private async void DeleteOldest_Click(object sender, RoutedEventArgs e)
    {
        if (ThemedMessageBox.Show(Window.GetWindow(this), L["Ver_ConfirmOldest"],
                L["Ver_DeleteOldest"], MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        string err = "";
        await RunDelete(() => VersionService.DeleteOldest(_target, out err), () => err);
    }

    private async void KeepN_Click(object sender, RoutedEventArgs e)
    {
        // Only a whole number of at least 1 is accepted; for example, "0" or "abc" is rejected
        // before the confirmation is shown.
        if (!int.TryParse(KeepCountBox.Text, out int n) || n < 1)
        {
            ThemedMessageBox.Show(Window.GetWindow(this), L["Ver_BadCount"],
                L["Msg_Error"], MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        if (ThemedMessageBox.Show(Window.GetWindow(this), L.GetFormat("Ver_ConfirmKeep", n),
                L["Ver_KeepN"], MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        string err = "";
        await RunDelete(() => VersionService.KeepVersions(n, _target, out err), () => err);
    }

    private async Task RunDelete(Func<bool> action, Func<string> getError)
    {
        // Disabling the whole control disables every button in it, so no second delete can start
        // while one is running.
        IsEnabled = false;
        try
        {
            bool ok = await Task.Run(action);
            if (!ok)
                ThemedMessageBox.Show(Window.GetWindow(this), getError(), L["Ver_DeleteFail"],
                    MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsEnabled = true;
        }
        // The list is reloaded once the action has returned, whether it succeeded or not, so the
        // grid shows what remains on the target.
        await RefreshAsync();
    }
}
