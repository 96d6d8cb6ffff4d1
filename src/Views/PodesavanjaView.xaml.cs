/*
 * Mirrors the current theme and language in two pairs of check controls and forwards the user's
 * choices to MainWindow.
 */
using System.Windows;
using System.Windows.Controls;

namespace BackupPanel.Views;

public partial class PodesavanjaView : UserControl
{
    /// <summary>
    /// False while RefreshState sets the controls, so the Checked events this raises don't send the
    /// stored values back to MainWindow.
    /// </summary>
    private bool _loaded;

    public PodesavanjaView()
    {
        InitializeComponent();
        Loaded += (_, _) => RefreshState();
    }

    public void RefreshState()
    {
        _loaded = false;
        ThemeDark.IsChecked = App.Settings.Theme == AppTheme.Dark;
        ThemeLight.IsChecked = App.Settings.Theme == AppTheme.Light;
        LangHr.IsChecked = Localization.Instance.CurrentCode == "HR";
        LangEn.IsChecked = Localization.Instance.CurrentCode == "EN";
        _loaded = true;
    }

    private void Theme_Checked(object sender, RoutedEventArgs e)
    {
        // Reads ThemeDark rather than sender, so checking either control yields a dark or light
        // choice; nothing happens when the view is not inside a MainWindow.
        if (!_loaded) return;
        (Window.GetWindow(this) as MainWindow)?.SetTheme(
            ThemeDark.IsChecked == true ? AppTheme.Dark : AppTheme.Light);
    }

    private void Lang_Checked(object sender, RoutedEventArgs e)
    {
        if (!_loaded) return;
        (Window.GetWindow(this) as MainWindow)?.SetLanguage(
            LangHr.IsChecked == true ? "HR" : "EN");
    }
}
