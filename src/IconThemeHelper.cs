/*
 * Sets the window icon from the packed .ico that matches App.Settings.Theme at call time, so after
 * a theme change it must be called again.
 */
using System.Windows;
using System.Windows.Media.Imaging;

namespace BackupPanel;

/// <summary>Ikona prozora prema temi: BP.ico za tamnu, BP_light.ico za svijetlu.</summary>
public static class IconThemeHelper
{
    public static void ApplyToWindow(Window window)
    {
        var name = App.Settings.Theme == AppTheme.Light ? "BP_light" : "BP";
        var src = new BitmapImage();
        src.BeginInit();
        src.UriSource = new Uri($"pack://application:,,,/Resources/{name}.ico");
        src.DecodePixelWidth = 48;
        src.EndInit();
        window.Icon = src;
    }
}
