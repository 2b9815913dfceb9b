/*
 * Builds the app's object graph in the constructor and then handles the events that reach it from
 * outside. The constructor creates the secret store, licence, subscription gate, cloud session and
 * account, and telemetry with its pricing events. It then builds a chain of speech engines: a
 * system voice, a free voice that runs on the device or online, and two paid proxy tiers. A
 * routing engine picks among them and serves as the single _engine. Account and entitlement
 * changes, balance figures from the paid engines, sign-in callbacks, expired sessions and waking
 * from sleep all end up in a few methods here. Each of these methods re-applies gating, shows
 * credit warnings or updates windows, and moves work onto the UI dispatcher before touching any
 * window.
 */
namespace LorvoLix.App;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using LorvoLix.App.Platform;
using LorvoLix.App.UI;
using LorvoLix.App.UI.DocumentViewer;
using LorvoLix.App.UI.ShortcutsReminder;
using LorvoLix.App.UI.Proofread;
using LorvoLix.App.UI.Setup;
using LorvoLix.App.UI.Tour;
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.DocumentViewer;
using LorvoLix.Core.History;
using LorvoLix.Core.Library;
using LorvoLix.Core.Licensing;
using LorvoLix.Core.Models;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Support;
using LorvoLix.Core.Telemetry;
using LorvoLix.Core.Tts.Cloud;
using LorvoLix.Core.Tts;
using LorvoLix.Core.Tts.Edge;
using LorvoLix.Core.Tts.Local;
using LorvoLix.Core.Tts.Local.Synthesis;
using LorvoLix.Core.Tour;
using LorvoLix.Core.Dictation;
using LorvoLix.App.Dictation;
using LorvoLix.Core.Reader;
using LorvoLix.Core.Summary;
using LorvoLix.Core.Setup;
using LorvoLix.Core.Ocr;
using LorvoLix.App.Updates;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Updates;

// The wiring: owns the tray, the hotkeys, the HUD windows and ties them to the
// engines. UI code lives here because this is the only place allowed to know
// about both the engines and the windows.
public sealed partial class AppCoordinator
{
    private readonly SettingsStore _settingsStore;
    /// <summary>
    /// One protected secret store shared by the licence service, cloud session, telemetry, cloud
    /// account and router. It is set by a field initializer, so it already exists when the
    /// constructor passes it on.
    /// </summary>
    private readonly ProtectedFileSecretStore _secrets = new();
    private readonly LicenseService _licenseService;
    /// <summary>
    /// The same object as _licenseService, held through its interface for the code that only needs
    /// to query the licence.
    /// </summary>
    private readonly ILicense _license;
    private readonly IVoiceCatalog _voiceCatalog = new WindowsVoiceCatalog();
    private readonly IScreenCapturer _capturer = new GdiScreenCapturer();
    private readonly ITextTranslator _translator = new GoogleTranslateClient();
    private readonly CloudSessionService _cloudSession;
    private readonly CloudAccount _cloudAccount;
    private readonly IHighlightOverlay _overlay = new HighlightOverlayWindow();
    private readonly IAudioWarmup _audioWarmup = new NAudioWarmup();
    private readonly IConnectivity _connectivity = new NetworkConnectivity();
    private readonly TelemetryService _telemetry;
    private readonly PricingTelemetry _pricing;
    private readonly SubscriptionGate _gate;
    private SubscriptionWallWindow? _wall;
    private readonly CreditWarningPolicy _creditWarnings = new();
    private readonly LibraryStore _library = new();
    private Guid? _currentLibraryEntryId;
    // Bumps on every new read, so a still-streaming earlier read can never
    // clear the playback bar the new one is showing.
    private int _readGeneration;
    // Remembers the text the OCR pane is currently showing, so right-to-left
    // scripts get a right-aligned pane.
    private string _lastReadingText;
    // What the finished read was called, for the history entry's title. Reset
    // with every read, including a failed one, so a title never outlives the
    // text it described.
    private string _lastReadingName = "";
    private string? _openDocumentTitle; // set by a document viewer read, read by WireHistory when that read begins
    // Transient note about the last-played entry, set on a Ready card
    // tap ("Continues at 16:20" / "Plays from the start" / "File not
    // found — showing Library") and cleared once it renders.
    private string? _pendingResumeNotice;
    private bool _playbackDismissed = true;
    private bool _wasReading;
    private DispatcherTimer? _playbackAutoHide;
    // The app-wide "don't show me again" for the floating reading window.
    private readonly ReadingPaneDismissal _readingPaneDismissal;
    private bool _paneForcedForThisRead;
    private bool _pendingPaneForce;
    /// <summary>
    /// Not readonly but set once in the constructor. This is the one proxy client that the Edge
    /// fallback, the local free voice and both paid tiers share.
    /// </summary>
    private ProxyTtsClient _proxyClient;
    private EdgeCloudFallback _edgeFallback;
    /// <summary>
    /// Null when CreateIfEnabled returns no voice. The constructor then uses the Edge engine as the
    /// free voice and passes no offline check.
    /// </summary>
    private readonly LocalFreeVoice _localVoice;
    private DateTimeOffset? _lastEntitlementRefresh;
    private bool _isRefreshingEntitlement;
    private readonly RegionSelector _regionSelector = new();
    private readonly WindowsHotkeyManager _hotkeys = new();
    private readonly AppTrayIcon _tray = new();
    private readonly ReadyCard _readyHud = new();
    private readonly PlaybackControllerWindow _playback = new();
    private readonly StatusToast _statusHud = new();
    private readonly ReadingPaneWindow _readingPane = new();
    /// <summary>
    /// The same RoutingTtsEngine as _router; _engine is the view of it as a plain ITtsEngine.
    /// </summary>
    private readonly ITtsEngine _engine;
    private readonly RoutingTtsEngine _router;
    private ReadingSession _readingSession;
    /// <summary>
    /// Starts as a recognizer that cannot read, until a working one is put in its place.
    /// </summary>
    private ITextRecognizer _recognizer = new UnavailableTextRecognizer();
    private SettingsWindow? _settingsWindow;
    private IDisposable? _settingsObservation;
    private ITtsEngine? _previewEngine;
    private readonly VoiceSamplePlayer _samplePlayer = new();
    private readonly SetupStateStore _setupState;
    private readonly bool _setupRequested;
    private readonly UpdateService _updates = new();
    private SetupWindow? _setupWindow;
    private string? _documentAwaitingSetup;
    private Window? _signedOutNotice;
    private bool _cloudStandInNoticeShown;
    private int _recentRefreshRunning;
    private readonly RefusedHotkeyNotice _refusedHotkeyNotice = new();
    private readonly ErrorNoticeGate _errorNotice = new();
    private DiagnosticsTelemetryRecorder? _faultDiagnostics;
    private string? _pendingFrontApp;
    private DictationController? _dictation;
    /// <summary>
    /// Dictation models are looked up under the app's base directory.
    /// </summary>
    private readonly DictationModelStore _dictationModels =
        new(AppContext.BaseDirectory, null, null, Diagnostics.Log);
    private DictationPrefetcher _dictationPrefetcher;
    private DocumentViewerWindow? _documentViewer;
    private Guid? _viewerEntryId;
    // The continuous-scroll preference the next document read will honor
    // (the viewer's per-document toggle; the viewer's own copy wins for an
    // open viewer). Mid-read toggles flip the playing read's own setting.
    private bool _viewerContinuous = true;
    private IDisposable? _documentViewerSettings;
    private DocumentPageRecognizer? _pageRecognizer;
    private PdfPageRenderer? _documentRenderer;
    private CancellationTokenSource? _documentLoad;
    private readonly DocumentOpenGuard _documentOpens = new();
    private ReadingHistoryTracker? _historyTracker;
    private string? _pendingHistoryKind;
    // A re-read keeps the first source: only the first nudge may fire.
    private HistorySource _historyRereadSource;

    private ReadingHistoryStore _historyStore;
    private HomePage? _homePage;
    private ShortcutsReminderController? _keyHelper;
    private bool? _keyHelperWasOn;
    private IDisposable? _keyHelperObservation;
    private LibraryPage? _libraryPage;
    private readonly List<AudiobookPlayerWindow> _audiobookPlayers = new();
    // Set while an audiobook conversion runs, so a second Convert cannot
    // reserve the quota twice.
    private bool _isConvertingAudiobook;
    // App-wide latch for saving audio, held from preparation to the work's
    // end, across both windows.
    private bool _isSavingAudio;
    private MainWindow? _mainWindow;
    private MainSettingsPages? _mainSettings;
    private IDisposable? _mainWindowSettingsObservation;
    // Per-feature trial counts, persisted with the settings.
    private readonly FeatureTrialCounts _trialCounts = new();
    private FeatureGatekeeper? _featureGates;
    private long? _planCheckNotice;
    // The refresh already going, if any: the second caller awaits what the
    // server is already answering rather than starting a second round of checks.
    private Task? _entitlementRefreshTask;
    private ProofreadController? _proofreadController;
    // Fetched once and kept, so every fix shares one snapshot.
    private ProofreadDictionary _proofreadDictionary;
    // Whether the fetch has run, so an empty result is not taken for
    // "not fetched yet".
    private bool _proofreadDictionaryTried;
    private IDisposable _proofreadSettingsObservation;
    private SelectionRun _selectionRun;
    private SummaryController _summarizer;
    private SummaryCardWindow? _summaryCard;
    private IDisposable? _summarySettingsObservation;

    private int _readsStarted;
    private string? _readingTextNow;
    // Carried across closing events: the pane a user reopens is where they left it.
    private Point? _summaryCardPlace;
    private readonly TourStateStore _tourState = new();
    private TourWindow? _tourWindow;
    private bool _tourSawPaused;
    private int _tourPausedRead;
    private AppSettings? _tourSettingsBaseline;
    private string? _tourReadKind;
    private bool _tourOwnRead;
    private IDisposable? _tourSettingsObservation;
    private TranslationCardController? _translationCard;
    private SummaryCardWindow? _translationCardWindow;
    private IDisposable? _translationSettingsObservation;
    private DispatcherTimer? _lapseTimer;
    private DateTimeOffset? _lastTrialOfferCheck;
    private bool _updateCheckInFlight;
    private UpdateScheduler? _updateScheduler;
    private DispatcherTimer? _updateTimer;
    private CancellationTokenSource? _downloadCancellation;
    private UpdateDownloadWindow? _downloadWindow;

    /// Whether the floating reading window should be on screen right now —
    /// the user's setting, or a one-time force for this read — never over a
    /// document read (the document viewer *is* the highlight surface then).
    private bool ReadingPaneVisible
        => (_settingsStore.Settings.ReadingPaneEnabled || _paneForcedForThisRead)
        && !_readingSession.IsDocumentRead; // a document read uses the viewer's own pane, not the floating ReadingPaneWindow.

    // The edge that shows an OCR read as it begins. Internal for the harness.
    internal StatusToast StatusHud => _statusHud;

    public AppCoordinator(SettingsStore settingsStore, bool looksConfigured = false, bool setupRequested = false)
    {
        _settingsStore = settingsStore;
        _setupRequested = setupRequested;
        // The "don't show again" state is seeded from the reading-pane setting as it stands at
        // startup.
        _readingPaneDismissal = new ReadingPaneDismissal(settingsStore.Settings.ReadingPaneEnabled);
        // The lambda captures the constructor argument, so the setup store always sees the value
        // given at startup.
        _setupState = new SetupStateStore(null, () => looksConfigured);

        // Licences are checked with the default Ed25519 verifier against the system clock.
        _licenseService = new LicenseService(
            _secrets, Ed25519LicenseVerifier.Default, new SystemClock(), Diagnostics.Log);
        _license = _licenseService;
        _gate = new SubscriptionGate(_license);
        _cloudSession = new CloudSessionService(null, _secrets);

        // Consent is read through a lambda on every use, so turning telemetry on or off in
        // settings applies without rebuilding the service. Uploads fetch a fresh access token from
        // the cloud session each time.
        _telemetry = new TelemetryService(
            () => TelemetryConsentState.From(
                _settingsStore.Settings.TelemetryDisclosureShown,
                _settingsStore.Settings.TelemetryEnabled),
            _secrets,
            null,
            new TelemetryUploader(ct => _cloudSession.ValidAccessTokenAsync(ct)),
            () => _cloudSession.IsSignedIn,
            _connectivity,
            null,
            null,
            null,
            null,
            Diagnostics.Log,
            () => _cloudSession.CurrentUserId);
        _pricing = new PricingTelemetry(_telemetry, Diagnostics.Log);
        // Secret-store problems are wrapped in SecretStoreFaultException and captured as handled
        // crashes instead of being thrown.
        _secrets.AttachReporter(problem =>
            _telemetry.CaptureCrash(SecretStoreFaultException.For(problem), TelemetryCrashKind.Handled));

        // The account starts from CloudAccountState(false, null). The entitlement callback below
        // decides which thread ReloadEntitlement runs on.
        _cloudAccount = new CloudAccount(
            _cloudSession,
            _secrets,
            new CloudAccountState(false, null),
            null,
            null,
            null,
            () =>
            {
                // Entitlement changes may be reported from a worker thread.
                var dispatcher = Application.Current?.Dispatcher;
                // With no running Application there is no dispatcher, so the reload runs inline.
                // On the UI thread it also runs directly. Otherwise it is queued with BeginInvoke,
                // and the worker does not wait for it.
                if (dispatcher == null || dispatcher.CheckAccess())
                {
                    ReloadEntitlement();
                    return;
                }
                dispatcher.BeginInvoke(new Action(ReloadEntitlement));
            },
            Diagnostics.Log,
            _pricing,
            Ed25519LicenseVerifier.Default);
        // A static hook that works out trial status at the moment it is called, in UTC, from the
        // account's current state.
        CreditAdvice.TrialActive = () => _cloudAccount.State.Current.IsTrialActive(DateTimeOffset.UtcNow);
        _cloudAccount.State.Observe(_ => OnAccountStateChanged());
        InstallPlanSignals();

        var sapi = new SapiTtsEngine();
        EdgeAuth.InstalledEdgeVersionProvider = InstalledEdgeVersion.Detect;
        // The client asks the cloud session for a valid token per request and reports exhausted
        // credits to pricing telemetry.
        var proxyClient = new ProxyTtsClient(
            ct => _cloudSession.ValidAccessTokenAsync(ct), null, null, _pricing.TtsCreditsExhausted);
        // When the online voice fails, its read is sent through the proxy, and the reason is
        // logged to pricing under "edge".
        var edgeFallback = EdgeCloudFallback.ViaProxy(
            proxyClient,
            reason => _pricing.CloudFallback("edge", reason),
            Diagnostics.Log,
            null,
            "edge-tts");
        // Reads settings through a lambda, so voice changes apply to the next read without
        // rebuilding the engine.
        var edge = new EdgeTtsEngine(
            () => _settingsStore.Settings,
            NAudioSpeechOutput.Open,
            null,
            Diagnostics.Log,
            null,
            null,
            edgeFallback);
        _edgeFallback = edgeFallback;
        _proxyClient = proxyClient;

        // The local voice falls back through the same proxy client and reports its fallbacks to
        // pricing under "local".
        _localVoice = LocalFreeVoice.CreateIfEnabled(
            () => _settingsStore.Settings,
            NAudioSpeechOutput.Open,
            proxyClient,
            reason => _pricing.CloudFallback("local", reason),
            Diagnostics.Log,
            LocalVoiceLayout.CreateLoader(AppContext.BaseDirectory));
        // The free voice: the on-device one when it is enabled, else Edge's online one.
        ITtsEngine freeVoice = _localVoice == null ? edge : _localVoice.Engine;

        // The two paid engines differ only in their fixed tier. Both send balances to
        // OnBalanceChanged, ask WarnBeforeSpending before a read, and resolve the voice through
        // PremiumVoiceFor.
        var medium = new ProxyTtsEngine(
            proxyClient, () => ProxyTtsTier.CloudMedium, NAudioSpeechOutput.Open,
            OnBalanceChanged, WarnBeforeSpending, PremiumVoiceFor, Diagnostics.Log);
        var best = new ProxyTtsEngine(
            proxyClient, () => ProxyTtsTier.CloudBest, NAudioSpeechOutput.Open,
            OnBalanceChanged, WarnBeforeSpending, PremiumVoiceFor, Diagnostics.Log);

        // The on-device SAPI provider plus three others. The Edge slot carries whichever free
        // voice was chosen, with an offline check only when the local voice exists. Both cloud
        // tiers count as available only while signed in.
        var registry = new TtsEngineRegistry(
            TtsProviders.OnDevice(sapi),
            new[]
            {
                TtsProviders.Edge(freeVoice, _localVoice != null ? new Func<bool>(_localVoice.ReadsOffline) : null),
                TtsProviders.CloudMedium(medium, () => _cloudSession.IsSignedIn),
                TtsProviders.CloudBest(best, () => _cloudSession.IsSignedIn),
            });
        // The router picks a provider from the registry using the current settings, secrets,
        // licence and connectivity. Its callbacks below surface fallbacks to the user and to
        // pricing telemetry.
        var router = new RoutingTtsEngine(
            registry, () => _settingsStore.Settings, _secrets, _license, _connectivity, true);
        router.OnOfflineFallback = ShowOfflineFallbackIndicator;
        router.OnVoiceFallback = ShowVoiceFallbackNotice;
        router.OnFallback = _pricing.TtsFallback;
        router.Log = Diagnostics.Log;
        _engine = router;
        _router = router;

        // An expired session is reported through OnCloudSessionExpired, which moves its work onto
        // the dispatcher.
        _cloudAccount.SessionExpired += OnCloudSessionExpired;
    }

    private void OnPowerModeChanged(object? sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        // Only resuming from sleep matters here; suspend and other power events are ignored.
        if (e.Mode != Microsoft.Win32.PowerModes.Resume)
        {
            return;
        }

        // A wake may have skipped minutes or the whole day: re-check the
        // entitlement like any wake.
        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            RevalidateEntitlement(EntitlementRefreshPolicy.Reason.Wake);
        }));
        // Asleep through every interval boundary is not an immediate update:
        // the update clock re-arms on the same wake event.
        Application.Current?.Dispatcher.BeginInvoke(new Action(TickUpdates));
    }

    /// <summary>
    /// Builds pre-read advice from the character count, the tier and the current account state, and
    /// hands it to PresentCreditWarning.
    /// </summary>
    private void WarnBeforeSpending(int characters, ProxyTtsTier tier)
    {
        PresentCreditWarning(_creditWarnings.BeforeRead(
            characters, tier, _cloudAccount.State.Current));
    }

    private void WarnAfterCharge(ProxyTtsTier tier)
    {
        PresentCreditWarning(_creditWarnings.AfterCharge(tier, _cloudAccount.State.Current));
    }

    // Every balance figure the app gets — each reply, a refresh, a switch —
    // lands here, so the account page's number, the HUD and this check agree.
    private void OnBalanceChanged(decimal balance)
    {
        // The balance is recorded on the account before the warning is computed, and the warning
        // reads the account's current state.
        _cloudAccount.UpdateBalance(balance);
        // The tier follows the selected engine. CloudHebrewBest maps to CloudBest, and every other
        // engine, including non-cloud ones, maps to CloudMedium. For example, with the engine set
        // to CloudHebrewBest, a reply balance is checked against the best tier.
        WarnAfterCharge(_settingsStore.Settings.TtsEngine == TtsEngineKind.CloudHebrewBest
                                 ? ProxyTtsTier.CloudBest : ProxyTtsTier.CloudMedium);
    }

    /// <summary>
    /// Null when the account state holds no credit figure.
    /// </summary>
    public decimal? LatestBalance => _cloudAccount.State.Balance.Credits;

    // The chosen cloud voice for the tier, resolved for the read's own script.
    private string PremiumVoiceFor(ProxyTtsTier tier, TextScript script)
    {
        var settings = _settingsStore.Settings;
        // Only CloudBest reads the best-voice setting; any other tier uses the medium-voice
        // setting. The catalog then maps that choice to a voice ID that fits the tier and the
        // text's script.
        var chosen = tier == ProxyTtsTier.CloudBest
            ? settings.CloudBestVoiceId : settings.CloudMediumVoiceId;
        return PremiumVoiceCatalog.VoiceIdFor(chosen, tier, script);
    }

    /// <summary>The signed-in-account service.</summary>
    /// <seealso cref="CloudSessionService.ValidAccessTokenAsync"/>
    public CloudSessionService CloudSession => _cloudSession;

    /// <summary>The anonymous product-telemetry queue.</summary>
    public TelemetryService Telemetry => _telemetry;

    /// <summary>The signed-in account and its state.</summary>
    public CloudAccount CloudAccount => _cloudAccount;

    /// <summary>Completes a Google sign-in from its callback URL: closes the
    /// sign-in browser when the callback is ours, exchanges the code, reports
    /// the outcome and brings the issuing window forward. A callback that
    /// carries no code, names an already signed-in account, has a bad state
    /// or carries tokens is refused.</summary>
    public async void CompleteGoogleSignIn(string callbackUrl)
    {
        // Becomes true only when the code exchange finishes without throwing. Every refused or
        // failed path leaves it false.
        bool accountChanged = false;
        // Inspection receives the current sign-in status and the pending Google sign-in, so it can
        // reject a callback for an account that is already signed in or a callback with an
        // unmatched state.
        var callback = GoogleOAuthFlow.Inspect(
            callbackUrl, _cloudSession.IsSignedIn, _cloudAccount.GoogleSignIn);

        if (GoogleSignInReport.IsOurs(callback))
        {
            // Ours, matched or not: the report that follows says what happened.
            BringSignInWindowForward();
            SignInBrowserWindow.Close();
        }

        switch (callback.Kind)
        {
            case GoogleCallbackKind.AlreadySignedIn:
                Diagnostics.Log("[account] Google sign-in callback refused: an account is already signed in.");
                break;
            case GoogleCallbackKind.InvalidState:
                Diagnostics.Log("[account] Google sign-in callback refused: its state is missing, unknown, used or expired.");
                break;
            case GoogleCallbackKind.ImplicitTokens:
                Diagnostics.Log("[account] Google sign-in callback refused: it carried tokens (the implicit flow), which are never adopted.");
                break;
            case GoogleCallbackKind.Code:
                // A failed exchange is reported through the strip copy, not rethrown out.
                try
                {
                    // The code is exchanged together with the verifier returned by the inspection.
                    await _cloudAccount.CompleteGoogleSignInAsync(
                        callback.Code, callback.Verifier);
                    accountChanged = true;
                }
                catch (Exception ex)
                {
                    Diagnostics.Log("[account] Google sign-in failed: the code could not be exchanged "
                        + $"({ex.GetType().Name}: {ex.Message})");
                }
                break;
            default:
                // A sign-in cancelled at the provider, or one that returned
                // neither code nor tokens: nothing to exchange.
                Diagnostics.Log("[account] Google sign-in did not return a code"
                    + (callback.Error is null ? "." : ": " + callback.Error));
                break;
        }

        // The report is built from the callback's kind, the outcome and the account's email after
        // the exchange.
        var report = GoogleSignInReport.Message(
            callback, accountChanged, _cloudAccount.State.Current.Email);
        // When the broker does not take the report, it is shown as a four-second info toast
        // instead.
        if (!GoogleSignInBroker.Publish(
            accountChanged,
            report))
        {
            _statusHud.ShowTransient(report, TimeSpan.FromSeconds(4),
                LorvoLix.Core.Design.KrStatusKind.Info);
        }

        // The window was already brought forward before the awaited exchange, so a successful
        // sign-in raises it once more after the await.
        if (accountChanged)
        {
            BringSignInWindowForward();
        }
    }

    // Brings the window that issued the sign-in back in front of the browser:
    // the setup wizard when it is open, else a visible settings window, else a
    // visible main window.
    private void BringSignInWindowForward()
    {
        // The first surface that fits wins: the setup wizard when it is open, then a visible
        // settings window, then a visible main window. The null result and an unset window both
        // leave nothing to raise.
        var window = GoogleSignInReport.SurfaceToBringForward(
            issuerIsSetup: _setupWindow != null,
            settingsVisible: _settingsWindow is { IsVisible: true },
            mainVisible: _mainWindow is { IsVisible: true }) switch
        {
            GoogleSignInReport.Surface.Setup => (Window?)_setupWindow,
            GoogleSignInReport.Surface.Settings => _settingsWindow,
            GoogleSignInReport.Surface.Main => _mainWindow,
            _ => null,
        };
        if (window == null)
        {
            return;
        }
        // Bring a minimized window back before raising it; Activate() alone
        // leaves a minimized window minimized.
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }
        window.Activate();
    }

    // The server refused the saved sign-in: tell an open account surface, or
    // else show the signed-out notice.
    private void OnCloudSessionExpired()
    {
        // Queued onto the dispatcher so the notice and its windows are created on the UI thread.
        // Nothing runs when there is no Application.
        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            Diagnostics.Log("[account] the server refused the saved sign-in; signed out on this PC.");
            var message = Loc.L("Your LorvoLix sign-in has expired. Please sign in again in Settings ▸ Account.");
            // The expiry message goes to the broker first; the standalone notice appears only when
            // the broker declines it.
            if (!GoogleSignInBroker.Publish(false, message))
            {
                ShowSignedOutNotice();
            }
        }));
    }

    private void ShowSignedOutNotice()
    {
        // At most one notice is kept. A second expiry while one is showing brings that one forward
        // instead of stacking another.
        if (_signedOutNotice is { IsVisible: true } shown)
        {
            shown.Activate();
            return;
        }

        // The notice's action opens settings and then switches to the account pane;
        // ShowAccountPane is skipped if no settings window exists.
        var notice = SignedOutNotice.Build(() =>
        {
            OpenSettings();
            _settingsWindow?.ShowAccountPane();
        });
        notice.Topmost = true;
        // Activates once loaded, so the topmost notice takes focus rather than just appearing.
        notice.Loaded += (_, _) => notice.Activate();
        notice.Closed += (_, _) =>
        {
            // Clears the field only if it still points at this notice, so a stale notice closing
            // late cannot drop a newer one.
            if (_signedOutNotice == notice)
            {
                _signedOutNotice = null;
            }
        };
        _signedOutNotice = notice;
        notice.Show();
    }

    /// <summary>Re-reads the licence and re-applies everything gated on it:
    /// the hotkeys, the tray's read-selection item, the shortcuts helper, the
    /// menu and the subscription wall.</summary>
    public void ReloadEntitlement()
    {
        // The licence is re-read first, so the hotkeys, tray item, helper, menu and wall that
        // follow all see the new IsPro state.
        ReloadLicence();
        var settings = _settingsStore.Settings;
        RegisterHotkeys(settings);   // the fixed hotkeys are gated on the entitlement
        _tray.SetReadSelection(_license.IsPro, settings.ReadTextHotkey);
        // The shortcuts helper is re-applied only when it already exists; this reload never
        // creates it.
        if (_keyHelper != null)
        {
            ApplyKeyHelper(settings);
        }
        RefreshMenu();
        RequireSubscription(false);   // an open wall reacts at every entitlement change
    }

    /// <summary>Tells the user, once per run, that the on-device text
    /// recognition failed and the cloud engine read in its place.</summary>
    private void TellCloudStoodInForTesseractOnce()
    {
        // Checking and setting the latch inside a dispatcher callback means failures reported from
        // several workers are handled one by one on the UI thread. Only the first shows the
        // six-second info toast; later ones return early.
        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_cloudStandInNoticeShown)
            {
                return;
            }
            _cloudStandInNoticeShown = true;
            Diagnostics.Log("[ocr] Tesseract unavailable or failed; the cloud engine read in its place");
            _statusHud.ShowTransient(
                Loc.L("Hebrew text recognition is not installed correctly, so this read used the cloud engine (it uses reading credit). Reinstalling LorvoLix restores the on-device engine."),
                TimeSpan.FromSeconds(6),
                LorvoLix.Core.Design.KrStatusKind.Info);
        }));
    }
}
