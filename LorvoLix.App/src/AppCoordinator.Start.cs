/*
 * Brings the running session up in one ordered pass. It settles account and shell registration,
 * starts background voice and dictation work, composes the text recognizer and wraps it for the
 * Last Read log, then builds the reading session around it. Only after that does it attach
 * handlers for second launches, the tray menu, document progress and section announcements. The
 * order matters because the recognizer must exist before the reading session, and the session
 * before its callbacks are set, since each step reads the field the step before it assigned. The
 * Wire calls and settings observation follow, then the menu is refreshed, setup or a ready
 * confirmation is shown, and update checking starts last.
 */
using LorvoLix.App.UI;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Capture;
using LorvoLix.Core.Design;
using LorvoLix.Core.Licensing;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Reader;
using LorvoLix.Core.Settings;
using LorvoLix.Core.History;
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Ocr;
using LorvoLix.Core.Setup;
using LorvoLix.App.Platform;
using LorvoLix.Core.Dictation;
using LorvoLix.Core.Nikud;
using LorvoLix.Core.Proofread;
using LorvoLix.Core.Summary;
using LorvoLix.Core.Telemetry;
using LorvoLix.Core.Tts;
using WpfApplication = System.Windows.Application;

namespace LorvoLix.App;

public sealed partial class AppCoordinator
{
    /// <summary>
    /// Runs once at launch and resumes on the UI thread after the recognizer is composed, so every
    /// assignment below happens on that thread.
    /// </summary>
    public async Task StartAsync()
    {
        // Forget a Google sign-in whose identity is gone before the menu is built.
        _cloudAccount.GoogleSignIn.ForgetIfStale();

        // The "Open with" entry and the "Add or remove programs" entry.
        OpenWithRegistration.Apply(_settingsStore.Settings.ShowInOpenWith);
        UninstallEntry.Refresh();

        // Local voices come up in the background so launch is never blocked.
        _localVoice?.StartBackgroundWork(
            () => _settingsStore.Settings.TtsEngine == TtsEngineKind.Microsoft,
            MeteredConnection.IsMetered);

        // Pre-fetch offline dictation at launch.
        StartDictationPrefetch();

        // The recognizer depends on settings, the license and the cloud reader, so
        // it is composed through the OCR factory. Awaiting resumes on the UI thread,
        // where the rest of the wiring runs.
        _recognizer = await OcrFactory.MakeRecognizerAsync(
            () => _settingsStore.Settings,
            _license,
            CloudOcrBackend,
            null,
            _connectivity,
            TellCloudStoodInForTesseractOnce,
            _pricing.OcrFallback,
            run => Diagnostics.Log($"[ocr] tesseract: {run.Summary}")
        ).ConfigureAwait(true);

        // The Last Read log is written only while its setting is on.
        ReadDiagnostics.IsEnabled = () => _settingsStore.Settings.RecordLastRead;

        // Record what each read recognized, for that log.
        _recognizer = new RecordingTextRecognizer(_recognizer);

        // The session gets the recording recognizer passed through MeasuredForReads, so the
        // wrapping just above has to come first. Settings go in as a delegate, so each read sees
        // the values current at that moment rather than those at launch.
        _readingSession = new(_capturer, MeasuredForReads(_recognizer), _translator, _engine, _overlay, _voiceCatalog, _audioWarmup, () => _settingsStore.Settings);
        // The nikud service gets the same license and live settings delegate as the recognizer,
        // and writes to the shared diagnostics log.
        _readingSession.Nikud =
            new NikudService(new NikudClient(), _license, () => _settingsStore.Settings,
                Diagnostics.Log);
        // Reading-session trace lines go into the Last Read log.
        _readingSession.Trace = ReadDiagnostics.Note;

        // A second launch hands its argument over instead of opening alongside
        // this session. Dispatched so the listener thread never opens a window itself.
        SingleInstanceGuard.ListenForDuplicateLaunches(payload =>
            WpfApplication.Current?.Dispatcher.BeginInvoke(() =>
            {
                // An OAuth callback forwarded by the duplicate launch: complete the
                // sign-in here, in the process that started it.
                if (GoogleOAuthFlow.IsCallback(payload))
                {
                    // Returning here keeps an OAuth callback payload from ever being treated as a
                    // file path below.
                    CompleteGoogleSignIn(payload);
                    return;
                }
                // A file argument (a command line or an "Open with" pick) is opened
                // in this session.
                if (!(string.IsNullOrEmpty(payload)))
                {
                    // A non-empty payload that is not a callback counts as a document, and the
                    // branch returns so no "already running" notice follows.
                    OpenDocumentFile(payload);
                    return;
                }
                // An empty payload is a plain second launch. An open setup window is brought
                // forward; otherwise a short notice lasting 1.6 seconds says the app is already
                // running.
                if (_setupWindow is not null)
                    _setupWindow.Activate();
                else
                    _statusHud.ShowTransient(Loc.L("LorvoLix is already running"), TimeSpan.FromSeconds(1.6));
            }));

        // Every time the tray menu opens, entitlement is rechecked and recent documents are
        // refreshed in the background before the player flags are set.
        _tray.OnMenuOpening = () =>
        {
            RevalidateEntitlement();
            RefreshRecentDocumentsInBackground();
            OnCameBackToApp();
            // The player submenu reads these, so they must be current the moment
            // it opens.
            _tray.SetKeypadConnected(KeypadDetector.IsConnected());
            // Saving audio is offered only while the router's spoken log has something in it.
            _tray.SetCanSaveAudio(!_router.SpokenLog.IsEmpty);
            _tray.SetPlayerShown(_playback.IsShown);
        };
        // The tray icon knows the window's handle, so it hands it to the player.
        _tray.OnFocusPlayer = handle => _playback.FocusForKeyboard(handle);
        _tray.OnSubscribe = () => PresentSubscriptionWall(true);
        _tray.OnChoosePlan = () => PlansPage.OpenUpgrade(null, "subscription");
        // PowerModeChanged is a static system event, so this subscription stays in place until it
        // is removed.
        Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;

        // Start the trial-offer throttle window now, before the first check.
        _lastTrialOfferCheck = DateTimeOffset.UtcNow;

        // Load the cached account snapshot and check the trial offer list.
        _cloudAccount.LoadInitialSnapshotAndTrialOfferAsync();

        // Fold the current Pro flag in.
        ReloadLicence();

        // Telemetry is started before the launch event is captured into it.
        _telemetry.Start();

        // One settings snapshot feeds every launch field, so all of them describe the same moment.
        // Flags become the strings "true" or "false", and enums are lowercased, so an engine value
        // of Microsoft is sent as "microsoft".
        var telemetrySnapshot = _settingsStore.Settings;
        var launchFields = new Dictionary<string, string>
        {
            ["ui_language"] = AppLanguages.Tag(telemetrySnapshot.UiLanguage),
            ["engine"] = TelemetryTokens.Engine(telemetrySnapshot.TtsEngine).ToLowerInvariant(),
            ["ocr_engine"] = TelemetryTokens.OcrEngine(telemetrySnapshot.OcrEngine).ToLowerInvariant(),
            ["pro"] = _license.IsPro ? "true" : "false",
            ["nikud"] = telemetrySnapshot.NikudEnabled ? "true" : "false",
            ["dyslexia_mode"] = telemetrySnapshot.DyslexiaModeEnabled ? "true" : "false",
            ["reading_pane"] = telemetrySnapshot.ReadingPaneEnabled ? "true" : "false",
            ["build"] = TelemetryService.AppBuild()
        };
        // The same dictionary is handed to AddLaunchDiagnostics before capture, so anything added
        // there travels in the one app_launched event.
        AddLaunchDiagnostics(launchFields, telemetrySnapshot);
        _telemetry.Capture("app_launched", launchFields);

        // Remember reading progress per open document: the current section and the
        // character position inside it. A finished document is marked as such.
        _readingSession.OnDocumentProgress = (section, offset) =>
        {
            // Progress is stored only while a library entry is current. A document opened without
            // one is read but not tracked.
            if (_currentLibraryEntryId is { } documentId)
                _library.UpdateProgress(documentId, section, offset);
        };
        _readingSession.OnDocumentFinished = () =>
        {
            // Finishing is recorded against the same current entry, and nothing is recorded when
            // there is none.
            if (_currentLibraryEntryId is { } documentId)
                _library.MarkFinished(documentId);
        };

        // Announce each new section once. A pending resume notice replaces the
        // number for the first announcement.
        _readingSession.OnDocumentSection = (current, total) =>
        {
            // The resume notice is cleared before it is shown, so it appears at most once, and
            // that first section's number is not announced.
            var notice = _pendingResumeNotice;
            if (notice is { Length: > 0 })
            {
                _pendingResumeNotice = null;
                _statusHud.ShowTransient(notice, TimeSpan.FromSeconds(3));
                return;
            }
            // A single-section document announces nothing, so there is never a "Section 1 of 1"
            // message.
            if (total <= 1) return;
            // Name the document when its title is known.
            var heading = _openDocumentTitle;
            // With current 2, total 5 and a known title, this reads "“Title”, section 2 of 5".
            // Without a title, it reads "Section 2 of 5".
            var message = heading is { Length: > 0 }
                ? Loc.L("“{0}”, section {1} of {2}", heading, current, total)
                : Loc.L("Section {0} of {1}", current, total);
            _statusHud.ShowTransient(message, TimeSpan.FromSeconds(1.6));
        };

        // Keep the tray "Recent" list in step with the library.
        _library.Changed += () => WpfApplication.Current?.Dispatcher.BeginInvoke(() =>
            _tray.SetRecentDocuments(_library.RecentItems()));
        // Filling the list directly here means the Recent menu is populated at launch without
        // waiting for a Changed event.
        _tray.SetRecentDocuments(_library.RecentItems());

        WireReadingSession();
        WireDiagnostics();
        WireHistory();
        WireSelectionHighlight();
        WireSummary();
        WireProofread();
        WireDocumentViewer();
        WireTour();
        WireTray();
        WireLibrary();
        WireMainWindow();
        WireHotkeys();
        WireKeyHelper();
        WirePlaybackController();
        ObserveSettings();
        RefreshMenu();
        // Decide combines whether setup should run at launch with whether it was requested. When
        // setup is presented, CanCancel controls whether the user may back out of it; otherwise
        // the ready confirmation is shown instead.
        var setupLaunch = SetupLaunch.Decide(_setupState.ShouldRunAtLaunch, _setupRequested);
        if (setupLaunch.Present) PresentSetup(setupLaunch.CanCancel);
        else ShowReadyConfirmation();
        // Update checking starts only after setup or the confirmation has been shown.
        StartUpdates();
    }
}
