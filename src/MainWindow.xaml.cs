/*
 * Shows a navigation list on the left and the selected section's view on the right, and restores
 * and saves the window bounds and the chosen section through App.Settings. Items get selected by
 * click, by focus, by keyboard shortcut or by SelectSection. NavList_SelectionChanged then asks
 * GetView for the view that matches the item's Tag and puts it in SectionHost. Views are kept once
 * created, so SetTheme and SetLanguage refresh PodesavanjaView only if it already exists.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BackupPanel.Services;
using BackupPanel.Views;

namespace BackupPanel;

/// <summary>
/// Glavni prozor: bočna navigacija lijevo + područje prikaza desno.
/// Odjeljci se stvaraju lijeno i čuvaju.
/// </summary>
public partial class MainWindow : ThemedWindow
{
    /// <summary>
    /// Created section views, keyed by the navigation item's Tag; entries are never removed.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, UserControl> _views = new();

    public MainWindow()
    {
        InitializeComponent();

        var s = App.Settings;
        Width = s.WindowWidth;
        Height = s.WindowHeight;
        // double.MinValue in either coordinate means no saved position, so the default startup
        // location is kept.
        if (s.WindowLeft != double.MinValue && s.WindowTop != double.MinValue)
        {
            Left = s.WindowLeft;
            Top = s.WindowTop;
            WindowStartupLocation = WindowStartupLocation.Manual;
        }
        if (s.WindowMaximized) WindowState = WindowState.Maximized;

        // Stavka koja dobije fokus = odaberi je
        NavList.GotFocus += (_, e) =>
        {
            // Moving focus with the keyboard selects the item, which in turn changes the displayed
            // section.
            if (e.Source is ListBoxItem item) item.IsSelected = true;
        };
        SelectSection(s.SelectedSection);

        // Ctrl+T → izmjena svijetle/tamne teme, Ctrl+Tab → sljedeći odjeljak
        PreviewKeyDown += MainWindow_PreviewKeyDown;

        Loaded += (_, _) => StatusVersion.Text = BuildInfo.GetVersionText();
    }

    /// <summary>
    /// An unknown key gets a new PregledView stored under that unknown key, separate from the one
    /// stored under "pregled".
    /// </summary>
    private UserControl GetView(string key)
    {
        if (_views.TryGetValue(key, out var v)) return v;

        v = key switch
        {
            "pregled" => new PregledView(),
            "postavke" => new PostavkeView(),
            "raspored" => new RasporedView(),
            "akcije" => new AkcijeView(),
            "log" => new LogView(),
            "verzije" => new VerzijeView(),
            "restore" => new RestoreView(),
            "upute" => new UputeView(),
            "podesavanja" => new PodesavanjaView(),
            "nadogradnja" => new NadogradnjaView(),
            "oaplikaciji" => new OAplikacijiView(),
            _ => new PregledView(),
        };
        _views[key] = v;
        return v;
    }

    public void NavigateToSection(string section) => SelectSection(section);

    private void SelectSection(string section)
    {
        foreach (ListBoxItem item in NavList.Items)
            if (item.Tag as string == section)
            {
                item.IsSelected = true;
                return;
            }
        // When no item's Tag matches, the item at index 1 is selected, not the one at index 0.
        NavList.SelectedIndex = 1;
    }

    private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Svijetla / tamna — primjena odmah, bez potvrde
        if (e.Key == Key.T && Keyboard.Modifiers == ModifierKeys.Control)
        {
            var next = App.Settings.Theme == AppTheme.Light ? AppTheme.Dark : AppTheme.Light;
            SetTheme(next);
            e.Handled = true;
            return;
        }
        // Sljedeći/prethodni odjeljak (Ctrl+Tab ga često hvata sam fokus)
        if (e.Key == Key.Tab &&
            (Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            // Holding Shift moves backward; the Control test is a bitmask, so Ctrl+Shift+Tab also
            // matches, unlike Ctrl+T, which needs Control alone.
            CycleSection((Keyboard.Modifiers & ModifierKeys.Shift) == 0);
            // Handling the key in the preview stage stops the focused control from also acting on
            // Tab.
            e.Handled = true;
        }
    }

    internal void CycleSection(bool forward)
    {
        // Only items with a string Tag take part; with none, the modulo below divides by zero.
        var items = NavList.Items.Cast<ListBoxItem>()
            .Where(i => i.Tag is string).ToList();
        int idx = NavList.SelectedItem is ListBoxItem cur
            ? items.IndexOf(cur) : -1;
        // With 5 tagged items, forward from 4 gives (4+1)%5 = 0 and backward from 0 gives
        // (0-1+5)%5 = 4; with nothing selected idx is -1, so forward gives 0.
        int next = forward
            ? (idx + 1) % items.Count
            : (idx - 1 + items.Count) % items.Count;
        items[next].IsSelected = true;
    }

    private void NavList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (NavList.SelectedItem is not ListBoxItem item || item.Tag is not string key)
            return;
        SectionHost.Content = GetView(key);
        if (item.Content is string name) StatusSection.Text = name;
        item.Focus();  // odabrana stavka uvijek i ima fokus
    }

    /// <summary>Promjena teme (Podešavanja + Ctrl+T).</summary>
    public void SetTheme(AppTheme theme)
    {
        App.ApplyTheme(theme);
        App.Settings.Save();
        // Looked up in the cache, not through GetView, so the settings view is not created just to
        // be refreshed.
        if (_views.TryGetValue("podesavanja", out var v) && v is PodesavanjaView pv)
            pv.RefreshState();
    }

    /// <summary>Promjena jezika (Podešavanja ili klik na zastavicu).</summary>
    public void SetLanguage(string code)
    {
        App.Settings.Language = code;
        // Load raises notifications for CurrentCode and the indexer, which rebinds the localized
        // bindings; the status text is set from code and needs the manual update below.
        Localization.Instance.Load(code);
        App.Settings.Save();

        // Osvježi naziv odjeljka u statusnoj traci (nije bindan, pa ručno)
        if (NavList.SelectedItem is ListBoxItem cur && cur.Content is string name)
            StatusSection.Text = name;

        // Osvježi PodesavanjaView ako je već stvoren
        if (_views.TryGetValue("podesavanja", out var v) && v is PodesavanjaView pv)
            pv.RefreshState();
    }

    protected override void OnEscapePressed() => Close();

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        var s = App.Settings;
        s.WindowMaximized = WindowState == WindowState.Maximized;
        // Bounds are saved only in the normal state, so a maximized or minimized window does not
        // overwrite the restore size and position.
        if (WindowState == WindowState.Normal)
        {
            s.WindowWidth = Width;
            s.WindowHeight = Height;
            s.WindowLeft = Left;
            s.WindowTop = Top;
        }
        if (NavList.SelectedItem is ListBoxItem item && item.Tag is string key)
            s.SelectedSection = key;
        s.Save();
        base.OnClosing(e);
    }
}
