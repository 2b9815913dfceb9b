/*
 * Hooks the reading session, settings store, licence service and cloud account into five features:
 * the first-run tour, the floating translation card, licence lapse timing, the trial offer and
 * subscription wall, and scheduled update checks. Each reading-session callback is wrapped, never
 * replaced: the earlier handler is saved and invoked first, then this feature's reaction runs.
 * Settings observations are kept as disposables, and the shut-down methods dispose them. Timers
 * and cloud callbacks work on the WPF dispatcher, and background work is posted back through
 * Dispatcher.BeginInvoke before it touches windows.
 */
using LorvoLix.App.Platform;
using LorvoLix.App.UI;
using LorvoLix.App.UI.Kit;
using LorvoLix.App.UI.Tour;
using LorvoLix.App.Updates;
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Audio.Streaming;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Design;
using LorvoLix.Core.Highlight;
using LorvoLix.Core.Licensing;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Models;
using LorvoLix.Core.Reader;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Summary;
using LorvoLix.Core.Tour;
using LorvoLix.Core.Tts;
using LorvoLix.Core.Updates;
using System.IO;
using System.Diagnostics;
using System.Windows;
using Threading_Tasks = System.Threading.Tasks;
using System.ComponentModel;
using System.Windows.Threading;

namespace LorvoLix.App;

/// <summary>
/// Wires the shell to the core: reading sessions, commands, tray, hotkeys.
/// </summary>
public sealed partial class AppCoordinator
{
    // Interactive first-run tour

    private void WireTour()
    {
        // Each wiring below captures the current delegate before assigning a wrapper, so several
        // features can chain on one callback; reassigning without the capture would silently drop
        // the earlier listener.
        var onNewReading = _readingSession.OnNewReading;
        _readingSession.OnNewReading = () =>
        {
            // The host announces its own opens before the read they start, so it claims the flag
            // first and the generic clear finds nothing to do.
            var consumedBy = _tourOwnRead ? null : _pendingHistoryKind;
            _tourOwnRead = false;
            onNewReading?.Invoke();
            _tourReadKind = consumedBy;
        };

        var readingText = _readingSession.OnReadingText;
        _readingSession.OnReadingText = text =>
        {
            readingText?.Invoke(text);
            // The kind is consumed only by the first non-blank text, so an empty first chunk
            // leaves it armed for the next one.
            var kind = _tourReadKind;
            if (kind == null || string.IsNullOrWhiteSpace(text)) return;
            _tourReadKind = null;
            // The kind is cleared even when no tour window is open, so a tour opened later never
            // receives an outcome for an earlier read.
            if (_tourWindow is not { } open) return;
            if (TourEvents.ReadStarted(kind) is { } outcome) open.Post(outcome);
            if (kind == "translate") open.Post(TourEvent.TranslationStarted);
            // The document step is done once the bundled sample, not just any document, is read.
            if (kind == "document" && TourSamples.IsSampleDocument(_documentViewer?.Readable.Path)) open.Post(TourEvent.SampleDocumentOpened);
        };

        var stateChanged = _readingSession.OnStateChanged;
        _readingSession.OnStateChanged = () =>
        {
            stateChanged?.Invoke();
            // Runs after the earlier handler, so IsReading and IsPaused already reflect the new
            // state when the pause is reported.
            ReportPauseToTour();
        };

        if (_summarizer is { } summarizer) summarizer.Finished += () =>
            Application.Current?.Dispatcher.BeginInvoke((Action)(() => _tourWindow?.Post(TourEvent.SummaryCardShown)));

        _tray.OnOpenTour = () => PresentTour();
        // The baseline is what TourEvents.Changes diffs each new settings snapshot against; it
        // advances on every change even with no tour open, and PresentTour resets it when a window
        // is built.
        _tourSettingsBaseline = _settingsStore.Settings;
        _tourSettingsObservation = _settingsStore.Observe(settings =>
        {
            if (_tourWindow is { } open)
            {
                open.SettingsChanged();
                if (_tourSettingsBaseline is { } baseline) foreach (var evt in TourEvents.Changes(baseline, settings)) open.Post(evt);
            }
            _tourSettingsBaseline = settings;
        });
    }

    private void PresentTour(TourStep? step = null)
    {
        // The window is built once and reused; later calls only present it again, optionally at a
        // new step.
        if (_tourWindow == null)
        {
            var host = new TourHost(_settingsStore)
            {
                IsRegistered = action => IsTourShortcutRegistered(action),
                IsReading = () => _readingSession.IsReading,
                ReadAloud = ReadTourPractice,
                StopReading = () => _readingSession.Stop(),
                OpenSampleDocument = OpenTourSampleDocument,
                IsGranted = _ => !Platform.MicrophonePrivacy.IsBlocked(),
                RequestPermission = _ => OpenMicrophonePrivacySettings(),
                AppDirectory = AppContext.BaseDirectory,
                OpenOutput = device => NAudioSpeechOutput.Open(device),
                CreateFallbackVoice = BuildTourNarrationVoice,
                MentionsTries = feature => FeatureGates.MentionsTries(feature),
            };
            FeatureGates.Prefetch();
            // With no explicit step and no stored resume step, GetValueOrDefault falls back to the
            // enum's default step.
            var window = new TourWindow(host, _tourState, step ?? _tourState.State.ResumeStep.GetValueOrDefault(), null);
            // Only clears the field if it still points at this window, so a late Closed from an
            // older window cannot orphan a newer one.
            window.Closed += (_, _) => { if (ReferenceEquals(_tourWindow, window)) _tourWindow = null; };
            _tourWindow = window;
            _tourSawPaused = false;
            _tourSettingsBaseline = _settingsStore.Settings;
        }

        // The resume step is cleared each time the tour is shown. If Present throws, the field is
        // nulled so the next call builds a fresh window.
        _tourState.SetResumeStep(null);
        try { _tourWindow.Present(); }
        catch (Exception ex)
        {
            Diagnostics.Log("[tour] could not open: " + ex);
            _tourWindow = null;
            ShowError(Loc.L("Couldn't open LorvoLix: {0}", ex.Message));
        }
    }

    /// <summary>
    /// Whether a desktop-global shortcut took the combination the action asked for.
    /// </summary>
    private bool IsTourShortcutRegistered(HotkeyAction action)
    {
        // CopyAndExplain counts as unregistered without Pro; otherwise an action fails if it is in
        // the last registration failures or is the action the dictation refusal names.
        if (action == HotkeyAction.CopyAndExplain && !_license.IsPro) return false;
        if (_hotkeys.LastRegistrationFailures.Any(r => r.Action == action)) return false;
        var refusal = _hotkeys.LastDictationRefusal;
        return refusal is null || refusal.Action != action;
    }

    private void ReadTourPractice(string text)
    {
        // The open document is dropped before the permission check, so it is gone even if the read
        // is then refused.
        DropOpenDocument();
        if (!BeginReadIfAllowed("text")) return;
        // The flag is set only around the synchronous ReadText call, so it is true exactly while
        // the new-reading callback for this read can fire.
        _tourOwnRead = true;
        _readingSession.ReadText(text);
        _tourOwnRead = false;
    }

    /// <summary>
    /// Unlike the practice read, this does not set the tour's own-read flag, so a pending history
    /// kind reaches the tour as usual.
    /// </summary>
    private void ReadTourSelection(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            _statusHud.ShowTransient(Loc.L("Nothing selected. Select text with the mouse first."), TimeSpan.FromSeconds(3));
            return;
        }
        DropOpenDocument();
        if (!BeginReadIfAllowed("text")) return;
        _readingSession.ReadText(text);
    }

    // The bundled sample, routed exactly like any other document.
    private void OpenTourSampleDocument()
    {
        string path;
        try
        {
            // The sample is written before the subscription check; a write failure is reported
            // with the same wording as an unopenable document.
            path = TourSamples.WriteSampleDocument();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Diagnostics.Log("[tour] could not write the sample document: " + ex.Message);
            ShowError(Loc.L("“{0}” couldn't be opened. It may be corrupt or not a real document.", Loc.L("LorvoLix sample document")), Loc.L("Couldn't Open the Document"));
            return;
        }
        if (!RequireSubscription(true)) return;
        // userSelected is false because the app, not the user, picked this file.
        OpenDocument(path, userSelected: false);
    }

    // Re-echoes the app's transient-pause state to the tour pane. No-op outside an open tour.
    private void ReportPauseToTour()
    {
        if (_tourWindow is not { } open) return;

        // Leaving the read resets the flag, so the next read's first pause is always reported.
        if (!_readingSession.IsReading) { _tourSawPaused = false; return; }

        var paused = _readingSession.IsPaused;
        if (paused == _tourSawPaused) return;
        _tourSawPaused = paused;

        // Remembering the read counter at pause time lets Resumed be posted only if the same read
        // continues; a new read started after the pause produces no Resumed.
        if (paused) { _tourPausedRead = _readsStarted; open.Post(TourEvent.Paused); return; }
        if (_tourPausedRead == _readsStarted) open.Post(TourEvent.Resumed);
    }

    private ITtsEngine BuildTourNarrationVoice()
    {
        // A clone with the engine forced to Server, rebuilt on every call, so the narration voice
        // follows live settings without writing to the store.
        AppSettings Free()
        {
            var free = _settingsStore.Settings.Clone();
            free.TtsEngine = TtsEngineKind.Server;
            return free;
        }

        return new RoutingTtsEngine(
            new TtsEngineRegistry(
                TtsProviders.OnDevice(new SapiTtsEngine()),
                new[] { TtsProviders.Edge(CreateFreeVoiceEngine(Free)) }),
            Free, _secrets, _license, null, false);
    }

    /// <summary>
    /// Setup narration has no fallback voice, unlike the tour window's host.
    /// </summary>
    private ITourNarrator BuildSetupNarrator()
        => new TourNarrator(new TourHost(_settingsStore)
        {
            AppDirectory = AppContext.BaseDirectory,
            OpenOutput = device => NAudioSpeechOutput.Open(device),
            CreateFallbackVoice = null,
        });

    private static void OpenMicrophonePrivacySettings()
    {
        // The ms-settings URI opens through the shell; the returned Process is disposed at once
        // and launch failures are only logged.
        try { Process.Start(new ProcessStartInfo("ms-settings:privacy-microphone") { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        { Diagnostics.Log("[tour] could not open the microphone settings: " + ex.Message); }
    }

    private void ShutDownTour()
    {
        // The observation is disposed before the window closes, so closing produces no more
        // settings events for the tour.
        _tourSettingsObservation?.Dispose();
        _tourWindow?.Close();
    }
    #region Translation card (free)

    private void WireTranslationCard()
    {
        // The controller is given the running read count, a replay action and a stop action.
        var card = new LorvoLix.Core.Summary.TranslationCardController(
            new LorvoLix.Core.Summary.TranslationCardController.Speech(() => _readsStarted, ReplayCardText, () => _readingSession.Stop()));
        _translationCard = card;
        card.CardShown += model =>
        {
            // A second card reuses the open window, swapping its model and bringing it forward
            // instead of stacking windows.
            if (_translationCardWindow is { } existing)
            {
                existing.ShowModel(model);
                _translationCardWindow.Activate();
                return;
            }
            _translationCardWindow = ShowTextCard(model,
                readAloud: () => card.ReadAloud(),
                close: () => card.Dismiss(stopRead: false));
        };
        card.CardDismissed += CloseTranslationCardWindow;

        var ready = _readingSession.OnTranslationReady;
        _readingSession.OnTranslationReady = (original, translated) =>
        {
            ready?.Invoke(original, translated);
            // The card is shown after the earlier handler has seen the translation, unless the
            // card is turned off.
            if (_settingsStore.Settings.TranslationCardEnabled) card.Show(original, translated);
        };
        var wordAndSentence = _readingSession.OnWordAndSentence;
        _readingSession.OnWordAndSentence = (word, sentence) =>
        {
            wordAndSentence?.Invoke(word, sentence);
            // Word and sentence positions are forwarded to the card controller on every highlight
            // step.
            card.WordSpoken(word, sentence, _readingTextNow);
        };
        _translationSettingsObservation = _settingsStore.Observe(settings =>
        {
            if (settings.TranslationCardEnabled)
            {
                // Re-showing the same model redraws the open card from the current settings.
                if (_translationCardWindow is { } existing) existing.ShowModel(existing.Model);
            }
            else
            {
                // Disabling the feature closes both any pending card in the controller and the
                // open window.
                card.Dismiss(stopRead: false);
                CloseTranslationCardWindow();
            }
        });
    }

    private void CloseTranslationCardWindow()
    {
        // The field is cleared before Close, so it never points at a closing window.
        var window = _translationCardWindow;
        _translationCardWindow = null;
        window?.Close();
    }

    private void ShutDownTranslationCard()
    {
        _translationCard?.Dismiss(stopRead: true);
        _translationSettingsObservation?.Dispose();
    }
    #endregion

    /// <summary>
    /// Opens the shared floater for a per-read card and hands it back.
    /// </summary>
    private SummaryCardWindow ShowTextCard(TextCardModel model, Action? readAloud, Action close)
    {
        // Typography is a function, so the card reads font and highlight colour from live settings
        // whenever it asks.
        var card = new SummaryCardWindow(model,
            look: () =>
            {
                var live = _settingsStore.Settings;
                return (live.ReadingPaneFontName, live.ReadingPaneFontSize, live.HighlightColorHex);
            },
            toolbar: CardToolbarState);
        card.OnToolbarAction = (action, font) => ApplyCardToolbarAction(action, font);
        card.OnReadAloud = readAloud;
        card.OnCopy = text =>
        {
            try { System.Windows.Clipboard.SetText(text); _statusHud.ShowTransient(Loc.L("Copied."), TimeSpan.FromSeconds(2)); }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException or InvalidOperationException)
            { Diagnostics.Log("[card] could not copy: " + ex.Message); }
        };
        card.OnCloseRequested = close;
        // Every move is remembered as the window's top-left, which includes the shadow margin.
        card.LocationChanged += (_, _) => _summaryCardPlace = new Point(card.Left, card.Top);
        // Shown before measuring, because ActualWidth and ActualHeight are only known once the
        // window has been laid out.
        card.Show();
        // The window extends the shadow margin beyond the visible card on each side; the saved
        // place is shifted by the margin into visible-card coordinates and shifted back when
        // applied. With a margin of 16 and a saved window at (100, 50), the card checked is at
        // (116, 66).
        double margin = KrFloatingSurface.ShadowMargin;
        // Kept screens back the remembered-place check, so a card dragged off a screen that has
        // since changed opens top-centre of the current display, not nowhere.
        var size = (card.ActualWidth - 2 * margin, card.ActualHeight - 2 * margin);
        // The first card of the session has no saved place, so it opens top-centre.
        var position = _summaryCardPlace is { } p ? ((double, double)?)(p.X + margin, p.Y + margin) : null;
        (double Left, double Top)? restored = TextCardPlacement.SavedTopLeft(position, size, ScreensInWindowUnits());
        if (restored is { } saved)
        {
            card.Left = saved.Left - margin;
            card.Top = saved.Top - margin;
        }
        else card.PlaceTopCentre();
        return card;
    }

    /// <summary>
    /// The monitors in the same logical units the window's layout lives in. Screens report
    /// physical pixels where the window measures in DIPs, and the work area is the rectangle
    /// a window may sit in: clear of the taskbar.
    /// </summary>
    private static IEnumerable<RectD> ScreensInWindowUnits()
    {
        var primary = System.Windows.Forms.Screen.PrimaryScreen;
        // One scale taken from the primary screen is applied to every monitor. For example, a
        // 2560-pixel primary that WPF reports as 1706.67 DIPs gives 0.667, so a 1920-pixel work
        // area becomes 1280. With no primary or a zero width the scale is 1.
        double scale = primary is { Bounds.Width: > 0 }
            ? SystemParameters.PrimaryScreenWidth / primary.Bounds.Width
            : 1.0;
        return System.Windows.Forms.Screen.AllScreens.Select(s => new RectD(
            s.WorkingArea.X * scale, s.WorkingArea.Y * scale,
            s.WorkingArea.Width * scale, s.WorkingArea.Height * scale));
    }

    /// <summary>
    /// The toolbar state also carries whether the dyslexia reading (DyslexiaPane) is entitled.
    /// </summary>
    private ReadingPaneToolbarState CardToolbarState() => ReadingPaneToolbarState.From(
        _settingsStore.Settings,
        _license.IsEntitled(PremiumFeature.DyslexiaPane));

    private void ApplyCardToolbarAction(ReadingPaneAction action, string font)
        => _settingsStore.Mutate(s => ReadingPage.Apply(s, action, font));

    // --- Premium ---

    // --- Trial and the subscription wall ---

    private void ReloadLicence()
    {
        // Both fingerprints are taken before the reload and compared after it: a plan change
        // resets the trial counters, and an entitlement change redraws settings locks.
        var plan = PlanFingerprint();
        var entitlement = EntitlementFingerprint();
        _licenseService.Reload();
        // The lapse timer is re-armed on every reload from the newly loaded licence.
        ArmLicenceLapse(_licenseService.TimeUntilLapse());
        PlanSignal.Shared.NotePlan(_licenseService.EntitledPlan);

        if (PlanFingerprint() != plan) _trialCounts.Reset();
        if (EntitlementFingerprint() != entitlement) RedrawSettingsLocks();
        RefreshTrialStatus();
    }

    // The fingerprints cover everything IsEntitled can currently answer for, so extending the
    // entitlement to a new feature is picked up here without the watcher learning its name.

    private string PlanFingerprint()
        => $"{_license.Status.State}:" + string.Concat(FeatureTrials.Features.Select(f => _license.IsEntitled(f) ? '1' : '0'));

    /// <summary>
    /// For example, Pro with every feature entitled gives "1" followed by one "1" per
    /// PremiumFeature value.
    /// </summary>
    private string EntitlementFingerprint()
        => (_license.IsPro ? "1" : "0") +
           string.Concat(Enum.GetValues<PremiumFeature>().Select(f => _license.IsEntitled(f) ? '1' : '0'));

    private void RedrawSettingsLocks()
    {
        _settingsWindow?.ReloadIfStale();
        _mainSettings?.ReloadIfStale();
    }

    // A dispatcher timer cannot wait arbitrarily long, so a distant lapse is a chain of capped
    // waits, and only the last one re-checks the entitlement.
    private void ArmLicenceLapse(TimeSpan? untilLapse)
    {
        _lapseTimer?.Stop();
        // A null wait means no lapse is due; the timer stays stopped.
        if (untilLapse is not { } wait) return;
        wait += TimeSpan.FromSeconds(1); // edges bias a second late
        // The Tag records whether this interval reaches the actual lapse (true) or is only an
        // intermediate capped hop (false).
        bool deadline = wait <= LongestLapseWait;
        if (!deadline) wait = LongestLapseWait;
        if (_lapseTimer == null)
        {
            // The timer is created once and reused, so re-arming never stacks Tick handlers.
            _lapseTimer = new DispatcherTimer(DispatcherPriority.Normal);
            _lapseTimer.Tick += (_, _) => OnLapseTimer();
        }
        _lapseTimer.Interval = wait;
        _lapseTimer.Tag = deadline;
        _lapseTimer.Start();
    }

    private void OnLapseTimer()
    {
        _lapseTimer?.Stop();
        // An intermediate hop just re-arms from a fresh time-until-lapse, which may have moved if
        // the licence was reloaded.
        if (_lapseTimer?.Tag is false)
        {
            ArmLicenceLapse(_licenseService.TimeUntilLapse());
            return;
        }
        Diagnostics.Log("[entitlement] the licence's paid-through time has come; re-checking.");
        RevalidateEntitlement(EntitlementRefreshPolicy.Reason.LifecycleChange);
        // After revalidation, a gate that now refuses stops reading and closes the audiobook
        // players.
        if (!_gate.IsAllowed)
        {
            _readingSession.Stop();
            CloseAudiobookPlayers();
        }
    }

    // Once per trial, and only while online: opens the plans page after the trial has ended.
    private void OpenPlansPageAtTrialEndOnce()
    {
        var snapshot = _cloudAccount.State.Current;
        string? lastNoticed;
        // Any failure reading the stored marker skips the page rather than risk opening it twice.
        try { lastNoticed = _secrets.Get("LorvoLix.TrialEndNoticed"); }
        catch (Exception) { return; }
        if (!FreeTrial.ShouldOpenPlansPage(snapshot.TrialEndsAt, DateTimeOffset.UtcNow,
                _gate.IsAllowed, lastNoticed)) return;
        // Going offline returns before the marker is written, so a later call can still open the
        // page.
        if (!_connectivity.IsOnline) return;
        // Claim the clock first: a failed launch loses one page, while a launch that
        // happens twice would break "once per trial".
        try { _secrets.Set(FreeTrial.FormatEndsAt(snapshot.TrialEndsAt!.Value), "LorvoLix.TrialEndNoticed"); }
        catch (Exception) { return; }
        Diagnostics.Log("[trial] the trial has ended; opening the plans page.");
        PlansPage.Open(CloudConfig.TrialEndedPricingUrl, "subscription");
    }

    private void RefreshTrialStatus()
    {
        var snapshot = _cloudAccount.State.Current;
        var now = DateTimeOffset.UtcNow;
        // The tray line appears only during an active trial while the gate allows; otherwise null
        // clears it.
        _tray.SetTrialStatus(
            snapshot.IsTrialActive(now) && _gate.IsAllowed
                ? FreeTrial.ShortLine(snapshot.TrialEndsAt!.Value, now)
                : null);
    }

    /// <summary>
    /// The wall behind the subscription message: pick its face and, if the account may still
    /// have a trial, look up the offer.
    /// </summary>
    private void ConfigureWall(SubscriptionWallWindow wall)
    {
        ApplyWallKind(wall);

        // Worth one live look, so a fresh install does not wait on the next refresh to be
        // offered the trial. At most once per offer-check interval.

        var snapshot = _cloudAccount.State.Current;
        // No lookup when a trial already exists, was used on this machine, or was refused.
        if (snapshot.TrialEndsAt is not null || snapshot.TrialUsedHere || snapshot.TrialRefusal is not null) return;
        var now = DateTimeOffset.UtcNow;
        // Throttled to one look per offer-check interval; a clock that moved backwards gives a
        // negative gap and lets the check run.
        if (_lastTrialOfferCheck is { } last && now - last >= TimeSpan.Zero && now - last < TrialOfferInterval) return;
        _lastTrialOfferCheck = now;
        // The lookup runs off the UI thread; a failure is logged and the wall is still refreshed
        // on the dispatcher if it is visible.
        _ = Threading_Tasks.Task.Run(async () =>
        {
            try { await _cloudAccount.RefreshTrialOfferAsync().ConfigureAwait(false); }
            catch (Exception ex) { Diagnostics.Log("[trial] offer check failed: " + ex.Message); }
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                if (_wall is { IsVisible: true } open) ApplyWallKind(open);
            });
        });
    }

    // Anything that changed the offer or the trial rights: another machine, the background
    // refresh, a response from our own calls.
    private void OnAccountStateChanged()
    {
        // Trial counters follow the account first, then the open wall and the tray line are
        // redrawn from the same snapshot.
        FollowTrialCountsAccount();
        if (_wall is { IsVisible: true } wall) ApplyWallKind(wall);
        RefreshTrialStatus();
    }

    private void ApplyWallKind(SubscriptionWallWindow wall)
    {
        var snapshot = _cloudAccount.State.Current;
        var kind = FreeTrial.ChooseWall(snapshot.TrialEndsAt, snapshot.TrialOffered, snapshot.TrialUsedHere, snapshot.TrialRefusal,
            resolved: snapshot.IsSignedIn is false || snapshot.ActivationAnswered);
        var note = kind is SubscriptionWallKind.TridentSubscriptionRequired ? FreeTrial.RefusalNote(snapshot.TrialRefusal) : null;
        // With no refusal reason but an offer that was already used on this machine, the note
        // falls back to the build-used wording.
        if (kind is SubscriptionWallKind.TridentSubscriptionRequired && note == null && snapshot.TrialOffered && snapshot.TrialUsedHere)
            note = FreeTrial.RefusalNote(TrialRefusal.BuildUsed);
        var face = FreeTrial.ChooseFace(kind, snapshot.IsSignedIn, snapshot.TrialRefusal);
        wall.Configure(face, kind == SubscriptionWallKind.TridentSubscriptionRequiredTrialAvailable, _cloudAccount.LastTrialOffer,
                       note, signedIn: snapshot.IsSignedIn);
    }

    /// <summary>
    /// async void, so every exception is caught inside; the wall is redrawn whether sign-out
    /// succeeded or not.
    /// </summary>
    private async void SignOutFromWall()
    {
        try { await _cloudAccount.SignOutAsync(); }
        catch (Exception ex) { Diagnostics.Log("[account] sign-out from the wall failed: " + ex.Message); }
        if (_wall is { IsVisible: true } wall) ApplyWallKind(wall);
    }

    // An immediate activation, so a subscription bought while the wall was up is noticed now
    // rather than at the next refresh.
    private async Threading_Tasks.Task<bool> CheckSubscriptionAgainAsync()
    {
        try
        {
            await _cloudAccount.ActivateAsync(ActivationTrigger.LaunchFollowUp);
            // The balance refresh is not awaited.
            _ = _cloudAccount.RefreshBalanceAsync();
        }
        catch (Exception ex) { Diagnostics.Log("[trial] check again: " + ex.Message); }
        // The entitlement is reloaded even when activation failed, and the result reflects
        // whatever the gate allows afterwards.
        ReloadEntitlement();
        return _gate.IsAllowed;
    }

    #region Updates

    // With the update service unavailable there are no checks at all.
    private void StartUpdates()
    {
        Diagnostics.Log($"[update] running build {UpdateService.Current}");
        // The tray learns whether updates exist before the early return, so it can reflect an
        // unavailable service.
        _tray.SetUpdatesAvailable(_updates.IsAvailable);
        if (!_updates.IsAvailable)
        {
            Diagnostics.Log($"[update] disabled: {_updates.Unavailable}");
            return;
        }

        _updates.CleanUpAfterInstall();
        if (_updates.WhatsNew() is { } note)
        {
            // The note is forgotten before the window shows, so it appears on one launch only.
            _updates.ForgetWhatsNew();
            Diagnostics.Log($"[update] first launch after installing {note.Version}");
            WhatsNewWindow.Show(message: null, note);
        }

        // The scheduler reads and writes the last check through the settings store and asks
        // whether a check is in flight and whether a read is running before raising an offer.
        _updateScheduler = new UpdateScheduler(
            check: (last, force) => _updates.CheckAsync(last, force),
            lastCheck: () => _settingsStore.Settings.LastUpdateCheck,
            recordCheck: attemptedAt => _settingsStore.Mutate(s => s.LastUpdateCheck = attemptedAt),
            enabled: () => _settingsStore.Settings.AutomaticUpdateChecks,
            isReading: () => _readingSession.IsReading,
            offer: manifest => OfferAsync(manifest, false),
            otherCheckRunning: () => _updateCheckInFlight,
            log: Diagnostics.Log);
        // Background priority keeps checks behind input and rendering.
        _updateTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = UpdateScheduler.TickInterval };
        _updateTimer.Tick += (_, _) => TickUpdates();
        _updateTimer.Start();
        // One tick runs immediately, so the first check does not wait a full interval.
        TickUpdates();
    }

    private void TickUpdates()
    {
        // Null before StartUpdates or when updates are unavailable.
        if (_updateScheduler is null) return;
        _ = RunUpdateTaskAsync(_updateScheduler.TickAsync());
    }

    private void OnReadingStateChangedForUpdates()
    {
        var scheduler = _updateScheduler;
        // Only a scheduler holding something while reading has work to do; it runs through the
        // dispatcher.
        if (scheduler?.Held is null) return;
        Application.Current?.Dispatcher.BeginInvoke(() => RunUpdateTaskAsync(scheduler.ReadingStateChangedAsync()));
    }

    /// <summary>
    /// Wraps discarded tasks so any exception they throw is logged instead of going unobserved.
    /// </summary>
    private static async Threading_Tasks.Task RunUpdateTaskAsync(Threading_Tasks.Task work)
    {
        try { await work; }
        catch (Exception ex) { Diagnostics.Log("[update] scheduled check threw: " + ex); }
    }

    private void StopUpdateWork()
    {
        // Stops future ticks and cancels any download in progress.
        _updateTimer?.Stop();
        _downloadCancellation?.Cancel();
    }
    #endregion
}
