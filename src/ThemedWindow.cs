/*
 * Base window that takes its colours from theme resources, sets the application icon, and hides
 * itself until its first render. It is cloaked when the native handle is created and uncloaked on
 * ContentRendered, where it also applies the themed icon, activates and focuses
 * InitialFocusControl. PreviewKeyDown sends Escape to the overridable OnEscapePressed and turns
 * Ctrl+Tab into tab switching.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using BackupPanel.Services;

namespace BackupPanel;

public class ThemedWindow : Window
{
    private TabControl? _tabControl;

    protected TabControl? TabControl => _tabControl;

    protected virtual UIElement? InitialFocusControl => null;

    public ThemedWindow()
    {
        // Resource references follow later changes to these brushes, unlike a one-time lookup.
        SetResourceReference(BackgroundProperty, "PanelBackgroundBrush");
        SetResourceReference(ForegroundProperty, "ForegroundBrush");

        // Default icon for all ThemedWindows
        var src = new BitmapImage();
        src.BeginInit();
        src.UriSource = new Uri("pack://application:,,,/Resources/BP.ico");
        // Decodes the icon at 48 pixels wide.
        src.DecodePixelWidth = 48;
        src.EndInit();
        Icon = src;

        // Tamna naslovna traka; prozor ostaje sakriven (DWM cloak) do prvog iscrtavanja.
        SourceInitialized += (_, _) =>
        {
            ThemeManager.ApplyDarkTitleBar(this);
            // SourceInitialized is the first point where the window handle exists for DWM calls.
            ThemeManager.SetDwmCloak(this, true);
        };

        // Prvi prikaz je gotov: skini cloak, primeni ikonicu prema temi,
        // aktiviraj prozor i postavi početni fokus.
        ContentRendered += (_, _) =>
        {
            ThemeManager.SetDwmCloak(this, false);

            IconThemeHelper.ApplyToWindow(this);

            Activate();

            InitialFocusControl?.Focus();
        };

        PreviewKeyDown += ThemedWindow_PreviewKeyDown;
    }

    private void ThemedWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            OnEscapePressed();
            // Marking it handled keeps Escape from reaching the focused control.
            e.Handled = true;
            return;
        }

        // Ctrl+Tab / Ctrl+Shift+Tab — prikaži sledeći/prethodni tab
        if (e.Key == Key.Tab
            && (Keyboard.Modifiers & ModifierKeys.Control) != 0
            && _tabControl != null)
        {
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            int count = _tabControl.Items.Count;
            int cur = _tabControl.SelectedIndex;
            // The index wraps around: with 3 tabs, Ctrl+Shift+Tab on tab 0 gives (0 - 1 + 3) % 3 =
            // 2, and Ctrl+Tab on tab 2 gives 0.
            int next = shift ? (cur - 1 + count) % count : (cur + 1) % count;
            _tabControl.SelectedIndex = next;
            e.Handled = true;
        }
    }

    protected virtual void OnEscapePressed()
    {
        // In a window opened with ShowDialog, this closes it and makes ShowDialog return false.
        DialogResult = false;
    }
}
