/*
 * Wraps an HTML body fragment in a complete, styled page for Markdown views. Build reads the
 * colors, font family and font size from application resources, each with a fixed light-palette
 * default, and interpolates them into an embedded stylesheet. forceLight skips the color lookups.
 * The print media rules override every themed color with fixed light values, so printouts look the
 * same under any theme.
 */
using System.Windows;
using System.Windows.Media;

namespace BackupPanel.Services;

// HTML predložak za Markdown prikaze.
// Boje i font čitaju se iz App.xaml resursa, pa tema (svijetla/tamna)
// i veličina slova rade isto kao u ostatku aplikacije.
public static class MarkdownHtml
{
    /// <summary>
    /// Converts a SolidColorBrush resource to #RRGGBB and drops alpha; for example, R=42, G=111,
    /// B=212 gives #2A6FD4. A missing resource, any other brush type, or an exception returns the
    /// fallback.
    /// </summary>
    private static string ResHex(string key, string fallback)
    {
        try
        {
            if (Application.Current.TryFindResource(key) is SolidColorBrush b)
                return $"#{b.Color.R:X2}{b.Color.G:X2}{b.Color.B:X2}";
        }
        catch { }
        return fallback;
    }

    public static string Build(string bodyHtml, string? baseHref = null, bool forceLight = false)
    {
        // forceLight forsira svijetlu paletu bez obzira na temu.
        string bg     = forceLight ? "#FFFFFF" : ResHex("ListBackgroundBrush", "#FFFFFF");
        // Each fallback equals the forced light value, so missing resources give the same palette
        // as forceLight.
        string fg     = forceLight ? "#1F1F1F" : ResHex("ForegroundBrush",     "#1F1F1F");
        string accent = forceLight ? "#2A6FD4" : ResHex("AccentBrush",         "#2A6FD4");
        string border = forceLight ? "#CCCCCC" : ResHex("BorderBrush",         "#CCCCCC");
        string dim    = forceLight ? "#666666" : ResHex("DimmedForegroundBrush","#666666");
        string header = forceLight ? "#F3F3F3" : ResHex("HeaderBackgroundBrush","#F3F3F3");

        string family = "Segoe UI";
        try
        {
            // FindResource throws when the key is missing, and the catch then leaves the family as
            // Segoe UI.
            if (Application.Current.FindResource("GuiFontFamily") is FontFamily ff)
                family = ff.Source;
        }
        catch { }

        double size = 14;
        try
        {
            // The page uses the app font size plus one, never below 10, or 14 when the resource is
            // missing. For example, 12 gives 13 and 8 gives 10.
            if (Application.Current.FindResource("GuiFontSize") is double d)
                size = Math.Max(d + 1, 10);
        }
        catch { }
        // Invariant formatting keeps a fractional size such as 13.5 from being written as 13,5,
        // which CSS cannot parse.
        string sizeStr = size.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // Braces are doubled because this is an interpolated string. When baseHref is given, it
        // becomes a base tag so that relative links and images resolve against it. bodyHtml is
        // placed inside body as-is, so it must already be HTML.
        return $@"<!DOCTYPE html>
<html>
<head>
<meta charset=""utf-8"">
{(baseHref != null ? "<base href=\"" + baseHref + "\">" : "")}
<style>
html, body {{ margin: 0; padding: 0; }}
html {{ background: {bg}; }}
body {{
    font-family: '{family}', 'Segoe UI', sans-serif;
    font-size: {sizeStr}px;
    line-height: 1.55;
    color: {fg};
    background: {bg};
    max-width: 980px;
    margin: 0 auto;
    padding: 10px 28px 48px 28px;
    overflow-wrap: break-word;
}}
h1, h2, h3, h4 {{ margin: 1.1em 0 .45em; font-weight: 600; line-height: 1.25; }}
h1 {{ font-size: 1.65em; padding-bottom: .2em; border-bottom: 1px solid {border}; }}
h2 {{ font-size: 1.35em; padding-bottom: .2em; border-bottom: 1px solid {border}; }}
h3 {{ font-size: 1.15em; }}
p, ul, ol, table, pre, blockquote {{ margin: .6em 0; }}
a {{ color: {accent}; text-decoration: none; }}
a:hover {{ text-decoration: underline; }}
code {{
    font-family: Consolas, 'Cascadia Mono', monospace;
    font-size: .92em;
    background: {header};
    border: 1px solid {border};
    border-radius: 4px;
    padding: 1px 5px;
}}
pre {{ background: {header}; border: 1px solid {border}; border-radius: 6px; padding: 10px 12px; overflow-x: auto; }}
pre code {{ background: transparent; border: none; padding: 0; }}
blockquote {{ margin-left: 0; padding: 2px 14px; border-left: 3px solid {accent}; color: {dim}; }}
table {{ border-collapse: collapse; }}
th, td {{ border: 1px solid {border}; padding: 4px 12px; }}
th {{ background: {header}; font-weight: 600; }}
tr:nth-child(even) td {{ background: {header}; }}
img {{ max-width: 100%; }}
hr {{ border: none; border-top: 1px solid {border}; margin: 1.2em 0; }}
@media print {{
    /* Ispis uvijek u svijetloj paleti — tamna tema troši toner i čudno izgleda na papiru */
    html, body {{ background: #fff; color: #1f1f1f; }}
    h1, h2 {{ border-bottom-color: #ccc; }}
    h1, h2, h3, h4 {{ break-after: avoid; page-break-after: avoid; }}
    code {{ background: #f3f3f3; border-color: #ccc; color: #1f1f1f; }}
    pre {{ background: #f3f3f3; border-color: #ccc; }}
    blockquote {{ border-left-color: #2a6fd4; color: #555; }}
    th, tr:nth-child(even) td {{ background: #f3f3f3; }}
    th, td {{ border-color: #ccc; }}
    a {{ color: #2a6fd4; }}
    hr {{ border-top-color: #ccc; }}
    p:has(+ ul), p:has(+ ol), p:has(+ pre), p:has(+ table), p:has(+ blockquote) {{
        break-after: avoid;
        page-break-after: avoid;
    }}
    ul, ol, table, blockquote {{ break-inside: avoid; page-break-inside: avoid; }}
    li, tr {{ break-inside: avoid; page-break-inside: avoid; }}
    p, li {{ orphans: 3; widows: 3; }}
    pre {{
        break-inside: avoid;
        page-break-inside: avoid;
        overflow-x: visible;
        white-space: pre-wrap;
        overflow-wrap: anywhere;
    }}
    pre code {{ white-space: pre-wrap; }}
    thead {{ display: table-header-group; }}
}}
</style>
</head>
<body>{bodyHtml}</body>
</html>";
    }
}
