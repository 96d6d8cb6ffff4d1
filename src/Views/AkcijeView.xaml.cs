using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BackupPanel.Models;
using BackupPanel.Services;

namespace BackupPanel.Views;

// Kontrolni centar: pokretanje i zaustavljanje posla i živ prikaz napretka.
// Osvežava se samo dok je prikaz učitan (tajmer staje na Unloaded).
public partial class AkcijeView : UserControl
{
    /// <summary>
    /// Runs on the UI thread, so Tick handlers and button handlers never overlap mid-statement;
    /// they only interleave at awaits.
    /// </summary>
    private readonly DispatcherTimer _timer;
    private Process? _stream;
    private DateTime? _streamedForJob;   // za koji posao je stream otvoren
    private DateTime? _jobStarted;       // početak posla koji se trenutno prati
    private DateTime _startingUntil = DateTime.MinValue; // posle klika "Pokreni": prelazno stanje
    private long _prevWrite;             // bajtovi sa prethodnog osvežavanja (računica brzine)
    private int _prevEnginePid;
    private DateTime _prevIoTime;
    /// <summary>
    /// Ticks every 3 s can land while a refresh is still loading; without this flag, two refreshes
    /// would race over the shared fields.
    /// </summary>
    private bool _busy;                  // učitavanje stanja traje: novo osvežavanje ne kreće
                                         // dok se prethodno ne završi
    private bool _streamConfirmed;       // stream je procentom potvrdio da engine radi

    // linija napretka oblika "(45%)"
    private static readonly Regex PercentLine = new(@"\((\d+)\s*%\)", RegexOptions.Compiled);
    private string _lastMilestone = "";
    /// <summary>
    /// The stream callbacks are posted to the dispatcher, so lines from a stream that was stopped
    /// can still arrive; each callback checks its captured generation against this.
    /// </summary>
    private int _streamGeneration; // generacija aktivnog streama: pozivi starijih se ignorišu

    public AkcijeView()
    {
        InitializeComponent();

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _timer.Tick += async (_, _) => await RefreshAsync();
        Loaded += async (_, _) => { _timer.Start(); await RefreshAsync(); };
        // The stream closed here is opened again for the same job on the next Loaded.
        Unloaded += (_, _) => { _timer.Stop(); StopStream(); _streamedForJob = null; };
    }

    private static Localization L => Localization.Instance;

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    private async Task RefreshAsync()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            // Both loads run off the UI thread; everything after the await touches controls and
            // runs back on the dispatcher.
            var (snap, eng) = await Task.Run(() => (OverviewService.Load(), JobStatusService.GetEngineInfo()));

            // Posao radi: po zadatku ILI engine živ uz potvrđen stream.
            bool active = snap.JobRunning || (_streamConfirmed && eng.EngineAlive);
            var now = DateTime.Now;
            // Klijent pokrenut posle poslednjeg posla iz zadatka: posao je pokrenut,
            // a stanje za njega još ne zna.
            bool launched = !active && eng.ClientAlive
                && (snap.LastJobStart == null || eng.ClientStart > snap.LastJobStart);
            bool graceActive = now < _startingUntil;
            // Prelazno stanje: upravo pokrenuto (klik, ili klijent/engine mlađi od 90 s).
            bool starting = !active && (launched || graceActive
                || (eng.ClientAlive && eng.ClientStart > now.AddSeconds(-90))
                || (eng.EngineAlive && eng.EngineStart > now.AddSeconds(-90)));
            // Checked with starting: while the job is starting, the restart warning stays hidden
            // even if recovery is possible.
            bool canRecover = JobStatusService.CanRecover(snap, eng);
            // Engine stariji od klijenta: klijent čeka engine koji ne odgovara.
            bool external = canRecover && eng.ClientAlive && eng.EngineStart != null
                && eng.ClientStart != null && eng.EngineStart < eng.ClientStart;

            DateTime? started = eng.ClientStart ?? _jobStarted;
            // Početak koji već ima ishod, ili klijent noviji od posla u toku, ne pripada ovom poslu.
            if (started <= snap.OutcomeTime || (snap.JobRunning && started > snap.LastJobStart))
                started = null;
            // Kept only while some running or starting state holds; once idle, the next job gives
            // a new value, which lets the stream reopen.
            _jobStarted = (active || launched || starting)
                ? started ?? (snap.JobRunning ? snap.LastJobStart : null)
                : null;
            StatusText.Text = active ? L["Akc_Running"]
                            : launched && eng.ClientStart < now.AddSeconds(-90) ? L["Akc_StartUnconfirmed"]
                            : starting ? L["Akc_Starting"]
                            : snap.JobInterrupted ? L["Akc_Interrupted"]
                            : external ? L["Akc_WaitingEngine"]
                            : L["Akc_Idle"];
            StatusText.Foreground = (Brush)TryFindResource(active || starting ? "AccentBrush"
                : external ? "WarningBrush" : "DimmedForegroundBrush");
            EngineWarn.Visibility = canRecover && !starting ? Visibility.Visible : Visibility.Collapsed;
            EngineWarnText.Text = snap.JobInterrupted ? L["Akc_InterruptedHint"]
                : external ? L["Akc_EngineNoResp"]
                : L["Akc_EngineStuck"];
            StartedText.Text = _jobStarted.HasValue ? _jobStarted.Value.ToString("dd.MM.yyyy. HH:mm:ss") : "—";
            ElapsedText.Text = _jobStarted.HasValue
                ? (DateTime.Now - _jobStarted.Value).ToString(@"hh\:mm\:ss")
                : "—";
            var last = snap.OutcomeTime ?? snap.LastRunTime;
            LastResultText.Text = last.HasValue
                ? $"{last.Value:dd.MM.yyyy. HH:mm} — {OutcomeLabel(snap.Outcome)}"
                : "—";

            BtnStart.IsEnabled = !active && !starting && !canRecover;
            BtnStop.Visibility = active || launched ? Visibility.Visible : Visibility.Collapsed;

            ProgressArea.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            CurrentOpText.Visibility = active ? Visibility.Visible : Visibility.Collapsed;

            // Brzina pisanja engine procesa između dva osvežavanja (isti PID, brojač ne opada).
            if (active && eng.EngineAlive)
            {
                IoText.Visibility = Visibility.Visible;
                // The rate is computed only on the second sample of the same engine PID; a new PID
                // or a falling counter skips one tick to reseed. Example: 300 MiB written over 3 s
                // gives "100".
                if (_prevIoTime != default && _prevEnginePid == eng.EnginePid && eng.EngineWriteBytes >= _prevWrite)
                {
                    double sec = (now - _prevIoTime).TotalSeconds;
                    if (sec > 0)
                    {
                        double mbps = (eng.EngineWriteBytes - _prevWrite) / sec / (1024.0 * 1024.0);
                        IoText.Text = L.GetFormat("Akc_IoRate", mbps.ToString("0.#"),
                            (eng.EngineWriteBytes / (1024.0 * 1024.0 * 1024.0)).ToString("0.##"));
                    }
                }
                _prevWrite = eng.EngineWriteBytes; _prevEnginePid = eng.EnginePid; _prevIoTime = now;
            }
            else
            {
                IoText.Visibility = Visibility.Collapsed;
                // Reset so the rate after a pause is never measured over the idle gap.
                _prevIoTime = default;
            }

            // Stream se otvara jednom po poslu dok posao radi ili je pokrenut; zatvara se kad stane.
            if ((active || launched) && _stream == null && _streamedForJob != _jobStarted)
                StartStream();
            if (!active && !launched && _stream != null) StopStream();

            if (!active && string.IsNullOrEmpty(StatusOutput.Text))
                StatusOutput.Text = L["Akc_NoStatus"];

        }
        catch (Exception ex)
        {
            AppLogger.Log("Akcije", "Refresh: " + ex.Message);
        }
        finally
        {
            _busy = false;
        }
    }

    // ---- stream u pozadini ----

    private void StartStream()
    {
        // Only the placeholder is cleared; real output from earlier lines stays.
        if (StatusOutput.Text == L["Akc_NoStatus"]) StatusOutput.Clear();
        _streamedForJob = _jobStarted;
        // Incremented before starting, so callbacks from every earlier stream are already stale.
        int generation = ++_streamGeneration;
        _stream = JobStatusService.StartStatusStream(line =>
            Dispatcher.BeginInvoke(() => { if (generation == _streamGeneration) OnStatusLine(line); }),
            () => Dispatcher.BeginInvoke(() =>
            {
                if (generation != _streamGeneration) return; // kraj nekog starijeg streama
                // Runs only for the current generation, so an old stream's end can never close a
                // newer _stream.
                JobStatusService.StopStream(_stream);
                _stream = null;
                _streamConfirmed = false; // kraj streama: engine više nije potvrđen
            }));
        // A failed start leaves _stream null; _streamedForJob is already set, so it is not retried
        // for this job while the view stays loaded.
        if (_stream == null) StatusOutput.Text = L["Akc_StreamFail"];
    }

    private void StopStream()
    {
        // Called on Unloaded as well, so stream lines posted after the view leaves are dropped.
        _streamGeneration++; // pozivi zatvorenog streama se odsad ignorišu
        _streamConfirmed = false;
        JobStatusService.StopStream(_stream);
        _stream = null;
    }

    /// <summary>
    /// Obrađuje jednu liniju izlaza statusa: linija sa procentom pomera traku napretka,
    /// ostale (bez ponavljanja) idu u prikaz izlaza, ograničen na poslednjih 100 linija.
    /// </summary>
    private void OnStatusLine(string line)
    {
        string clean = line.TrimEnd();
        if (clean.Length == 0 || clean.StartsWith("wbadmin") || clean.StartsWith("(C)")) return;

        // poruka o drugoj operaciji koja je u toku nije deo napretka ovog posla
        if (clean.Contains("currently running", StringComparison.OrdinalIgnoreCase)) return;

        var m = PercentLine.Match(clean);
        if (m.Success)
        {
            _streamConfirmed = true; // procenat = engine dokazano radi
            // The regex allows only digits; a very long run would overflow int.Parse. Values over
            // 100 are clamped by the bar's Maximum.
            JobProgressBar.Value = int.Parse(m.Groups[1].Value);
            PercentText.Text = m.Groups[1].Value + "%";
            CurrentOpText.Text = clean;
            return;
        }
        // Only consecutive repeats are dropped; a line that comes back later is printed again.
        if (clean == _lastMilestone) return; // ista linija zaredom se ne ponavlja
        _lastMilestone = clean;

        if (StatusOutput.Text.Length > 0 && !StatusOutput.Text.EndsWith('\n'))
            StatusOutput.AppendText("\n");
        var lines = StatusOutput.Text.Split('\n');
        // Trimmed before the append, so up to 101 lines can be shown right after.
        if (lines.Length > 100)
            StatusOutput.Text = string.Join('\n', lines[^100..]);
        StatusOutput.AppendText(clean + "\n");
        StatusOutput.ScrollToEnd();
    }

    private static string OutcomeLabel(BackupOutcomeKind k) => k switch
    {
        BackupOutcomeKind.Success  => Localization.Instance["Prg_OutcomeSuccess"],
        BackupOutcomeKind.Canceled => Localization.Instance["Prg_OutcomeCanceled"],
        BackupOutcomeKind.Failed   => Localization.Instance["Prg_OutcomeFailed"],
        _                          => "—"
    };

    // ---- dugmad ----

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        if (!BackupJobService.StartBackupNow(out var err))
        {
            ThemedMessageBox.Show(Window.GetWindow(this), err,
                L["Prg_StartError"], MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        StatusOutput.Text = ""; // izlaz prethodnog posla se briše
        // Keeps the state at "starting" for 90 s even if neither client nor task shows the
        // job yet.
        _startingUntil = DateTime.Now.AddSeconds(90);
        // The pause gives the launched process time to appear before the status is read.
        await Task.Delay(1500);
        await RefreshAsync();
    }

    private async void RestartEngine_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        if (ThemedMessageBox.Show(owner, L["Akc_ConfirmRestart"], L["Akc_RestartEngine"],
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        var (ok, err) = await Task.Run(() => (JobStatusService.RestartEngine(out var error), error));
        if (!ok) ThemedMessageBox.Show(owner, err, L["Msg_Error"], MessageBoxButton.OK, MessageBoxImage.Error);
        // Refreshes after a failed restart too, so the warning shows the current state.
        await Task.Delay(1500);
        await RefreshAsync();
    }

    private async void Stop_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        if (ThemedMessageBox.Show(owner, L["Prg_ConfirmStop"], L["Prg_StopJob"],
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        if (!BackupJobService.StopJob(out var err))
            ThemedMessageBox.Show(owner, err, L["Prg_StopError"], MessageBoxButton.OK, MessageBoxImage.Error);
        await Task.Delay(1500);
        await RefreshAsync();
    }
}
