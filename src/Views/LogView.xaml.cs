/*
 * Shows backup log entries for a chosen time range. They are read on a background thread, filtered
 * locally by outcome, and listed in a grid beside or above a details card. RefreshAsync reloads
 * _entries from BackupLogService and hands off to ApplyFilters, which rebuilds the grid's items,
 * restores the selection and calls UpdateDetails. Changing the range reloads from the log, while
 * changing the outcome only refilters. Loaded sets _loaded and subscribes to language changes, and
 * Unloaded unsubscribes. The refresh, filter and language paths do nothing until _loaded is true.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BackupPanel.Models;
using BackupPanel.Services;

namespace BackupPanel.Views
{
    public partial class LogView : UserControl
    {
        /// <summary>
        /// Every entry the last load returned for the selected range, unfiltered; ApplyFilters
        /// derives the visible list from it, so an outcome change never rereads the log.
        /// </summary>
        private List<BackupLogEntry> _entries = new List<BackupLogEntry>();
        /// <summary>
        /// Guards the refresh, filter and language handlers, which can fire before the view has
        /// loaded; it is never reset, so only the first Loaded flips it.
        /// </summary>
        private bool _loaded;

        public LogView()
        {
            InitializeComponent();

            // Localization.Instance outlives the view, so its handler would keep this control
            // alive after it leaves the tree; Loaded attaches it again.
            Unloaded += (_, _) => Localization.Instance.PropertyChanged -= Localization_Changed;

            // Subscribes, reloads, then focuses, in that order, so the grid already holds rows
            // when focus is placed; every return to the tree reloads.
            Loaded += async (_, _) =>
            {
                Localization.Instance.PropertyChanged += Localization_Changed;
                _loaded = true;
                await RefreshAsync();
                FocusGrid();
            };
        }

        private static Localization L => Localization.Instance;

        private BackupLogEntry? Selected => EventsGrid.SelectedItem as BackupLogEntry;

        // ==================================================================
        // Layout
        //
        // It goes wide (list + sticky details) as soon as it has the room;
        // when it does not, it goes high — the same two cards, stacked, with
        // the event list on top at a fixed 2:3 split.


        private void ContentGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Wide mode: the list takes the star column, details get a fixed 360 px column, and
            // the second row collapses to zero height.
            if (e.NewSize.Width >= 860)
            {
                ContentGrid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
                ContentGrid.RowDefinitions[1].Height = new GridLength(0);
                ContentGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                ContentGrid.ColumnDefinitions[1].Width = new GridLength(360);
                Grid.SetRow(EventsCard, 0);    Grid.SetColumn(EventsCard, 0);
                Grid.SetRow(DetailsCard, 0);   Grid.SetColumn(DetailsCard, 1);
                // The 12 px gap sits right of the list here and below it when stacked.
                EventsCard.Margin = new Thickness(0, 0, 12, 0);
                DetailsCard.Margin = new Thickness(0);
            }
            else
            {
                // Stacked mode: rows split 2:3, so 500 px of height gives the list 200 and the
                // details 300, and the second column collapses.
                ContentGrid.RowDefinitions[0].Height = new GridLength(2, GridUnitType.Star);
                ContentGrid.RowDefinitions[1].Height = new GridLength(3, GridUnitType.Star);
                ContentGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                ContentGrid.ColumnDefinitions[1].Width = new GridLength(0);
                Grid.SetRow(EventsCard, 0);    Grid.SetColumn(EventsCard, 0);
                Grid.SetRow(DetailsCard, 1);   Grid.SetColumn(DetailsCard, 0);
                EventsCard.Margin = new Thickness(0, 0, 0, 12);
                DetailsCard.Margin = new Thickness(0);
            }
        }

        private void Localization_Changed(object? sender, PropertyChangedEventArgs e)
        {
            // Any other property change refilters so the count text, formatted through L, is
            // rebuilt in the new language; a change to CurrentCode alone is skipped.
            if (!_loaded || e.PropertyName == nameof(Localization.CurrentCode)) return;
            ApplyFilters();
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

        private async void Filter_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!_loaded) return;
            // A wider range has to go back to the log; the outcome filter is local.
            if (sender == RangeCombo) await RefreshAsync();
            else ApplyFilters();
        }

        private async Task RefreshAsync()
        {
            if (!_loaded) return;
            // Disabling the whole control blocks repeat clicks and filter changes while the load
            // runs; finally re-enables it even after an error.
            IsEnabled = false;
            try
            {
                // Index 0, 1 and 2 mean the last day, week and 30 days from local now; any other
                // index, including -1, loads with no lower bound.
                DateTime? since = RangeCombo.SelectedIndex switch
                {
                    0 => DateTime.Now.AddDays(-1),
                    1 => DateTime.Now.AddDays(-7),
                    2 => DateTime.Now.AddDays(-30),
                    _ => null                          // all
                };

                // Load runs on the thread pool, and the await resumes on the UI thread so
                // ApplyFilters can touch controls; on an exception _entries keeps the previous
                // load.
                _entries = await Task.Run(() => BackupLogService.Load(since));
                ApplyFilters();
            }
            catch (Exception ex)
            {
                AppLogger.Log("Log", "Refresh: " + ex.Message);
                ThemedMessageBox.Show(Window.GetWindow(this), ex.Message, L["Msg_Error"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsEnabled = true;
            }
        }

        /// <summary>
        /// The outcome filter, applied to the entries already read from the log —
        /// there is no second query to a log that can hold a year of history.
        /// </summary>
        private void ApplyFilters()
        {
            // Read before the new ItemsSource goes in, so the previous selection's RecordId is
            // still available; an entry with a null RecordId is not restored.
            var selectedId = Selected?.RecordId;
            var filtered = _entries.Where(MatchesOutcome).ToList();

            EventsGrid.ItemsSource = filtered;

            // Keep the selection across the refresh when the entry is still there.
            var match = selectedId.HasValue
                ? filtered.FirstOrDefault(e => e.RecordId == selectedId)
                : null;
            // Falls back to the first row, or to null when nothing matched.
            EventsGrid.SelectedItem = match ?? filtered.FirstOrDefault();

            EmptyText.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            CountText.Text = L.GetFormat("Log_Count", filtered.Count);
            StatusText.Text = "";

            UpdateDetails();
        }

        /// <summary>
        /// Index 0 or any unlisted index shows everything. For index 4, a Succeeded entry with
        /// Level 2 passes, but one with Level 4 does not.
        /// </summary>
        private bool MatchesOutcome(BackupLogEntry e) => OutcomeCombo.SelectedIndex switch
        {
            1 => e.Kind == BackupLogKind.Succeeded,
            2 => e.Kind == BackupLogKind.Canceled,
            3 => e.Kind == BackupLogKind.Failed,
            // Attention = warnings and errors: what needs looking at.
            4 => e.Level is >= 1 and <= 3 || e.Kind is BackupLogKind.Failed or BackupLogKind.Canceled,
            _ => true,
        };

        private void EventsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateDetails();

        private void FocusGrid()
        {
            // Background priority runs this after pending layout, so the rows exist before
            // CurrentCell is set and arrow keys start from the selected row.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                if (EventsGrid.Items.Count > 0)
                {
                    if (EventsGrid.SelectedIndex < 0) EventsGrid.SelectedIndex = 0;
                    EventsGrid.CurrentCell = new DataGridCellInfo(EventsGrid.Items[EventsGrid.SelectedIndex], EventsGrid.Columns[0]);
                    EventsGrid.ScrollIntoView(EventsGrid.SelectedItem);
                }

                Keyboard.Focus(EventsGrid);
            }));
        }

        private void EventsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            int count = EventsGrid.Items.Count;
            if (count == 0) return;

            // Enter and Space are swallowed so the grid's own handling of them does not run.
            if (e.Key == Key.Enter || e.Key == Key.Space) { e.Handled = true; return; }

            int current = EventsGrid.SelectedIndex < 0 ? 0 : EventsGrid.SelectedIndex;
            // Subtracts 30 for the header: an ActualHeight of 330 with RowHeight 30 gives 10 rows
            // per page, and never fewer than 1.
            int visibleRows = Math.Max(1, (int)((EventsGrid.ActualHeight - 30) / EventsGrid.RowHeight));

            // Targets are clamped to the list: at row 95 of 100 with 10 visible rows, PageDown
            // lands on 99.
            int target = e.Key switch
            {
                Key.Down => Math.Min(current + 1, count - 1),
                Key.Up => Math.Max(current - 1, 0),
                Key.Next => Math.Min(current + visibleRows, count - 1),
                Key.Prior => Math.Max(current - visibleRows, 0),
                Key.Home => 0,
                Key.End => count - 1,
                _ => -1
            };

            // Keys not listed keep their default handling.
            if (target < 0) return;

            SelectRow(target);
            e.Handled = true;
        }

        private void SelectRow(int index)
        {
            EventsGrid.SelectedIndex = index;
            var item = EventsGrid.Items[index];
            EventsGrid.CurrentCell = new DataGridCellInfo(item, EventsGrid.Columns[0]);
            EventsGrid.ScrollIntoView(item);
            // Forces the row containers to be generated after scrolling so ContainerFromIndex can
            // find the row; if it still returns null, focus falls back to the grid.
            EventsGrid.UpdateLayout();

            var row = EventsGrid.ItemContainerGenerator.ContainerFromIndex(index) as DataGridRow;
            if (row != null) row.Focus(); else Keyboard.Focus(EventsGrid);
        }

        private void UpdateDetails()
        {
            var e = Selected;
            bool any = e != null;

            DetEmpty.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
            BtnCopy.IsEnabled = any;

            // A fixed day.month.year pattern, independent of the current culture.
            DetTime.Text = any ? e!.Time.ToString("dd.MM.yyyy. HH:mm:ss") : "";
            DetEventId.Text = any ? e!.EventId.ToString() : "";
            DetLevel.Text = any ? e!.LevelText : "";
            DetType.Text = any ? e!.KindText : "";
            DetProvider.Text = any ? e!.ProviderName : "";
            DetMachine.Text = any ? e!.MachineName : "";
            DetRecordId.Text = any && e!.RecordId != null ? e.RecordId.ToString() : "";
            // Shows the process and thread pair, with a dash for a missing part, such as "1234 /
            // —".
            DetProcess.Text = any ? (e!.ProcessId?.ToString() ?? "—") + " / " + (e.ThreadId?.ToString() ?? "—") : "";
            DetMessage.Text = any ? e!.Message : "";
        }

        private void CopyMessage_Click(object sender, RoutedEventArgs e)
        {
            if (Selected == null) return;
            Clipboard.SetText(Selected.Message);
            // The next ApplyFilters clears this status text.
            StatusText.Text = L["Log_Copied"];
        }

        private void OpenEventViewer_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the .msc file open through its file association instead of
                // being started as an executable; a failure is logged and shown.
                Process.Start(new ProcessStartInfo("eventvwr.msc") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppLogger.Log("Log", "EventViewer: " + ex.Message);
                ThemedMessageBox.Show(Window.GetWindow(this), ex.Message, L["Msg_Error"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
