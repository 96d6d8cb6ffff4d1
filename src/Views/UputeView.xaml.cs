/*
 * Shows help documents and a recovery-readiness panel, switching between them by the item selected
 * in TopicsList. For a document topic, a Markdown file is read from the Upute folder next to the
 * executable and converted to HTML with Markdig. The result is shown in an embedded WebView2,
 * which can also save the page as a PDF. The readiness topic runs RecoveryReadinessService on a
 * background thread and binds its checks to a list. The browser is created lazily by
 * EnsureViewerAsync and must exist before RenderDocumentAsync renders anything, while language and
 * theme handlers refresh whichever mode is active.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Markdig;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using BackupPanel.Models;
using BackupPanel.Services;

namespace BackupPanel.Views;

public partial class UputeView : UserControl
{
    /// <summary>
    /// Tag of the TopicsList item that selects the readiness panel instead of a document;
    /// PreparednessSelected compares against it.
    /// </summary>
    private const string PreparednessTag = "PreparednessPanel";

    private WebView2? _webView;
    /// <summary>
    /// Latest readiness report; CopyDocs_Click reuses its Settings instead of loading the settings
    /// again.
    /// </summary>
    private RecoveryReadinessReport? _report;
    /// <summary>
    /// Path last resolved by RenderDocumentAsync, which may point to a file that does not exist;
    /// OpenMarkdown_Click checks it again before opening it.
    /// </summary>
    private string _documentPath = "";
    /// <summary>
    /// Only InitializeAsync reads and sets this flag, so a Refresh click while Loaded's
    /// initialization is still awaiting returns at once; topic selection changes are not blocked by
    /// it.
    /// </summary>
    private bool _busy;

    public UputeView()
    {
        InitializeComponent();
        // Detaches from the shared singletons so they do not keep this view alive, and removes and
        // disposes the browser; Loaded attaches again and EnsureViewerAsync creates a new browser
        // if the view is shown again.
        Unloaded += (_, _) =>
        {
            Localization.Instance.PropertyChanged -= Localization_Changed;
            ThemeManager.Instance.ThemeChanged -= Theme_Changed;
            if (_webView != null) BrowserHost.Children.Remove(_webView);
            _webView?.Dispose();
            _webView = null;
        };
        Loaded += async (_, _) =>
        {
            Localization.Instance.PropertyChanged += Localization_Changed;
            ThemeManager.Instance.ThemeChanged += Theme_Changed;
            await InitializeAsync();
        };
    }

    private static Localization L => Localization.Instance;

    private static string DocumentsDir => Path.Combine(AppContext.BaseDirectory, "Upute");

    private async void Localization_Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A notification named CurrentCode is ignored; any other property change reloads the
        // checks or re-renders the document, the latter only once the browser is ready.
        if (e.PropertyName == nameof(Localization.CurrentCode))
            return;
        if (PreparednessSelected)
            await LoadChecksAsync();
        else if (_webView?.CoreWebView2 != null)
            await RenderDocumentAsync();
    }

    private async void Theme_Changed(object? sender, EventArgs e)
    {
        // Only document mode re-renders on a theme change; the readiness panel is left as it is.
        if (!PreparednessSelected && _webView?.CoreWebView2 != null)
            await RenderDocumentAsync();
    }

    private bool PreparednessSelected =>
        (TopicsList.SelectedItem as ListBoxItem)?.Tag as string == PreparednessTag;

    private async Task InitializeAsync()
    {
        if (_busy)
            return;
        _busy = true;
        try
        {
            StatusText.Text = "";
            // A null version means no WebView2 runtime is installed; the warning banner is shown
            // in both modes, but only document mode is blocked by it.
            var runtime = WebView2RuntimeService.GetInstalledVersion();
            RuntimeWarning.Visibility = runtime == null ? Visibility.Visible : Visibility.Collapsed;

            // The readiness panel needs no browser, so it is handled before the runtime check.
            if (PreparednessSelected)
            {
                ShowPreparedness();
                await LoadChecksAsync();
                return;
            }

            if (runtime == null)
            {
                ShowDocumentMode();
                DocumentMessage.Text = L["Upt_WebViewMissing"];
                DocumentMessage.Visibility = Visibility.Visible;
                BtnOpenMarkdown.IsEnabled = false;
                BtnPdf.IsEnabled = false;
                return;
            }

            DocumentMessage.Visibility = Visibility.Collapsed;
            await EnsureViewerAsync();
            await RenderDocumentAsync();
        }
        catch (Exception ex)
        {
            // Errors from creating the browser or reading the file are logged and shown in
            // DocumentMessage instead of escaping the async void Loaded or click handler.
            AppLogger.Log("Upute", "Init: " + ex.Message);
            DocumentMessage.Text = ex.Message;
            DocumentMessage.Visibility = Visibility.Visible;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Creates the browser once and keeps it for the life of the view; one that fails to start is
    /// dropped, so the next call tries again. The control is inserted at index 0 so later children
    /// of BrowserHost draw above it.
    /// </summary>
    private async Task EnsureViewerAsync()
    {
        if (_webView != null)
            return;

        // The field is set before any await, so a second call during creation returns at the null
        // check; the local keeps this instance for the comparisons after the awaits.
        var webView = _webView = new WebView2();
        BrowserHost.Children.Insert(0, webView);

        // A fixed user data folder under the user's local application data is created and handed
        // to the environment, so the browser profile is kept there.
        var userData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BackupPanel", "WebView2Data");
        try
        {
            Directory.CreateDirectory(userData);
            var env = await CoreWebView2Environment.CreateAsync(null, userData, null);
            await webView.EnsureCoreWebView2Async(env);
        }
        catch
        {
            BrowserHost.Children.Remove(webView);
            webView.Dispose();
            // The field is cleared only if it still holds this instance, so a newer browser
            // created after an Unload/Load cycle is not lost.
            if (_webView == webView) _webView = null;
            throw;
        }
        // Unloaded during the awaits has disposed this browser; the next Loaded builds a new one.
        if (_webView != webView)
            return;
        ApplyBrowserTheme();

        // Maps the host bp-upute.local to the Upute folder, so relative links and images in a
        // rendered document resolve through the base URL given to MarkdownHtml.Build.
        _webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
            "bp-upute.local", DocumentsDir, CoreWebView2HostResourceAccessKind.Allow);

        _webView.CoreWebView2.NavigationStarting += (_, ev) =>
        {
            var uri = ev.Uri;
            // Only pages on the virtual host, about: and data: URIs load inside the view; any
            // other navigation is cancelled and handed to the shell's default handler, and a
            // failure to start it is ignored.
            if (uri.StartsWith("https://bp-upute.local/", StringComparison.OrdinalIgnoreCase)
                || uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase)
                || uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                return;
            ev.Cancel = true;
            try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
            catch { }
        };

        _webView.CoreWebView2.NavigationCompleted += (_, _) =>
        {
            // Moves keyboard focus into the browser after each navigation so that keys go to the
            // page.
            _webView.Focus();
        };
    }

    private void ApplyBrowserTheme()
    {
        if (_webView?.CoreWebView2 == null)
            return;
        // The browser is kept white and light regardless of the app theme, matching forceLight in
        // RenderDocumentAsync; an exception from setting the color scheme is swallowed so theming
        // cannot stop the browser setup.
        _webView.DefaultBackgroundColor = System.Drawing.Color.White;
        try { _webView.CoreWebView2.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Light; }
        catch { }
    }

    private void ShowPreparedness()
    {
        PreparednessPanel.Visibility = Visibility.Visible;
        if (_webView != null)
            _webView.Visibility = Visibility.Collapsed;
        DocumentMessage.Visibility = Visibility.Collapsed;
        // Both document buttons act on _documentPath and the loaded page, so they are disabled
        // while the panel is shown.
        BtnOpenMarkdown.IsEnabled = false;
        BtnPdf.IsEnabled = false;
        StatusText.Text = L["Upt_TopicPanelPrep"];
    }

    private void ShowDocumentMode()
    {
        PreparednessPanel.Visibility = Visibility.Collapsed;
        if (_webView != null)
            _webView.Visibility = Visibility.Visible;
        // BtnPdf is not enabled here; RenderDocumentAsync enables it only after a page has been
        // loaded.
        BtnOpenMarkdown.IsEnabled = true;
    }

    private async Task LoadChecksAsync()
    {
        CheckStatus.Text = L["Upt_ChecksRunning"];
        // LoadReport runs on the thread pool; the await returns to the UI thread before the list
        // is bound.
        var report = await Task.Run(RecoveryReadinessService.LoadReport);
        _report = report;
        ChecksList.ItemsSource = report.Checks;
        CheckStatus.Text = L.GetFormat("Upt_ChecksDone", DateTime.Now.ToString("HH:mm:ss"));
    }

    private async Task RenderDocumentAsync()
    {
        if (_webView?.CoreWebView2 == null)
            return;

        ShowDocumentMode();
        // With no selected item, the "Restore-Windows" topic is used.
        var tag = (TopicsList.SelectedItem as ListBoxItem)?.Tag as string ?? "Restore-Windows";
        var lang = Localization.Instance.CurrentCode.ToLowerInvariant();
        // Example: tag "Restore-Windows" with language "HR" gives Upute\Restore-Windows.hr.md; if
        // that is absent, Restore-Windows.en.md is tried, and if that is missing too, the message
        // names the English path.
        var path = Path.Combine(DocumentsDir, $"{tag}.{lang}.md");
        if (!File.Exists(path))
            path = Path.Combine(DocumentsDir, $"{tag}.en.md");
        _documentPath = path;

        if (!File.Exists(path))
        {
            DocumentMessage.Text = L.GetFormat("Upt_DocMissing", path);
            DocumentMessage.Visibility = Visibility.Visible;
            BtnPdf.IsEnabled = false;
            return;
        }

        var markdown = await File.ReadAllTextAsync(path);
        // Markdig's advanced extensions are enabled; the pipeline is built anew on each render.
        var pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();
        string html = Markdown.ToHtml(markdown, pipeline);
        _webView.CoreWebView2.NavigateToString(MarkdownHtml.Build(html, "https://bp-upute.local/", forceLight: true));
        DocumentMessage.Visibility = Visibility.Collapsed;
        BtnPdf.IsEnabled = true;
        StatusText.Text = Path.GetFileName(path);
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await InitializeAsync();

    /// <summary>
    /// This handler does not go through InitializeAsync and its guard; it repeats the same mode
    /// choice, logging errors and showing them in DocumentMessage.
    /// </summary>
    private async void TopicsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PreparednessSelected)
        {
            ShowPreparedness();
            await LoadChecksAsync();
            return;
        }

        ShowDocumentMode();
        if (WebView2RuntimeService.GetInstalledVersion() == null)
        {
            DocumentMessage.Text = L["Upt_WebViewMissing"];
            DocumentMessage.Visibility = Visibility.Visible;
            BtnOpenMarkdown.IsEnabled = false;
            BtnPdf.IsEnabled = false;
            return;
        }

        try
        {
            await EnsureViewerAsync();
            await RenderDocumentAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Log("Upute", "Topic: " + ex.Message);
            DocumentMessage.Text = ex.Message;
            DocumentMessage.Visibility = Visibility.Visible;
        }
    }

    private async void RunChecks_Click(object sender, RoutedEventArgs e) => await LoadChecksAsync();

    private void CreateRecovery_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Starts the Windows recovery drive tool through the shell; the status only reports
            // that the launch succeeded, not that a drive was made.
            Process.Start(new ProcessStartInfo("recoverydrive.exe") { UseShellExecute = true });
            CheckStatus.Text = L["Upt_RecoveryDriveStarted"];
        }
        catch (Exception ex)
        {
            AppLogger.Log("Upute", "RecoveryDrive: " + ex.Message);
            CheckStatus.Text = L["Upt_RecoveryDriveFailed"];
        }
    }

    private void CopyDocs_Click(object sender, RoutedEventArgs e)
    {
        // Falls back to loading the settings when no report has been loaded yet.
        var cfg = _report?.Settings ?? BackupSettingsService.Load();
        if (RecoveryReadinessService.CopyHelpFilesToArchive(cfg, out var copied, out var error))
            CheckStatus.Text = L.GetFormat("Upt_CopyDone", copied);
        else
            CheckStatus.Text = string.IsNullOrEmpty(error) ? L["Upt_CopyFailed"] : error;
        // Re-runs the checks without awaiting them, so the list reflects the copied files.
        _ = LoadChecksAsync();
    }

    private void OpenMarkdown_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_documentPath) || !File.Exists(_documentPath))
            return;
        // Opens the Markdown source with the application associated to the file type.
        Process.Start(new ProcessStartInfo(_documentPath) { UseShellExecute = true });
    }

    /// <summary>
    /// Example: a title of "Restore: Windows" has the invalid ':' replaced by a space, the split
    /// drops the empty entry, and the result is "BackupPanel-Restore-Windows.pdf"; the item's
    /// Content is used if it is a string, else its Tag, else "upute".
    /// </summary>
    private string GetSuggestedPdfFileName()
    {
        var item = TopicsList.SelectedItem as ListBoxItem;
        string title = (item?.Content as string) ?? (item?.Tag as string) ?? "upute";
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(title.Select(c => invalid.Contains(c) ? ' ' : c).ToArray());
        var slug = string.Join('-', safe.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        if (slug.Length == 0)
            slug = "upute";
        return "BackupPanel-" + slug + ".pdf";
    }

    private async void SavePdf_Click(object sender, RoutedEventArgs e)
    {
        if (_webView?.CoreWebView2 == null)
            return;
        var dlg = new SaveFileDialog
        {
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = GetSuggestedPdfFileName()
        };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true)
            return;

        try
        {
            // The button stays disabled while printing and is enabled again in finally, even after
            // an error.
            BtnPdf.IsEnabled = false;
            var settings = _webView.CoreWebView2.Environment.CreatePrintSettings();
            // Backgrounds are printed so that the page's styled backgrounds appear in the PDF.
            settings.ShouldPrintBackgrounds = true;
            var ok = await _webView.CoreWebView2.PrintToPdfAsync(dlg.FileName, settings);
            StatusText.Text = ok ? L["Upt_PdfSaved"] : L["Upt_PdfFailed"];
        }
        catch (Exception ex)
        {
            AppLogger.Log("Upute", "PDF: " + ex.Message);
            StatusText.Text = ex.Message;
        }
        finally
        {
            BtnPdf.IsEnabled = true;
        }
    }

    private async void InstallRuntime_Click(object sender, RoutedEventArgs e)
    {
        BtnInstallRuntime.IsEnabled = false;
        StatusText.Text = L["Upt_InstallingWebView"];
        try
        {
            if (await WebView2RuntimeService.InstallAsync())
            {
                RuntimeWarning.Visibility = Visibility.Collapsed;
                // After a successful install, InitializeAsync builds the browser and renders the
                // topic; it returns at once if an initialization is already running.
                await InitializeAsync();
            }
            else
                StatusText.Text = L["Upt_WebViewInstallFailed"];
        }
        catch (Exception ex)
        {
            AppLogger.Log("Upute", "WebView2 install: " + ex.Message);
            StatusText.Text = ex.Message;
        }
        finally
        {
            BtnInstallRuntime.IsEnabled = true;
        }
    }

    private void WebViewPage_Click(object sender, RoutedEventArgs e) =>
        WebView2RuntimeService.OpenDownloadPage();
}
