/*
 * Hosts the update page: a WebView2 browser shows release notes rendered from markdown, while
 * buttons check for a newer build, download it and restart into it. Loaded subscribes to theme
 * changes and builds the browser through InitAsync, and Unloaded undoes both, so the browser
 * exists only while the view is shown. The local ReleaseNotes.md is trimmed to the current
 * language and rendered until a check returns remote notes, which then replace it in the browser.
 * A successful check stores the download URL and version that Download_Click needs, and a finished
 * download reveals the restart button.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using BackupPanel.Services;
using Markdig;
using Microsoft.Web.WebView2.Core;

namespace BackupPanel.Views;

public partial class NadogradnjaView : UserControl
{
    /// <summary>
    /// Null until InitAsync has built a browser, and null again after Unloaded or a failed start;
    /// every render path checks it and its CoreWebView2 before use.
    /// </summary>
    private Microsoft.Web.WebView2.Wpf.WebView2? _webView;
    /// <summary>
    /// Set together by Check_Click only when a newer build with a URL is found; Download_Click does
    /// nothing while either is null.
    /// </summary>
    private string? _downloadUrl;
    private string? _remoteVersion;

    private static Localization L => Localization.Instance;
    /// <summary>
    /// Built once and shared, so every render uses the same markdown extensions.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UseAdvancedExtensions().Build();

    public NadogradnjaView()
    {
        InitializeComponent();
        InstalledText.Text = BuildInfo.GetBuildNumber();
        // Unsubscribing here stops the theme singleton from holding this view alive and calling
        // into a disposed browser; Loaded subscribes again.
        Unloaded += (_, _) =>
        {
            ThemeManager.Instance.ThemeChanged -= Theme_Changed;
            if (_webView != null) WebHost.Children.Remove(_webView);
            _webView?.Dispose();
            _webView = null;
        };
        Loaded += async (_, _) =>
        {
            ThemeManager.Instance.ThemeChanged += Theme_Changed;
            await InitAsync();
        };
    }

    private async System.Threading.Tasks.Task InitAsync()
    {
        // Without an installed WebView2 runtime no browser is made, so notes never render and only
        // the message shows; checking and downloading still work.
        if (WebView2RuntimeService.GetInstalledVersion() == null)
        {
            WebMessage.Text = L["Nad_WebMissing"];
            WebMessage.Visibility = Visibility.Visible;
            return;
        }

        // A repeated Loaded with no Unloaded between keeps the existing browser and only renders
        // the notes again.
        if (_webView == null)
        {
            var webView = _webView = new Microsoft.Web.WebView2.Wpf.WebView2();
            WebHost.Children.Add(webView);
            // The browser gets a user-data folder of its own under local application data.
            var userData = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "BackupPanel", "WebView2Data-Novosti");
            try
            {
                var env = await CoreWebView2Environment.CreateAsync(null, userData);
                await webView.EnsureCoreWebView2Async(env);
            }
            // Unloaded during the awaits has disposed this browser, so its start may fail; the
            // next Loaded builds a new one. Any other failed start is dropped and shown.
            catch (Exception ex)
            {
                if (_webView != webView) return;
                AppLogger.Log("Nadogradnja", "WebView2: " + ex.Message);
                WebHost.Children.Remove(webView);
                webView.Dispose();
                _webView = null;
                WebMessage.Text = ex.Message;
                WebMessage.Visibility = Visibility.Visible;
                return;
            }
            // The same check after a successful start: if Unloaded ran during the awaits, the
            // field no longer holds this browser, so no handler or scheme is attached to it.
            if (_webView != webView) return;
            _webView.CoreWebView2.NavigationStarting += Navigation_Starting;
            // The scheme is set before the first render, so the page opens in the app's theme.
            ApplyScheme();
        }

        RenderLocalNotes();
    }

    private void Navigation_Starting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Non-http navigations, such as the page given to NavigateToString, load in the browser;
        // http and https links are cancelled here and opened by the system's default handler
        // instead.
        if (!e.Uri.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            return;
        e.Cancel = true;
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(e.Uri) { UseShellExecute = true });
    }

    private void Theme_Changed(object? sender, EventArgs e)
    {
        // The scheme changes first, then the local notes are rendered again, so remote notes shown
        // after a check are replaced by the local ones.
        ApplyScheme();
        RenderLocalNotes();
    }

    private void ApplyScheme()
    {
        if (_webView?.CoreWebView2 == null) return;
        _webView.CoreWebView2.Profile.PreferredColorScheme =
            App.Settings.Theme == AppTheme.Dark
                ? CoreWebView2PreferredColorScheme.Dark
                : CoreWebView2PreferredColorScheme.Light;
    }

    /// <summary>Renders markdown with a localized title.</summary>
    private void RenderMarkdown(string markdown)
    {
        if (_webView?.CoreWebView2 == null) return;

        var title = $"# {L["Nad_NewsTitle"]}";
        var lines = markdown.Split('\n');
        // The first non-blank line becomes the localized title if it is a level-one heading;
        // otherwise the title and a blank line go in front. For example, "# Changes\n- x" turns
        // into the title followed by "- x", while "## Fixes\n- x" or an empty string gets the
        // title prepended.
        var firstIdx = Array.FindIndex(lines, l => !string.IsNullOrWhiteSpace(l));
        if (firstIdx >= 0 && lines[firstIdx].TrimStart().StartsWith("# ") &&
            !lines[firstIdx].TrimStart().StartsWith("## "))
        {
            lines[firstIdx] = title;
        }
        else
        {
            lines = new[] { title, "" }.Concat(lines).ToArray();
        }

        var body = Markdig.Markdown.ToHtml(string.Join('\n', lines), Pipeline);
        // The rendered body is passed through MarkdownHtml.Build and the result is loaded as the
        // page.
        _webView.CoreWebView2.NavigateToString(MarkdownHtml.Build(body));
    }

    private void RenderLocalNotes()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "ReleaseNotes.md");
        // A missing file or browser leaves whatever the browser already shows.
        if (!File.Exists(path) || _webView?.CoreWebView2 == null) return;
        RenderMarkdown(PrepareLocalNotes(File.ReadAllText(path)));
    }

    /// <summary>
    /// ReleaseNotes.md holds one block per language, each opened by a line such as "&lt;!-- HR --&gt;";
    /// the text before the first block is common. Keeps the block of the current language (EN when
    /// it has none), or the whole file when it has no blocks.
    /// </summary>
    private static string PrepareLocalNotes(string markdown)
    {
        // Line endings become \n first so the multiline ^ and $ anchors match at each line.
        // Because the pattern captures the code, Split returns the common text, then code and
        // block in turn: "intro\n<!-- HR -->\nA\n<!-- EN -->\nB" gives ["intro\n", "HR", "\nA\n",
        // "EN", "\nB"].
        var parts = System.Text.RegularExpressions.Regex.Split(markdown.Replace("\r\n", "\n"),
            @"^<!--\s*([A-Z]{2})\s*-->\s*$", System.Text.RegularExpressions.RegexOptions.Multiline);
        var blocks = new System.Collections.Generic.Dictionary<string, string>();
        // Steps through code and block pairs; a repeated code keeps its last block, and a file
        // without markers leaves the map empty, so the unsplit text is returned.
        for (int i = 1; i + 1 < parts.Length; i += 2) blocks[parts[i]] = parts[i + 1];
        return blocks.TryGetValue(L.CurrentCode, out var text) || blocks.TryGetValue("EN", out text)
            ? parts[0] + text : markdown;
    }

    private async void Check_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled for the whole fetch, so clicking cannot start a second one.
        CheckBtn.IsEnabled = false;
        StatusText.Text = L["Nad_Checking"];
        var info = await UpdateCheckService.FetchAsync();
        CheckBtn.IsEnabled = true;

        if (info == null)
        {
            StatusText.Text = L["Nad_Failed"];
            return;
        }

        LatestText.Text = string.IsNullOrEmpty(info.Version) ? "—" : info.Version;
        // Both build numbers must parse as integers and the remote one must be greater: local
        // "120" and remote "121" mean a new build, while a non-numeric value on either side reads
        // as up to date.
        var hasNew = int.TryParse(BuildInfo.GetBuildNumber(), out var localBuild)
            && int.TryParse(info.Version, out var remoteBuild) && remoteBuild > localBuild;
        StatusText.Text = hasNew ? $"{L["Nad_NewPrefix"]} {info.Version}" : L["Nad_UpToDate"];

        // Without a URL the new build is reported, but no download is offered.
        if (hasNew && !string.IsNullOrEmpty(info.Url))
        {
            _downloadUrl = info.Url;
            _remoteVersion = info.Version;
            DownloadBtn.Visibility = Visibility.Visible;
        }

        // Remote notes replace the local ones only when the check returned some.
        if (!string.IsNullOrEmpty(info.NotesMarkdown))
            RenderMarkdown(info.NotesMarkdown);
    }

    private void ShowRestart()
    {
        DownloadBtn.Visibility = Visibility.Collapsed;
        RestartBtn.Visibility = Visibility.Visible;
    }

    private async void Download_Click(object sender, RoutedEventArgs e)
    {
        if (_downloadUrl == null || _remoteVersion == null) return;

        // A saved code that already fits this remote version skips the prompt; otherwise the
        // dialog checks each entry against the same version, and only an accepted code is saved.
        if (!Licenca.ValidateInstallCode(Licenca.LastUpdateCode(), _remoteVersion))
        {
            var dlg = new SifraWindow(L["Lic_UpdTitle"], L["Lic_UpdPrompt"],
                s => Licenca.ValidateInstallCode(s, _remoteVersion),
                initial: Licenca.LastUpdateCode())
            {
                Owner = Window.GetWindow(this)
            };
            if (dlg.ShowDialog() != true)
            {
                // Cancelling restores the new-build status and leaves the download button usable.
                StatusText.Text = $"{L["Nad_NewPrefix"]} {_remoteVersion}";
                return;
            }
            Licenca.SaveUpdateCode(dlg.Sifra);
        }

        DownloadBtn.IsEnabled = false;
        StatusText.Text = L["Nad_Downloading"];
        DownloadProgress.Value = 0;
        DownloadProgress.Visibility = Visibility.Visible;
        // Progress<long> reports on the UI thread that created it, so the bar can be set directly
        // from the callback.
        var ok = await UpdateCheckService.DownloadAsync(
            _downloadUrl,
            new Progress<long>(p => DownloadProgress.Value = p));
        DownloadProgress.Visibility = Visibility.Collapsed;

        if (!ok)
        {
            // A failed download re-enables the button for a retry; the stored URL and version are
            // kept.
            DownloadBtn.IsEnabled = true;
            StatusText.Text = L["Nad_DownloadFailed"];
            return;
        }

        StatusText.Text = L["Nad_Ready"];
        ShowRestart();
    }

    private void Restart_Click(object sender, RoutedEventArgs e)
    {
        UpdateCheckService.RunPendingUpdate();
        Application.Current.Shutdown();
    }
}
