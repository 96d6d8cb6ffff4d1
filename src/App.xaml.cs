using System.Windows;
using BackupPanel.Services;

namespace BackupPanel;

/// <summary>
/// Pokretanje: učitaj postavke, spremljeni jezik i temu, obriši zaostali update folder
/// i prikaži glavni prozor.
/// </summary>
public partial class App : Application
{
    public static AppSettings Settings { get; private set; } = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Settings = AppSettings.Load();
        Localization.Instance.Load(Settings.Language);
        ApplyTheme(Settings.Theme);
        UpdateCheckService.ClearPendingUpdate();
        new MainWindow().Show();
    }

    public static void ApplyTheme(AppTheme theme)
    {
        Settings.Theme = theme;
        ThemeManager.Instance.Apply(theme);
    }
}
