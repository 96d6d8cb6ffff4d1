/*
 * Keeps all settings in one INI file, held in memory as a case-insensitive map of sections, each a
 * case-insensitive key-to-value map. Every read parses the whole file through Read. Every write
 * goes through Update, which rereads the file, applies one change and rewrites the whole file
 * under one lock, so sections and keys it does not touch are kept. Load builds an instance from
 * [App], keeping the defaults for missing or unparsable keys, and Save writes those same keys
 * back.
 */
using System.Globalization;
using System.IO;

namespace BackupPanel;

/// <summary>
/// Postavke aplikacije u jednoj INI datoteci (LocalApplicationData\BackupPanel\settings.ini).
/// Statički pozivi čitaju i pišu pojedine ključeve izravno u datoteku; instanca nosi postavke
/// prozora i teme iz odjeljka [App] i sprema ih u istu datoteku.
/// </summary>
public class AppSettings
{
    private const string AppSection = "App";
    /// <summary>
    /// GetValue and Update both take this lock, so within the process a read never overlaps a
    /// rewrite.
    /// </summary>
    private static readonly object Sync = new();

    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BackupPanel");
    private static string FilePath => Path.Combine(Folder, "settings.ini");

    public AppTheme Theme { get; set; } = AppTheme.Dark;
    public string Language { get; set; } = "HR";
    public double WindowWidth { get; set; } = 1100;
    public double WindowHeight { get; set; } = 720;
    /// <summary>double.MinValue = položaj nije spremljen.</summary>
    public double WindowLeft { get; set; } = double.MinValue;
    public double WindowTop { get; set; } = double.MinValue;
    public bool WindowMaximized { get; set; }
    public string SelectedSection { get; set; } = "pregled";

    public static AppSettings Load()
    {
        var s = new AppSettings();
        // The empty fallback makes TryParse fail, so an absent or unknown theme name leaves the
        // Dark default.
        if (Enum.TryParse(GetValue(AppSection, nameof(Theme), ""), out AppTheme theme)) s.Theme = theme;
        s.Language = GetValue(AppSection, nameof(Language), s.Language);
        s.WindowWidth = GetDouble(nameof(WindowWidth), s.WindowWidth);
        s.WindowHeight = GetDouble(nameof(WindowHeight), s.WindowHeight);
        s.WindowLeft = GetDouble(nameof(WindowLeft), s.WindowLeft);
        s.WindowTop = GetDouble(nameof(WindowTop), s.WindowTop);
        // Only the exact text "True", which is how Save writes true, restores a maximized window.
        s.WindowMaximized = GetValue(AppSection, nameof(WindowMaximized), "") == bool.TrueString;
        s.SelectedSection = GetValue(AppSection, nameof(SelectedSection), s.SelectedSection);
        return s;
    }

    /// <summary>
    /// Because Update starts from the file's current contents, keys other code stored in [App] or
    /// in other sections survive this save.
    /// </summary>
    public void Save() => Update(data =>
    {
        var app = SectionOf(data, AppSection);
        app[nameof(Theme)] = Theme.ToString();
        app[nameof(Language)] = Language;
        // Round-trip "R" with the invariant culture writes 1100.5 as "1100.5", even where the
        // culture uses a decimal comma. GetDouble then reads it back exactly, and the
        // double.MinValue marker for an unsaved position also survives.
        app[nameof(WindowWidth)] = WindowWidth.ToString("R", CultureInfo.InvariantCulture);
        app[nameof(WindowHeight)] = WindowHeight.ToString("R", CultureInfo.InvariantCulture);
        app[nameof(WindowLeft)] = WindowLeft.ToString("R", CultureInfo.InvariantCulture);
        app[nameof(WindowTop)] = WindowTop.ToString("R", CultureInfo.InvariantCulture);
        app[nameof(WindowMaximized)] = WindowMaximized.ToString();
        app[nameof(SelectedSection)] = SelectedSection;
    });

    /// <summary>
    /// Text that is not an invariant-culture number, such as "1100,5", falls back to the default.
    /// </summary>
    private static double GetDouble(string key, double fallback) =>
        double.TryParse(GetValue(AppSection, key, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? v : fallback;

    public static string GetValue(string section, string key, string defaultValue)
    {
        lock (Sync)
            return Read().TryGetValue(section, out var s) && s.TryGetValue(key, out var v) ? v : defaultValue;
    }

    public static void SetValue(string section, string key, string value) =>
        Update(data => SectionOf(data, section)[key] = value);

    public static void DeleteValue(string section, string key) =>
        Update(data => { if (data.TryGetValue(section, out var s)) s.Remove(key); });

    private static Dictionary<string, string> SectionOf(Dictionary<string, Dictionary<string, string>> data, string section)
    {
        if (!data.TryGetValue(section, out var s))
            data[section] = s = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        return s;
    }

    /// <summary>
    /// A missing section is created empty on first write. Each section is written as a header, its
    /// key=value lines and one blank line. A failing write throws to the caller.
    /// </summary>
    private static void Update(Action<Dictionary<string, Dictionary<string, string>>> change)
    {
        lock (Sync)
        {
            var data = Read();
            change(data);
            Directory.CreateDirectory(Folder);
            var lines = new List<string>();
            foreach (var (name, values) in data)
            {
                lines.Add($"[{name}]");
                lines.AddRange(values.Select(kv => $"{kv.Key}={kv.Value}"));
                lines.Add("");
            }
            File.WriteAllLines(FilePath, lines);
        }
    }

    /// <summary>
    /// Lines before the first header are ignored, and so are lines with no '=' or starting with
    /// '='. The key is trimmed, but the value keeps everything after the first '=', so "Path=a=b"
    /// stores "a=b". A repeated key keeps its last value.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> Read()
    {
        var data = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(FilePath)) return data;
        Dictionary<string, string>? current = null;
        foreach (var raw in File.ReadAllLines(FilePath))
        {
            var line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
                current = SectionOf(data, line[1..^1].Trim());
            else if (current != null && line.IndexOf('=') is > 0 and var eq)
                current[line[..eq].Trim()] = line[(eq + 1)..];
        }
        return data;
    }
}
