using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace BackupPanel;

/// <summary>
/// Jezično sučelje. Zadani jezik je hrvatski (kod HR). Za nepreveden ključ
/// vraća se sam ključ, koji odmah pokazuje što treba prevesti. Tekstovi se
/// čitaju iz datoteka Languages/*.txt
/// — dodavanje jezika = nova datoteka koda jezika .txt (npr. DE.txt) u tu mapu
/// (opcionalno retci "# Code:" i "# Name:" u njoj).
/// </summary>
public class Localization : INotifyPropertyChanged
{
    private static Localization? _instance;

    /// <summary>
    /// Lazily created shared instance; the public constructor still allows separate instances, and
    /// only this one is the XAML binding source.
    /// </summary>
    public static Localization Instance => _instance ??= new Localization();

    /// <summary>
    /// The language list is built before the default language loads, so AvailableLanguages is
    /// filled even when the HR file is missing.
    /// </summary>
    public Localization()
    {
        DiscoverLanguages();
        LoadLanguage(_currentCode);
    }

    private static string LanguagesDir =>
        Path.Combine(AppContext.BaseDirectory, "Languages");

    private string _currentCode = "HR";
    private Dictionary<string, string> _translations = new();
    private List<LanguageInfo> _availableLanguages = new();

    public string CurrentCode
    {
        get => _currentCode;
        set
        {
            // Assigning the same code neither reloads the file nor raises events.
            if (_currentCode == value) return;
            _currentCode = value;
            LoadLanguage(value);
            OnPropertyChanged();
            // "Item[]" tells WPF that every indexer value changed, so all [key] bindings read
            // again.
            OnPropertyChanged("Item[]");  // rebind all {Binding [ključ]}
        }
    }

    public IReadOnlyList<LanguageInfo> AvailableLanguages => _availableLanguages;

    /// <summary>Otkrij koje jezične datoteke postoje u Languages/ mapi.
    /// Redak s "# Code: XX" priopćuje pravi kod jezika; inače vrijedi naziv
    /// datoteke (npr. DE.txt → "DE"). "# Name: ..." daje punu oznaku u
    /// izborniku, a bez toga vrijedi kod.</summary>
    public void DiscoverLanguages()
    {
        _availableLanguages.Clear();

        if (!Directory.Exists(LanguagesDir)) return;

        foreach (var file in Directory.GetFiles(LanguagesDir, "*.txt"))
        {
            var lang = ParseLanguageFile(file);
            if (lang != null)
                _availableLanguages.Add(lang);
        }
    }

    /// <summary>
    /// Only comment lines are read here; key=value lines are ignored. A file is never rejected, so
    /// the null return never happens.
    /// </summary>
    private static LanguageInfo? ParseLanguageFile(string path)
    {
        var info = new LanguageInfo();
        bool hasCode = false;

        foreach (var line in File.ReadAllLines(path))
        {
            var trimmed = line.Trim();

            if (trimmed.StartsWith('#'))
            {
                var comment = trimmed[1..].Trim();
                if (comment.StartsWith("Code:", StringComparison.OrdinalIgnoreCase))
                {
                    // Skips the five characters of "Code:"; a later Code line overrides an earlier
                    // one.
                    info.Code = comment[5..].Trim();
                    hasCode = true;
                }
                else if (comment.StartsWith("Name:", StringComparison.OrdinalIgnoreCase))
                {
                    info.Name = comment[5..].Trim();
                }
            }
        }

        if (!hasCode) info.Code = Path.GetFileNameWithoutExtension(path);
        if (string.IsNullOrEmpty(info.Name)) info.Name = info.Code;

        return info;
    }

    private void LoadLanguage(string code)
    {
        _translations.Clear();

        var path = Path.Combine(LanguagesDir, $"{code}.txt");
        // A missing file leaves the table empty, so Get returns every key unchanged.
        if (!File.Exists(path)) return;

        foreach (var line in File.ReadAllLines(path))
        {
            var trimmed = line.Trim();
            if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith('#')) continue;

            var eq = trimmed.IndexOf('=');
            // eq > 0 skips lines without '=' and lines starting with '=', which would give an
            // empty key.
            if (eq > 0)
            {
                var key = trimmed[..eq].Trim();
                // The value is not trimmed, so spaces after '=' are kept; only the first '='
                // splits, so "A=b=c" gives value "b=c".
                var value = trimmed[(eq + 1)..];
                _translations[key] = value;
            }
        }
    }

    /// <summary>Odmah učitaj jezik (primjena preko indeksera).</summary>
    public void Load(string code)
    {
        // Unlike the CurrentCode setter, this always reloads and notifies, even for the same code.
        _currentCode = code;
        LoadLanguage(code);
        OnPropertyChanged(nameof(CurrentCode));
        OnPropertyChanged("Item[]");
    }

    /// <summary>Indekser za XAML: {Binding [ključ], Source={x:Static local:Localization.Instance}}.</summary>
    public string this[string key] => Get(key);

    /// <summary>Dohvati tekst za ključ.</summary>
    public string Get(string key) => _translations.TryGetValue(key, out var v) ? v : key;

    /// <summary>Dohvati i formatiraj s argumentima ("{0}", "{1}" itd.).
    /// String.Format ne zamjenjuje {foo}, stoga su ključevi s {0} indeksnim.</summary>
    public string GetFormat(string key, params object[] args)
    {
        var pattern = Get(key);
        try { return string.Format(pattern, args); }
        catch { return pattern; }  // neispravan format → vrati sirovo
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
