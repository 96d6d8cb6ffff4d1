using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace BackupPanel;

/// <summary>
/// Mali modalni prozor za unos šifre (npr. licencnog koda) s opcionalnom
/// maskom; nakon tri neispravna pokušaja prozor se zatvara.
/// </summary>
public partial class SifraWindow : ThemedWindow
{
    private const int MaxAttempts = 3;

    private readonly Func<string, bool> _validator;
    private readonly int _maxChars;
    private int _attempts;
    private bool _formatting;

    protected override UIElement InitialFocusControl => SifraBox;

    public string Sifra { get; private set; } = "";

    /// <param name="mask">Opcionalna maska duljine i crtica, npr.
    /// "XXXX-XXXX-XXXX-XXXX" ili "XXX00-XXXX": svako X je slovo/znamenka
    /// (svodi se na veliko slovo), svaka "-" u maski se umeće automatski iza
    /// odgovarajućeg broja unesenih znakova i ne može se unijeti ručno.</param>
    public SifraWindow(string title, string prompt, Func<string, bool> validator, string? initial = null, string? mask = null)
    {
        InitializeComponent();
        Title = title;
        PromptLabel.Text = prompt;
        _validator = validator;

        if (!string.IsNullOrEmpty(mask))
        {
            // Records how many characters come before each dash. "XXX00-XXXX" gives _dashAfter [5]
            // and _maxChars 9; every non-dash character counts as one slot.
            int x = 0;
            foreach (var ch in mask)
            {
                if (ch == '-') _dashAfter.Add(x);
                else x++;
            }
            _maxChars = x;
            // Formatting is hooked up only when a mask is given; without one the text is taken as
            // typed.
            SifraBox.TextChanged += SifraBox_TextChanged;
        }

        if (!string.IsNullOrEmpty(initial))
        {
            // Set after the TextChanged hook, so an initial value is also reformatted through the
            // mask.
            SifraBox.Text = initial;
            Loaded += (_, _) => SifraBox.SelectAll();
        }
    }

    private readonly System.Collections.Generic.List<int> _dashAfter = new();

    private void SifraBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Guards against re-entry, since assigning Text below raises TextChanged again.
        if (_formatting) return;

        // Iz trenutnog teksta zadrži samo slova/brojeve (crtice s tipkovnice i
        // eventualne kao što su prouzrokovane prethodnim umetanjem sve se
        // svede na viđene znakove) i stane točno na broj znakova koji maska
        // predviđa — "-" mjesta popunjava maska, ne korisnik.
        var valid = new System.Collections.Generic.List<char>();
        foreach (var ch in SifraBox.Text)
        {
            if (valid.Count >= _maxChars) break;
            if (char.IsLetterOrDigit(ch)) valid.Add(char.ToUpperInvariant(ch));
        }

        var sb = new StringBuilder();
        int next = 0;
        for (int k = 0; k < valid.Count; k++)
        {
            // A dash goes before character k. For mask "XXXX-XXXX" and input "abcd12" the result
            // is "ABCD-12". A trailing dash in the mask never appears.
            if (next < _dashAfter.Count && _dashAfter[next] == k)
            {
                sb.Append('-');
                next++;
            }
            sb.Append(valid[k]);
        }

        var formatted = sb.ToString();
        if (formatted == SifraBox.Text) return;

        _formatting = true;
        SifraBox.Text = formatted;
        // The caret moves to the end, so editing in the middle of the code jumps the caret to the
        // end.
        SifraBox.CaretIndex = formatted.Length;
        _formatting = false;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var s = SifraBox.Text.Trim();
        if (_validator(s))
        {
            Sifra = s;
            DialogResult = true;
            return;
        }
        _attempts++;
        // On the third failure the dialog closes with DialogResult false and no error text.
        if (_attempts >= MaxAttempts)
        {
            DialogResult = false;  // iscrpljeni pokušaji → zatvori
            return;
        }
        ErrorLabel.Text = Localization.Instance["Lic_BadCode"];
        ErrorLabel.Visibility = Visibility.Visible;
        SifraBox.SelectAll();
        SifraBox.Focus();
    }
}
