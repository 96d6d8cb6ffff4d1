using System.IO;

namespace BackupPanel;

/// <summary>Dnevnik aplikacije: datirani redak po događaju u BackupPanel.log pokraj postavki.
/// Nikad ne baca iznimku.</summary>
public static class AppLogger
{
    private static readonly object Sync = new();

    public static void Log(string area, string message)
    {
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(AppSettings.Folder);
                File.AppendAllText(Path.Combine(AppSettings.Folder, "BackupPanel.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{area}] {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
