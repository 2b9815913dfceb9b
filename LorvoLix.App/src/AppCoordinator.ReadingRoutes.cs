/*
 * Routes the tray menu, the global hotkeys, the playback toolbar and the reading pane into one
 * reading session, and puts the subscription check in front of every new read. Each read entry
 * point (full screen, region, translation, selection, documents) passes through
 * BeginReadIfAllowed, which resets per-read state before the session is told what to read. Session
 * callbacks flow back out to the status HUD, the reading pane and the menu. Settings changes flow
 * in through one observer that re-registers hotkeys and repaints the pane. Entitlement checks
 * reload the licence, may start a server refresh, and show the subscription wall when Pro status
 * flips; an open setup guide takes precedence over both the wall and dropped documents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using LorvoLix.App.Platform;
using LorvoLix.App.UI;
using LorvoLix.App.UI.Setup;
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Design;
using LorvoLix.Core.Tts;
using LorvoLix.Core.Tts.Local;
using LorvoLix.Core.Highlight;
using LorvoLix.Core.Library;
using LorvoLix.Core.Licensing;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Models;
using LorvoLix.Core.Player;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Telemetry;
using LorvoLix.Core.Tour;
using LorvoLix.Core.Typography;

namespace LorvoLix.App;

public sealed partial class AppCoordinator
{
    /// <summary>
    /// Turns a credit-warning answer into a six-second warning on the status HUD, and None shows
    /// nothing. The switch arms are tried in order, so the trial form of LowCredit must stay above
    /// the plain one. SessionExpired reads the same with or without a trial. Any other warning
    /// falls to the last two arms, where a missing percentage shows as 0.
    /// </summary>
    void PresentCreditWarning((CreditWarning warning, int? ninetyPercentUsed) answer)
    {
        var (warning, ninetyPercentUsed) = answer;
        if (warning == CreditWarning.None) return;

        var snapshot = _cloudAccount.State.Current;
        // Trial status is judged against the current UTC time and chooses between the trial
        // wording and the paid wording.
        var trial = snapshot.IsTrialActive(DateTimeOffset.UtcNow);
        var message = warning switch
        {
            CreditWarning.LowCredit when trial =>
                Loc.L("This reading is longer than the premium-voice words left in your free trial. "
                    + "The premium voice will stop partway and the rest is read by the on-device voice. "
                    + "Choose a plan on the website, or switch to the free on-device voice in Settings."),

            CreditWarning.LowCredit =>
                Loc.L("Not enough reading credit for all of this. It will finish with the voice built into Windows, "
                    + "which is free. You can top up in Settings ▸ Account."),

            // A session that expired and could not be renewed says so on its own line, so that
            // the number yet to come is read as unknown rather than as zero.
            CreditWarning.SessionExpired =>
                Loc.L("Remaining: unknown. Your session expired. Sign out, then sign in again."),

            _ when trial =>
                Loc.L("About {0} premium-voice words are left in your free trial.",
                    FreeTrial.Number(FreeTrial.PremiumWords(snapshot.Balance.Credits ?? 0))),

            _ =>
                Loc.L("Running low: {0}% of this month's reading left.", ninetyPercentUsed ?? 0),
        };

        // Posted through the dispatcher so the HUD is touched on the UI thread whichever thread
        // calls this; if there is no current Application, nothing is shown.
        Application.Current?.Dispatcher.BeginInvoke(() =>
            _statusHud.ShowTransient(message, TimeSpan.FromSeconds(6), KrStatusKind.warning));
    }

    /// The one gate for starting a new read, shared by every entry point so
    /// the full screen, a region and the toolbar's Read button behave alike.
    /// True when reading may go ahead.
    bool BeginReadIfAllowed(string kind)
    {
        // The subscription check runs first, so a locked app changes none of the per-read state
        // below and gets the wall instead.
        if (!RequireSubscription(force: true)) return false;
        // The incremented generation is handed to work started for this read, such as the
        // selection boxes in HandleReadSelection, so that work carries which read it belongs to.
        _readGeneration++;
        // Cancels any document still loading, and does nothing when no load has started.
        _documentLoad?.Cancel();
        _creditWarnings.BeginSession();
        _pendingHistoryKind = kind;
        _readingPaneDismissal.BeginRead();
        // Clears a close from the previous read, so the playback controls may show again for this
        // one.
        _playbackDismissed = false;
        var properties = new Dictionary<string, string>
        {
            ["kind"] = kind,
            ["engine"] = TelemetryTokens.Engine(_settingsStore.Settings.TtsEngine).ToLowerInvariant(),
        };
        NoteReadRequested(kind, properties);
        // The Last Read log keeps only this read from here on.
        ReadDiagnostics.BeginRead();
        _telemetry.Capture("read_started", properties);
        _pricing.ReadingStarted();
        // Both voices are prewarmed whichever engine is chosen, since a cloud read can finish on
        // the on-device voice.
        PrewarmCloudVoice();
        PrewarmLocalVoice();
        return true;
    }

    /// Read over a locked app gets the subscription wall, which already says
    /// what is needed.
    bool RequireSubscription(bool force = true)
    {
        // When reading is not allowed, open audiobook players are closed and the wall is shown,
        // passing force through. When it is allowed, any open wall is dismissed, so a call after a
        // licence change also clears a wall that no longer applies.
        if (!_gate.IsAllowed)
        {
            CloseAudiobookPlayers();
            PresentSubscriptionWall(force);
            return false;
        }
        _wall?.Dismiss();
        return true;
    }

    /// <summary>
    /// Keeps the setup guide to a single window: a second request only brings the open one forward.
    /// </summary>
    void PresentSetup(bool canCancel)
    {
        if (_setupWindow is not null)
        {
            _setupWindow.Activate();
            return;
        }

        // Hands the guide the account, settings, licence and setup state, plus callbacks to reload
        // entitlement and to quit.
        var environment = new SetupEnvironment(_cloudAccount, _settingsStore, _license,
            SubscriptionRequirement.IsEnabled, _setupState, ReloadEntitlement, Quit)
        {
            FreeVoiceEngine = CreateFreeVoiceEngine,
            VoiceEngine = _localVoice,
            TourState = _tourState,
            Narrator = BuildSetupNarrator,
        };

        // Starts the on-device voice download without awaiting it, so the guide opens at once.
        // Only a faulted download is logged, and that continuation runs on the default scheduler.
        if (_localVoice is { IsInstalled: false } voice)
        {
            voice.InstallAsync().ContinueWith(
                task => Diagnostics.Log($"[setup] voice engine download: {task.Exception?.GetBaseException().Message}"),
                CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        }

        // The saved ResumeStep lets the guide reopen at the step where it was left.
        var window = new SetupWindow(environment, canCancel, _setupState.State.ResumeStep, gallery: false);
        // _setupWindow is cleared first so that OpenDocumentFile no longer defers. A document held
        // during setup then takes priority over the tour, and the tour over the ready
        // confirmation; the tour opens only while the gate allows reading.
        window.OnFinished = () =>
        {
            _setupWindow = null;
            var opensTour = window.OpensTour;
            if (_documentAwaitingSetup is { } document)
            {
                _documentAwaitingSetup = null;
                OpenDocumentFile(document);
                return;
            }
            if (opensTour && _gate.IsAllowed)
            {
                PresentTour(null);
                return;
            }
            ShowReadyConfirmation();
        };
        _setupWindow = window;
        window.Show();
        window.Activate();
    }

    /// Under the setup guide the guide is brought forward rather than
    /// stacking a second window.
    void PresentSubscriptionWall(bool force)
    {
        if (_setupWindow is not null)
        {
            _setupWindow.Activate();
            return;
        }

        // The wall is created once and reused. ConfigureWall runs on every call, and so does the
        // plans-page step, even when the checks below return early.
        _wall ??= new SubscriptionWallWindow
        {
            OnOpenAccount = () =>
            {
                OpenSettings();
                _settingsWindow?.ShowAccountPane();
            },
            OnSubscribe = SubscribeFromWall,
            OnCheckAgain = CheckSubscriptionAgainAsync,
            OnSignOut = SignOutFromWall,
        };
        ConfigureWall(_wall);
        OpenPlansPageAtTrialEndOnce();
        // A non-forced call, as made after an entitlement change, leaves a wall the user stepped
        // aside from while Settings is visible. A forced call from a read attempt brings the wall
        // back.
        if (!force && _wall.IsSteppedAside && _settingsWindow?.IsVisible == true) return;
        if (_wall.IsShowingInFront) return;
        // Telemetry is captured only when the wall is actually presented, not when it is already
        // in front.
        _telemetry.Capture("subscription_wall_shown", null);
        _wall.Present();
    }

    void RefreshRecentDocumentsInBackground()
    {
        // Exchange sets the flag to 1 and returns its old value; a 1 means a refresh is already
        // running, so this call is dropped rather than queued.
        if (Interlocked.Exchange(ref _recentRefreshRunning, 1) == 1) return;
        _ = Task.Run(() =>
        {
            try
            {
                // Builds the recent list on the thread pool and posts the result back, because the
                // tray is updated on the UI thread.
                var items = _library.RecentItems();
                Application.Current?.Dispatcher.BeginInvoke(() => _tray.SetRecentDocuments(items));
            }
            catch (Exception exception)
            {
                Diagnostics.Log($"[library] reachability refresh failed: {exception.Message}");
            }
            finally
            {
                // The flag is cleared in finally, so a failed refresh does not block later ones.
                Volatile.Write(ref _recentRefreshRunning, 0);
            }
        });
    }

    /// <summary>
    /// wasPro is captured before the reload so a Pro change can be detected. A recently opened
    /// plans page overrides the given reason with CheckoutReturn. The refresh task is stored, not
    /// awaited. The menu and wall update here only when the policy doesn't defer the wall and Pro
    /// status changed; the refresh's finally updates them again once the server replies.
    /// </summary>
    void RevalidateEntitlement(EntitlementRefreshPolicy.Reason reason = default)
    {
        var wasPro = _license.IsPro;
        ReloadLicence();
        var now = DateTimeOffset.UtcNow;
        var awaitsCheckout = EntitlementRefreshPolicy.AwaitsCheckoutReturn(PlansPage.LastOpened, now);
        var decision = EntitlementRefreshPolicy.Decide(_license.Status, now, _connectivity.IsOnline, _cloudSession.IsSignedIn,
            _lastEntitlementRefresh, _isRefreshingEntitlement,
            awaitsCheckout ? EntitlementRefreshPolicy.Reason.CheckoutReturn : reason,
            PlansPage.LastOpened);
        if (decision.ShouldRefresh)
            _entitlementRefreshTask = RefreshEntitlementFromServerAsync(now);
        if (decision.DefersWall) return;
        if (_license.IsPro == wasPro) return;
        RefreshMenu();
        RequireSubscription(force: false);
    }

    /// <summary>
    /// Both fields are set before the first await, so a Decide made while the request is out sees
    /// it as running and sees its attempt time. ConfigureAwait(true) keeps the finally on the
    /// calling context; the licence, menu and wall are updated there even when activation throws.
    /// </summary>
    async Task RefreshEntitlementFromServerAsync(DateTimeOffset attemptedAt)
    {
        _isRefreshingEntitlement = true;
        _lastEntitlementRefresh = attemptedAt;
        try
        {
            await _cloudAccount.ActivateAsync(ActivationTrigger.EntitlementRefresh).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            Diagnostics.Log($"[entitlement] refresh failed: {exception.Message}");
        }
        finally
        {
            _isRefreshingEntitlement = false;
            ReloadLicence();
            RefreshMenu();
            RequireSubscription(force: false);
        }
    }

    private static void OpenInBrowser(Uri url)
    {
        // Opens the URL with the shell's default handler; a failure is logged, not thrown.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url.ToString()) { UseShellExecute = true }); }
        catch (Exception exception) { Diagnostics.Log($"[subscription] could not open {url}: {exception}"); }
    }
    void ShowOfflineFallbackIndicator()
    {
        // Brief, in line with the credit-outcome indicator: the non-blocking
        // status line, not a window that has to be dismissed.
        _statusHud.Show(Loc.L("Offline, using the on-device voice"));
        // The hide runs 1.5 seconds later on the default scheduler, and nothing waits for it.
        _ = Task.Delay(TimeSpan.FromMilliseconds(1500)).ContinueWith(_ => _statusHud.Hide(), TaskScheduler.Default);
    }

    void ShowVoiceFallbackNotice(string reason)
    {
        // Through the same status HUD as the credit warning.
        _statusHud.ShowTransient(reason, TimeSpan.FromSeconds(4), KrStatusKind.warning);

        // Running out of credit is the moment the balance changed, so refresh it.
        if (string.Equals(reason, Loc.L("Your reading credit ran out. Continuing with the voice built into Windows."), StringComparison.Ordinal))
            _ = _cloudAccount.RefreshBalanceAsync();
    }

    /// <summary>
    /// Connects the session's callbacks to the menu, the HUD and the reading pane, and connects the
    /// pane's and toolbar's actions back to settings and the session.
    /// </summary>
    void WireReadingSession()
    {
        _readingSession.OnStateChanged = () =>
        {
            RefreshMenu();
            OnReadingStateChangedForUpdates();
        };
        _readingSession.OnError = ShowError;
        _readingSession.OnStatus = status =>
        {
            if (status is null) _statusHud.Hide();
            else _statusHud.Show(status);
        };
        // Clears the spoken log, which CanExportAudio on the toolbar checks, and moves the pending
        // pane force onto this read. HandleReadSelection sets that flag only for the length of its
        // ReadText call, so it is captured only when the session raises this callback inside that
        // call.
        _readingSession.OnNewReading = () =>
        {
            _router.SpokenLog.Reset();
            _paneForcedForThisRead = _pendingPaneForce;
            _pendingPaneForce = false;
        };
        _readingSession.OnReadingText = text =>
        {
            // The new reading supersedes anything the shortcuts were voicing.
            _samplePlayer.Stop();
            _previewEngine?.Stop();
            _lastReadingText = text;
            // Blank text keeps the previous audio name rather than suggesting a new one.
            if (!string.IsNullOrWhiteSpace(text))
                _lastReadingName = SuggestedAudioName();
            UpdateReadingPane(text);
            RefreshMenu();
        };
        _readingSession.OnWordAndSentence = (word, sentence) =>
        {
            // Skip the highlight paint while the pane is hidden.
            if (!ReadingPaneVisible) return;
            _readingPane.Highlight(word, sentence);
        };
        _readingPane.OnAction = (action, font) =>
        {
            // Toolbar actions are stored in settings; the settings observer then repaints the pane
            // through UpdateReadingPane.
            _settingsStore.Mutate(s => ReadingPage.Apply(s, action, font));
        };
        _readingPane.OnPaperToggled = on =>
        {
            _settingsStore.Mutate(s => s.ReadingPanePaper = on);
        };
        _readingPane.OnWordClicked = offset => _readingSession.Jump(offset);
        _readingPane.OnDismissed = _readingPaneDismissal.Dismiss;
        // The reading pane and the playback controls both accept a dropped document, which opens
        // through OpenDocumentFile and its gates.
        AcceptDocumentDrops(_readingPane);
        AcceptDocumentDrops(_playback);
    }

    void AcceptDocumentDrops(Window window, Func<DragEventArgs, bool>? defer = null)
    {
        // Drop failures go to ShowError under a fixed title; the optional defer predicate is
        // passed through unchanged.
        DocumentDrop.Attach(window, OpenDocumentFile,
            message => ShowError(message, Loc.L("Couldn't Open the Document")), defer);
    }

    void UpdateReadingPane(string text)
    {
        var settings = _settingsStore.Settings;
        // The pane is hidden when it is turned off, when there is no text, when it was dismissed
        // for this read, or when the session is reading a card.
        if (!ReadingPaneVisible || string.IsNullOrEmpty(text) || _readingPaneDismissal.IsDismissed || _readingSession.IsCardRead)
        {
            _readingPane.Hide();
            return;
        }

        // Dyslexia options apply only with the entitlement; otherwise null is passed so the pane
        // shows none.
        var dyslexia = _license.IsEntitled(PremiumFeature.DyslexiaPane);
        _readingPane.Dyslexia = dyslexia ? settings.DyslexiaOptions : null;
        _readingPane.Paper = settings.ReadingPanePaper;
        _readingPane.HighlightHex = settings.HighlightColorHex;
        _readingPane.ShowToolbar(ReadingPaneToolbarState.From(settings, dyslexia));
        _readingPane.SetText(text, settings.ReadingPaneFontName, settings.ReadingPaneFontSize);
        _readingPane.Present();
    }

    // MARK: - Wiring

    void WireTray()
    {
        _tray.OnReadFullScreen = HandleReadFullScreen;
        _tray.OnReadRegion = HandleReadRegion;
        _tray.OnTranslateRegion = HandleTranslateRegion;
        _tray.OnReadSelection = HandleReadSelection;
        _tray.OnTogglePause = () => _readingSession.TogglePause();
        _tray.OnStop = () => _readingSession.Stop();
        _tray.OnSaveAudio = HandleSaveAudio;
        _tray.OnOpenSettings = OpenSettings;
        _tray.OnCheckForUpdates = () => _ = CheckForUpdatesAsync(userInitiated: true);
        _tray.OnQuit = Quit;

        // Hints are read once here; ObserveSettings keeps them current after later changes. The
        // Read Selection item follows Pro status.
        var s = _settingsStore.Settings;
        _tray.SetHotkeyHints(s.FullScreenHotkey, s.RegionHotkey, s.TranslateHotkey);
        _tray.SetReadSelection(_license.IsPro, s.ReadTextHotkey);
        _tray.SetPauseHint(s.PauseHotkey);
    }

    void WireHotkeys()
    {
        _hotkeys.OnFullScreen = HandleReadFullScreen;
        _hotkeys.OnRegion = HandleReadRegion;
        _hotkeys.OnTranslate = HandleTranslateRegion;
        _hotkeys.OnReadText = () =>
        {
            // Under the setup guide this key may belong to the guide, which
            // reads its practice words.
            if (_gate.IsAllowed && _setupWindow?.HandleReadSelectionHotkey() == true) return;
            HandleReadSelection();
        };
        _hotkeys.OnPause = HandlePauseHotkey;
        WireDictation();
        _tray.OnOpenDocument = HandleOpenDocument;
        _tray.OnOpenRecent = HandleOpenRecent;
        _tray.OnClearRecents = HandleClearRecents;

        // Registration comes after every handler is assigned, so a key pressed right away already
        // has a target.
        RegisterHotkeys(_settingsStore.Settings);
    }

    void WirePlaybackController()
    {
        _playback.OnPlayPause = () =>
        {
            // With nothing reading, the play button starts a full-screen read.
            if (_readingSession.IsReading) _readingSession.TogglePause();
            else HandleReadFullScreen();
        };
        _playback.OnSkipBackward = () => _readingSession.SkipBackward();
        _playback.OnSkipForward = () => _readingSession.SkipForward();
        _playback.OnReplay = () => _readingSession.Replay();
        _playback.OnClose = () =>
        {
            // The dismissed flag stays set until BeginReadIfAllowed clears it on the next read.
            _playbackDismissed = true;
            CancelPlaybackAutoHide();
            _readingSession.Stop();
            _playback.Hide();
        };
        _playback.OnScaleChanged = scale => _settingsStore.Mutate(x => x.PlaybackControlsScale = scale);
        // The toolbar pulls progress, engine and generation through these providers on demand
        // instead of being pushed updates.
        _playback.ProgressProvider = () => _readingSession.ProgressFraction;
        _playback.PlayingEngineProvider = () => _readingSession.PlayingEngineKind;
        _playback.SpeechGenerationProvider = () => _readingSession.SpeechGeneration;
        // Keyed to the engine the toolbar belongs to.
        _playback.OnSpeedChange = (rate, engine) =>
        {
            // The model is keyed by voice, so this is the steps chosen for
            // the voice that was on screen, never whichever one is playing.
            _settingsStore.Mutate(x => x.SetSpeechRate(rate, engine));
            // The two editors hold their own copy; write it through rather
            // than wait for a structural change to refresh them.
            _settingsWindow?.Reload();
            _mainSettings?.Reload();
        };
        _playback.OnApplySpeed = () => _readingSession.ApplyLiveSpeed();
        _playback.OnSelectEngine = kind =>
        {
            _settingsStore.Mutate(x => x.TtsEngine = kind);
            // Two windows now hold the choice, as they did the rates above.
            _settingsWindow?.Reload();
            _mainSettings?.Reload();
        };
        _playback.OnToggleReadingPane = () => _settingsStore.Mutate(x => x.ReadingPaneEnabled = !x.ReadingPaneEnabled);
        _playback.OnExportAudio = HandleSaveAudio;
        _playback.CanExportAudio = () => !_router.SpokenLog.IsEmpty;
        _playback.OnOpenSettings = OpenSettings;

        _playback.AnchorsProvider = () => _settingsStore.Settings.PlaybackControlsAnchors;
        _playback.LastMonitorProvider = () => _settingsStore.Settings.PlaybackControlsMonitor;
        _playback.OnAnchorChosen = (monitor, anchor) => _settingsStore.Mutate(x =>
        {
            // Anchors are remembered per monitor, and the monitor used last is stored alongside
            // them.
            x.PlaybackControlsAnchors = PlayerPlacement.Remember(x.PlaybackControlsAnchors, monitor, anchor);
            x.PlaybackControlsMonitor = monitor;
        });
    }

    void ObserveSettings()
    {
        // Runs on every settings change, including unrelated ones such as the paper toggle, so
        // hotkeys are re-registered each time and Pro status is read fresh.
        _settingsObservation = _settingsStore.Observe(settings =>
        {
            RegisterHotkeys(settings);
            _tray.SetHotkeyHints(settings.FullScreenHotkey, settings.RegionHotkey, settings.TranslateHotkey);
            _tray.SetReadSelection(_license.IsPro, settings.ReadTextHotkey);
            _tray.SetPauseHint(settings.PauseHotkey);
            _telemetry.ApplyPreference();
            UpdatePlaybackController();

            // Turning the option off hides the pane at once.
            _readingPaneDismissal.SettingChanged(settings.ReadingPaneEnabled);
            if (ReadingPaneVisible) UpdateReadingPane(_lastReadingText);
            else _readingPane.Hide();
        });
    }

    void RegisterHotkeys(AppSettings s)
    {
        // The read-text hotkey is registered only for Pro; otherwise null is passed for it.
        _hotkeys.Update(
            s.FullScreenHotkey, s.RegionHotkey, s.TranslateHotkey,
            _license.IsPro ? s.ReadTextHotkey : null,
            s.PauseHotkey,
            s.SummarizeHotkey, s.ProofreadHotkey);
        RegisterDictationHotkey(s);
        // Refusals are checked after every registration, so a key that Windows refuses is
        // reported.
        ReportRefusedHotkeys();
        ReportRefusedHotkeysToTelemetry(s);
    }

    void ReportRefusedHotkeys()
    {
        // The dictation refusal is added to the hotkey refusals. Changed is called before the
        // empty check, so a clear result is also recorded, and an unchanged set shows no repeated
        // HUD notice.
        var refusals = _hotkeys.LastRegistrationFailures.ToList();
        if (_hotkeys.LastDictationRefusal is { } dictation) refusals.Add(dictation);
        if (!_refusedHotkeyNotice.Changed(refusals) || refusals.Count == 0) return;

        // Each refusal reads as its action label followed by "(held elsewhere)" or "(rejected)",
        // joined with commas.
        var described = string.Join(", ", refusals.Select(r =>
            $"{HotkeyActions.Label(r.Action)} ({(r.HeldElsewhere ? "held elsewhere" : "rejected")})"));
        Diagnostics.Log($"[hotkeys] Windows refused: {described}");
        _statusHud.ShowTransient(HotkeyRefusalMessage.For(refusals, _settingsStore.Settings),
            TimeSpan.FromSeconds(6), KrStatusKind.warning);
    }

    /// <summary>
    /// The dictation chord is held rather than pressed, so it is registered on its own, with the
    /// controller's key-down and key-up; without a dictation controller nothing is registered. A
    /// key-down first reports a microphone blocked in Windows privacy settings.
    /// </summary>
    void RegisterDictationHotkey(AppSettings s)
    {
        _hotkeys.UpdateDictation(_dictation is null ? null : s.DictateHotkey,
            () => { ReportMicrophoneIfBlocked(); _dictation?.KeyDown(); }, () => _dictation?.KeyUp());
    }

    /// <summary>
    /// Each refused chord goes to the failure diagnostics, which report a chord once per run; a
    /// chord another action of this program also holds is reported as a duplicate.
    /// </summary>
    void ReportRefusedHotkeysToTelemetry(AppSettings s)
    {
        var refusals = _hotkeys.LastRegistrationFailures.ToList();
        if (_hotkeys.LastDictationRefusal is { } dictation) refusals.Add(dictation);
        foreach (var refusal in refusals)
            FaultDiagnostics.HotkeyRefused(refusal.Action, refusal.Chord, refusal.Error, refusal.Keypad,
                isDuplicate: !refusal.Keypad && HotkeyActions.Conflict(refusal.Chord, s, refusal.Action) is not null);
    }

    /// <summary>The wall's subscribe and choose-a-plan buttons open the pricing page.</summary>
    void SubscribeFromWall() => OpenPricingPage();

    void HandlePauseHotkey()
    {
        // Nothing to pause, nothing done.
        if (!_readingSession.IsReading) return;
        _readingSession.TogglePause();
    }

    void DropOpenDocument() => _openDocumentTitle = null;

    void HandleReadFullScreen()
    {
        NoteFrontApp();
        DropOpenDocument();
        if (!BeginReadIfAllowed("full_screen")) return;
        // During the tour, a practice card replaces the full screen, and only the card's region is
        // read.
        if (_tourWindow?.PracticeScreenCard() is { } card)
        {
            _readingSession.ReadRegion(card.Rect, card.DisplayId);
            return;
        }
        var displayId = Platform.WindowsDisplayGeometry.DisplayIdUnderCursor();
        _readingSession.ReadFullScreen(displayId);
    }

    /// <summary>
    /// The region is chosen before the gate, so a locked app shows the wall only after a region is
    /// drawn. The front app is noted first and forgotten on cancel.
    /// </summary>
    async void HandleReadRegion()
    {
        NoteFrontApp();
        var displayId = Platform.WindowsDisplayGeometry.DisplayIdUnderCursor();
        var region = await _regionSelector.SelectAsync(displayId);
        if (region is null)
        {
            // Cancelled: nothing was injected, so there is nothing to refocus.
            ForgetFrontApp();
            return;
        }
        DropOpenDocument();
        if (!BeginReadIfAllowed("region")) return;
        _readingSession.ReadRegion(region.Value, displayId);
    }

    /// <summary>
    /// Follows the same order as HandleReadRegion but asks the session to translate the region.
    /// </summary>
    async void HandleTranslateRegion()
    {
        NoteFrontApp();
        var displayId = Platform.WindowsDisplayGeometry.DisplayIdUnderCursor();
        var region = await _regionSelector.SelectAsync(displayId);
        if (region is null)
        {
            ForgetFrontApp();
            return;
        }
        DropOpenDocument();
        if (!BeginReadIfAllowed("translate")) return;
        _readingSession.ReadRegionTranslated(region.Value, displayId);
    }

    async void HandleReadSelection()
    {
        // A tour practice selection is handled before the gate and before any selection is read.
        if (_tourWindow?.PracticeSelection() is { } practice)
        {
            ReadTourSelection(practice);
            return;
        }
        StopSelectionWalk();
        NoteFrontApp();
        // Where UI Automation can see the selection, the spoken text can be
        // highlighted on the live screen.
        if (await Platform.SelectionGeometry.CurrentSelectionAsync().ConfigureAwait(true) is { } anchored)
        {
            DropOpenDocument();
            if (!BeginReadIfAllowed("text")) return;
            var walkable = SelectionHighlightPlan.ShouldWalk(anchored.Text);
            _pendingPaneForce = !walkable;
            _readingSession.ReadText(anchored.Text);
            _pendingPaneForce = false;
            // Reads the generation after BeginReadIfAllowed has incremented it, so the boxes are
            // tied to this read.
            if (walkable) AttachSelectionBoxesAsync(anchored, _readGeneration);
            else Diagnostics.Log($"[selection] highlight: {SelectionHighlightPlan.NotWalked(anchored.Text)}");
            return;
        }
        var text = await Platform.SelectionReader.ReadSelectionAsync().ConfigureAwait(true);
        // An empty selection never reaches the gate, so a locked app shows this hint rather than
        // the wall.
        if (string.IsNullOrWhiteSpace(text))
        {
            ForgetFrontApp();
            _statusHud.ShowTransient(Loc.L("Nothing selected. Select text with the mouse first."), TimeSpan.FromSeconds(3), KrStatusKind.warning);
            return;
        }
        DropOpenDocument();
        if (!BeginReadIfAllowed("text")) return;
        Diagnostics.Log($"[selection] highlight: {SelectionHighlightPlan.Copied(text)}");
        // Copied text has no on-screen position, so the pane is always forced.
        _pendingPaneForce = true;
        _readingSession.ReadText(text);
        _pendingPaneForce = false;
    }

    public async void OpenDocumentFile(string path)
    {
        // Held until the setup guide finishes, which opens it then.
        if (_setupWindow is not null)
        {
            // Only the latest path is held; a second open during setup replaces the first.
            _documentAwaitingSetup = path;
            _setupWindow.Activate();
            return;
        }
        if (!RequireSubscription(force: true)) return;
        // A path that doesn't exist skips the gated open and goes straight to OpenDocument with
        // false.
        if (!File.Exists(path))
        {
            OpenDocument(path, false);
            return;
        }
        await OpenGatedDocumentAsync(path).ConfigureAwait(true);
    }

    async void HandleOpenDocument()
    {
        if (!RequireSubscription(force: true)) return;
        // A null pass means the feature gate refused, so no dialog opens.
        var pass = await FeatureGates.WithFeatureAsync(PremiumFeature.DocumentImport).ConfigureAwait(true);
        if (pass is null) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Loc.L("Open Document…"),
            Filter = DocumentFilter(),
            CheckFileExists = true,
        };
        if (dialog.ShowDialog() != true) return;
        await CommitDocumentAsync(pass, dialog.FileName).ConfigureAwait(true);
    }

    async void HandleOpenRecent(Guid id)
    {
        if (!RequireSubscription(force: true)) return;
        // An unknown id is ignored.
        var entry = _library.Entry(id);
        if (entry is null) return;
        if (!entry.IsReachable)
        {
            // Shows the entry's title, or its file name when the title is empty.
            _statusHud.ShowTransient(
                Loc.L("“{0}” is no longer where it was. It may have been moved or deleted.",
                    entry.Title.Length > 0 ? entry.Title : Path.GetFileName(entry.Path)),
                TimeSpan.FromSeconds(3), KrStatusKind.warning);
            RefreshRecentDocumentsInBackground();  // the entry may have just proven to be a ghost
            return;
        }
        await OpenGatedDocumentAsync(entry.Path).ConfigureAwait(true);
    }

    void HandleClearRecents()
    {
        // Entries outside the library list are counted as withheld; for example, 10 entries with 7
        // in the library gives 3. The list is cleared only on confirmation, and the dialog is
        // owned by the settings window when it is open.
        var withheld = _library.Entries.Count - _library.LibraryEntries.Count;
        if (ClearListConfirmation.Ask(withheld, _library.LibraryEntries.Count, _settingsWindow))
            _library.Clear();
    }
}
