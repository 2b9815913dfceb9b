/*
 * Wires the premium AI features, proofreading and summarizing, and word-by-word highlighting of a
 * selection into the reading session. Each request arrives from the tray or a hotkey and passes
 * through the same steps in order: a re-entry guard, a subscription check, reading the selection,
 * AI consent, and a feature gate that lets either the plan or a trial through. Only then does it
 * reach a controller that is created lazily and cached. Every entitlement recheck funnels through
 * one method that hands back the running check. Selection highlighting stamps each word-walk run
 * with a generation and a reading id, and drops its worker-thread callbacks once that run stops
 * being current. Several reading-session callbacks are chained by capturing the previous delegate,
 * so the order of the Wire calls decides the order in which the handlers run.
 */
using System;
using System.Net.Http;
using Microsoft.Win32;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using LorvoLix.App.Dictation;
using LorvoLix.App.Platform;
using LorvoLix.App.UI;
using LorvoLix.App.UI.Proofread;
using LorvoLix.Core.Ai;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Dictation;
using LorvoLix.Core.History;
using LorvoLix.Core.Highlight;
using LorvoLix.Core.Licensing;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Models;
using LorvoLix.Core.Reader;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Summary;
using LorvoLix.Core.Telemetry;
using LorvoLix.Core.Tour;
using LorvoLix.Core.Tts;
using LorvoLix.Core.Tts.Cloud;
using LorvoLix.Core.Tts.Local;

namespace LorvoLix.App;

public sealed partial class AppCoordinator
{
    void OnMainSettingsPageBuilt(SettingsPages pages, SettingsSection section)
    {
        // The flag is set only on the first build of the About section, so later builds skip the
        // Mutate call entirely.
        if (section == SettingsSection.About && !_settingsStore.Settings.TelemetryDisclosureShown)
            _settingsStore.Mutate(settings => settings.TelemetryDisclosureShown = true);
        // The account refresh runs in the background, so building the page does not wait on it.
        if (section == SettingsSection.Account) pages.RefreshAccountInBackground();
    }

    void OpenSettingsPane(SettingsPane pane)
    {
        // The settings window is opened first, so the pane switch has a window to act on; the
        // null-conditional covers the case where opening produced none.
        OpenSettings();
        _settingsWindow?.ShowPane(pane);
    }

    /// <summary>
    /// Built on first use and cached in _featureGates. Every dependency is a delegate, so each one
    /// reads the license, the session and the HUD as they stand when the gate is consulted, not as
    /// they stood when the gate was created.
    /// </summary>
    FeatureGatekeeper FeatureGates => _featureGates ??= new FeatureGatekeeper(
        isEntitled: feature => _license.IsEntitled(feature),
        trials: new FeatureTrialsClient(_trialCounts,
            accessToken: ct => _cloudSession.ValidAccessTokenAsync(ct)),
        flash: (message, lifetime) => _statusHud.ShowTransient(message, lifetime),
        present: LockCard.Ask,
        openPlans: feature => PlansPage.OpenUpgrade(
            PremiumFeatureCopy.RequiredPlan(feature), area: "subscription"),
        // The account that just started a feature's trial may be a different one than
        // launched the app — a link opened, a window signed in — and the trial count is
        // per account, so recount to match the work rather than the launch.
        account: () => _cloudSession.CurrentUserId,
        refreshEntitlement: RefreshEntitlementForPlanChange,
        busy: on =>
        {
            // The handle of the notice is kept so that the matching off call targets exactly this
            // notice, through HideIfStillShowing.
            if (on)
                _planCheckNotice = _statusHud.Show(Loc.L("Checking your plan…"));
            else if (_planCheckNotice is { } notice)
            {
                _statusHud.HideIfStillShowing(notice);
                // Clearing the handle makes a repeated off call do nothing.
                _planCheckNotice = null;
            }
        });

    void OnCameBackToApp()
    {
        // A check runs only when the policy ties this return to a recent opening of the plans page
        // at PlansPage.LastOpened; any other switch back to the app costs nothing.
        if (!EntitlementRefreshPolicy.AwaitsCheckoutReturn(PlansPage.LastOpened, DateTimeOffset.UtcNow))
            return;
        RefreshEntitlementForPlanChange();
    }

    /// <summary>
    /// The one way the app re-checks what the account may use, for every way endpoints
    /// may have drifted: a Paddle return, a panel handed back to the window, the window
    /// reaching Account or Plans, all of which come through here. The returned task is
    /// the one that did the checking — a caller that needs a ruling should wait on it
    /// rather than read the state, because a check already running answers to its start,
    /// not to whatever the plan is when it ends.
    /// </summary>
    Task? RefreshEntitlementForPlanChange()
    {
        // The revalidation either starts a check or leaves one that is already running. The task
        // is handed back only while _isRefreshingEntitlement is still set, so null tells the
        // caller that no check is in flight after this call.
        RevalidateEntitlement(EntitlementRefreshPolicy.Reason.PlanChanged);
        return _isRefreshingEntitlement ? _entitlementRefreshTask : null;
    }

    void OnSettingsSectionShown(SettingsSection section)
    {
        // Both the Account and the Plans section show plan state, so opening either one triggers a
        // recheck.
        if (section is SettingsSection.Account or SettingsSection.Plans)
            RefreshEntitlementForPlanChange();
    }

    void InstallPlanSignals()
    {
        // UI work is posted to the WPF dispatcher with BeginInvoke, so it never runs inline. With
        // no current Application, the null-conditional silently drops the action.
        PlanSignal.Shared.Install(
            plan: _licenseService.EntitledPlan,
            onRefresh: () => RefreshEntitlementForPlanChange(),
            post: action => System.Windows.Application.Current?.Dispatcher.BeginInvoke(action));

        // A premium FEATURE is served only to the plan that has it, and that is entitlement,
        // not login: a signed-in Light ("Subscribe") account may not use Proofread. But the
        // Plans page is the window for SEEING the being subscribed — it shows on an "account",
        // and renders its own "subscribed to …" row otherwise (Bug 335) — so it asks about
        // the PLAN, not the features: a subscribed device key serves every explanation, and
        // a signed-in Light account serves the plan it never bought. One rule, three
        // questions.
        PlansPage.CurrentSubscription = () => CloudConfig.SubscribedPlan(
            _cloudSession.IsSignedIn, _license.IsPro, _cloudAccount.State.Current.IsTrialActive(DateTimeOffset.UtcNow),
            LicensedPlan ?? _cloudAccount.State.Current.Plan);
    }

    /// <summary>
    /// Null when the license service reports no plan; in that case CurrentSubscription falls back
    /// to the cloud account's own plan.
    /// </summary>
    string? LicensedPlan => _licenseService.EntitledPlan;

    // The feature-trial count and every replayable upgrade in it belong to the ACCOUNT, so
    // follow it: signing in, out, or to another account all recount.
    void FollowTrialCountsAccount()
    {
        _trialCounts.UseAccount(_cloudSession.CurrentUserId);
    }

    void PrewarmCloudVoice()
    {
        // The field is copied to a local, so the null check and the background task both use the
        // same proxy even if the field changes later.
        var proxy = _proxyClient;
        // Only the two cloud engine kinds have anything to prewarm; every other engine returns
        // here.
        if (proxy is null ||
            _settingsStore.Settings.TtsEngine is not (TtsEngineKind.SmartCognitive or TtsEngineKind.CognitiveOnline))
            return;

        // Prewarming only pays off when the router will wait for the network on the next read, so
        // in every other case it is skipped.
        if (!_router.WillWaitForNetwork)
            return;

        // Fire-and-forget on the thread pool. The returned task is discarded, so nothing here
        // observes a failure from PrewarmAsync.
        _ = Task.Run(() => proxy.PrewarmAsync());
    }

    void PrewarmLocalVoice()
    {
        // Does nothing when no local voice exists; otherwise it warms the engine that the router
        // will use for the next read.
        _localVoice?.Engine.PrewarmFor(_router.NextReadEngine);
    }

    // ---------- Proofread: tray entry, hotkey, practice box, diagnostics ----------

    void WireProofread()
    {
        // The tray and the hotkey share one handler, so both entry points go through the same
        // guard and checks.
        _tray.OnProofread = HandleProofread;
        _hotkeys.OnProofread = HandleProofread;

        // Shows the current hotkey now; the observation below keeps the hint in step with later
        // changes, and it is held in a field so it can be disposed.
        _tray.SetProofreadHint(_settingsStore.Settings.ProofreadHotkey);
        _proofreadSettingsObservation = _settingsStore.Observe(s => _tray.SetProofreadHint(s.ProofreadHotkey));
    }

    /// <summary>
    /// Created on first access and cached, so WithTourReport attaches its handlers exactly once.
    /// The proofread call is bound to the session's token source and the shared trial counts.
    /// </summary>
    LorvoLix.App.UI.Proofread.ProofreadController Proofreader => _proofreadController ??= WithTourReport(new ProofreadController(
        new LorvoLix.Core.Proofread.ProofreadClient(ct => _cloudSession.ValidAccessTokenAsync(ct), trialCounts: _trialCounts).ProofreadAsync,
        dictionary: () =>
        {
            // Creating the dictionary is tried at most once. The flag is set before TryCreate, so
            // a failed attempt that returns null is not retried on every lookup.
            if (!_proofreadDictionaryTried)
            {
                _proofreadDictionaryTried = true;
                _proofreadDictionary = ProofreadDictionary.TryCreate();
            }

            // Hands over the dictionary's IsKnown as a delegate, or null when no dictionary
            // exists, so the controller can run without one.
            return _proofreadDictionary is { } dictionary ? dictionary.IsKnown : null;
        },
        replace: SelectionReplacer.ReplaceAsync,
        speak: SpeakProofread,
        copy: CopyProofread,
        flash: message => _statusHud.ShowTransient(message, TimeSpan.FromSeconds(4)),
        status: message =>
        {
            // A null message clears the progress display, and any text replaces it.
            if (message is null)
                _statusHud.Hide();
            else
                _statusHud.Show(message);
        },
        onBalance: balance =>
        {
            // Balance changes are forwarded only while DevServerUrl is null, so a development
            // server's balances never reach the account display.
            if (AiEndpoint.DevServerUrl is null)
                OnBalanceChanged(balance);
        },
        askLong: LongProofreadConfirmation.Ask,
        credit: () =>
        {
            // Reads the account state at the moment of the call, so the confirmation weighs the
            // latest allotment and credits.
            var account = _cloudAccount.State.Current;
            return (account.MonthlyAllotment, account.Balance.Credits);
        }));

    LorvoLix.App.UI.Proofread.ProofreadController WithTourReport(LorvoLix.App.UI.Proofread.ProofreadController controller)
    {
        // The onboarding window does not track the app's foreground, so focus on its own
        // is a wrong steer — tell it the question is in front of the user.
        controller.Shown += () => _tourWindow?.Post(LorvoLix.Core.Tour.TourEvent.QuestionShown);
        // A plan that does not include the feature is not an error to show — the panel
        // opens to that feature's plans, the proper head and its included trial.
        controller.PlanRequired += refusal => FeatureGates.ShowRefusal(refusal, PremiumFeature.Proofread);
        // Returns the same instance, so the lazy initializer above caches the controller with its
        // handlers already attached.
        return controller;
    }

    async void HandleProofread()
    {
        // Enter returns null while another proofread holds the guard. The using declaration
        // releases the guard when the method ends, including after its awaits.
        using var once = ActionGuard.Enter("proofread");
        // A second press during a running proofread is ignored without any message.
        if (once is null)
            return;

        // Proofread is a feature of the premium; it cannot run for anyone else, on either
        // path — the practice sentence included.
        if (!RequireSubscription(force: true))
            return;

        // Inside the setup's practice box the selection belongs to that box.
        if (_tourWindow?.PracticeSelection() is { } practice)
        {
            // The practice box supplies its own target, so any answer goes back into that box and
            // not into another app.
            var practiceTarget = _tourWindow.ProofreadTarget();
            if (string.IsNullOrWhiteSpace(practice))
            {
                _statusHud.ShowTransient(Loc.L("Nothing selected. Select text with the mouse first."),
                    TimeSpan.FromSeconds(3));
                return;
            }

            // A canned sentence is answered locally and spends no credit, so it needs none
            // of the real feature's conditions.
            if (TourSamples.CannedProofread(practice) is null)
            {
                if (!AiConsentDialog.Ensure(_settingsStore))
                    return;
                // WithFeatureAsync yields null when neither the plan nor a trial allows the
                // feature. ConfigureAwait(true) keeps the continuation on the UI thread, which the
                // status HUD and the controller need.
                if (await FeatureGates.WithFeatureAsync(PremiumFeature.Proofread).ConfigureAwait(true) is null)
                    return;
            }

            // CannedProofread is evaluated again here only to tag the telemetry with whether the
            // answer came from a canned sample.
            _telemetry.Capture("proofread_requested",
                FeatureTelemetry.Proofread(practice.Length, practice: TourSamples.CannedProofread(practice) is not null));
            // The method returns after the practice path, so a practice selection never falls
            // through to the routes that read other apps.
            await Proofreader.ProofreadAsync(practice, replaceLocally: practiceTarget).ConfigureAwait(true);
            return;
        }

        // Our own window owns the foreground also when the USER's text is in it — the
        // Settings text boxes, the history window — and none of the routes below can read
        // what it shows: the UI-automation route raises its own found, feedback-loop
        // guarded copy of our own text, and anything it finds is handed to Replace, which
        // would overwrite the selection of OUR window with the answer.
        // This window's TextBox answers the System.Windows route, so
        // ask it first — unless the selection is the proofread card's own text, which is
        // a different right question answered further down.
        var own = _tray.OwnWindow();
        // The proofread card's own window is excluded here, so a selection inside the card
        // continues to the general routes below.
        if (!Proofreader.IsCardWindow(own) &&
            OwnWindowSelection.In(own) is { } inOwnUi)
        {
            // A text box that reports no selection is one that cannot report one: better
            // no answer than our whole window.
            if (inOwnUi.Text is not { } inOwn)
            {
                // A null Text means the box cannot report its selection at all, which is a
                // different case from an empty selection.
                _statusHud.ShowTransient(
                    Loc.L("Proofreading works in other apps. Select text there, then try again."),
                    TimeSpan.FromSeconds(4));
                return;
            }

            if (string.IsNullOrWhiteSpace(inOwn))
            {
                _statusHud.ShowTransient(Loc.L("Nothing selected. Select text with the mouse first."),
                    TimeSpan.FromSeconds(3));
                return;
            }

            // The same consent and gate checks as the main route apply; only the way the result is
            // delivered differs.
            Diagnostics.Log("[proofread] the selection is in our own window: read there, Copy instead of Replace");
            if (!AiConsentDialog.Ensure(_settingsStore))
                return;
            if (await FeatureGates.WithFeatureAsync(PremiumFeature.Proofread).ConfigureAwait(true) is null)
                return;
            _telemetry.Capture("proofread_requested", FeatureTelemetry.Proofread(inOwn.Length, practice: false));
            // With copyOnly set, the chosen answer is copied to the clipboard rather than
            // written into our own window.
            await Proofreader.ProofreadAsync(inOwn, copyOnly: true).ConfigureAwait(true);
            return;
        }

        // The hotkey is ctrl+alt+<letter> and this action takes no argument: its
        // modifiers are normally still down when it fires. Run while that is so, the
        // foreground app is handed a ctrl+alt+<TEXT> shortcut and Firefox opens its
        // Bookmarks Manager. UI
        // Automation does not look at the keyboard, but the caret-move fallbacks below
        // act on the keys as they are: wait until they are released rather than press
        // shift+ctrl+left into a ctrl+<T> the foreground app is reading.
        await SelectionReader.WaitForModifiersReleasedAsync(TimeSpan.FromSeconds(1));

        // Read the user's OWN window, not the foreground: with one of our own windows
        // up — the translation card, the setup's practice box — that window owns the
        // foreground, and its selection is our own text: in the converted publication
        // Proofread replaced the selected words with our reply and then drew that
        // fetched replacement in our own window instead of typing it into the app the
        // user is in.
        var source = _tray.UserWindow();
        // IntPtr.Zero means no user window is known, and the read then acts on whatever is in the
        // foreground. Otherwise that window is activated, and the 150 ms pause gives focus time to
        // arrive before the selection is read.
        if (source != IntPtr.Zero && FloatingNative.Foreground() != source)
        {
            FloatingNative.Activate(source);
            await Task.Delay(150);
        }

        // The UI Automation read comes first; the geometry read below is only a fallback when this
        // one finds nothing.
        var text = await SelectionReader.ReadSelectionAsync();

        // UI Automation does not see inside a <canvas> or an iframe, and it misses
        // sub-document selections outright. When text is still selected we can say
        // so from the pixels — that is what makes replacement work on those pages.
        if (string.IsNullOrWhiteSpace(text))
            text = (await SelectionGeometry.CurrentSelectionAsync())?.Text;

        // Both readers came back empty or whitespace-only, so there is nothing to proofread.
        if (string.IsNullOrWhiteSpace(text))
        {
            _statusHud.ShowTransient(Loc.L("Nothing selected. Select text with the mouse first."),
                TimeSpan.FromSeconds(3));
            return;
        }

        // This is the text we will put back when the user asks for a replacement: knowing
        // the SELECTION, not only a handle to it, is what lets Proofread divert the
        // collapse of the selection both readers leave behind to the foreground app —
        // once until the user's next selection, not once per bubble — and keep the
        // window to its placements.
        var replaceTarget = SelectionReplacer.Capture(source, text);

        // Consent comes first, before any network call.
        if (!AiConsentDialog.Ensure(_settingsStore))
            return;

        // Proofread is premium: without the plan, its trial decides.
        if (await FeatureGates.WithFeatureAsync(PremiumFeature.Proofread).ConfigureAwait(true) is null)
            return;

        // Telemetry records only the length of the text, never the text itself.
        _telemetry.Capture("proofread_requested", FeatureTelemetry.Proofread(text.Length, practice: false));
        // The captured target travels with the text, so a replacement is written back to the
        // selection that was read.
        await Proofreader.ProofreadAsync(text, replaceTarget).ConfigureAwait(true);
    }

    /// <summary>Speaks a chosen replacement aloud.</summary>
    void SpeakProofread(string text)
    {
        // It plays over the open reading, so the open document is dropped first.
        DropOpenDocument();
        // A false result means reading is not allowed right now, and in that case nothing is
        // spoken.
        if (!BeginReadIfAllowed("text")) return;

        // The flag is true only during the synchronous ReadText call, so only code that runs
        // inside that call sees the pane forced.
        _pendingPaneForce = true;
        _readingSession.ReadText(text);
        _pendingPaneForce = false;
    }

    /// <summary>Copies a chosen replacement to the clipboard.</summary>
    static void CopyProofread(string text)
    {
        try
        {
            // The text is placed on the system clipboard through WPF.
            System.Windows.Clipboard.SetText(text);
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException or InvalidOperationException)
        {
            // The shared clipboard being transiently busy (another app holds it open) must
            // not take the feature down; the card still shows the text.
            Diagnostics.Log($"[proofread] could not copy: {ex.Message}");
        }
    }

    // ---------- Selection highlight: mark each selected word as it is spoken ----------

    void WireSelectionHighlight()
    {
        // Chained: the selection walk is stopped first, then any earlier handler runs, so a new
        // reading never inherits the last run's marks.
        var previous = _readingSession.OnNewReading;
        _readingSession.OnNewReading = () =>
        {
            StopSelectionWalk();
            previous?.Invoke();
        };

        // Assigned rather than chained, so this replaces any earlier word-spoken handler.
        _readingSession.OnSelectionWordSpoken = walked =>
        {
            var run = _selectionRun;
            // The run is read into a local once, and it is measured only while it is on screen and
            // still current.
            if (run is { OnScreen: true } && IsCurrent(run))
                run.Job.Measure(walked);
        };

        // Stop from the tray, or any state change that ends the reading, must clear the walk too.
        var stateChanged = _readingSession.OnStateChanged;
        // Chained after the earlier handler. The walk is stopped whenever the state change leaves
        // the session not reading.
        _readingSession.OnStateChanged = () =>
        {
            stateChanged?.Invoke();
            if (!_readingSession.IsReading) StopSelectionWalk();
        };
    }

    void StopSelectionWalk()
    {
        // The job is stopped before the reference is dropped, so its worker does not keep running
        // unreachable.
        _selectionRun?.Job.Stop();
        _selectionRun = null;
    }

    /// <summary>Is this run still the one behind the current reading?</summary>
    bool IsCurrent(SelectionRun run) =>
        ReferenceEquals(run, _selectionRun) &&
        run.Generation == _readGeneration &&
        run.ReadingId == _readingSession.ReadingId &&
        _readingSession.IsReading;

    /// <summary>
    /// Starts a walk over the selected words, waits for its first answer, and then decides whether
    /// the reading paints boxes over the selection or moves to the pane. The generation passed in,
    /// together with the reading id, lets later callbacks recognise a stale run.
    /// </summary>
    async Task AttachSelectionBoxesAsync(SelectionGeometry.Result selected, int generation)
    {
        // Only one run exists at a time, so any previous walk is stopped before the new one
        // starts.
        StopSelectionWalk();

        var run = new SelectionRun(SelectionGeometry.StartWalk(selected), selected.Text,
            generation, _readingSession.ReadingId);
        // The run becomes current before its callbacks are set, so IsCurrent is true for it from
        // the first snapshot onward.
        _selectionRun = run;

        run.Job.OnSnapshot = _ => QueueSelectionRedraw(run);
        // Measurements arrive off the UI thread and are marshalled to the dispatcher before Follow
        // touches the tracker and the session.
        run.Job.OnMeasured = measurement =>
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => Follow(run, measurement)));

        try
        {
            // The reading may have changed during the await, so a run that is no longer current is
            // stopped and left without drawing anything.
            await run.Job.AnswerAsync(null);
            if (!IsCurrent(run)) { run.Job.Stop(); return; }

            var selectionWords = SelectionGeometry.ToScreen(run.Job.Current());

            // The one question with the one rule: does this read paint the selection,
            // or leave the document and the pane gleaming on the words spoken?
            var decision = SelectionHighlightPlan.Decide(run.Text, selectionWords.Walk);
            Diagnostics.Log($"[selection] highlight: {decision}");

            // Painted: the run goes on screen, and the session draws the tracker's placements for
            // this reading's id.
            if (decision.Route == SelectionHighlightRoute.Painted)
            {
                run.OnScreen = true;
                // AttachSelectionBoxes → BuildDocument restarts the pacing clock with the
                // estimate; marks already measured are drawn again, so nothing flashes.
                var placed = Placed(run);
                _readingSession.AttachSelectionBoxes(placed.Walk.Words, placed.DisplayId, run.ReadingId);
                // Fire-and-forget: the log of how the walk ended waits on its own, without holding
                // up the reading.
                _ = LogSelectionWalkEndAsync(run);
            }
            else
            {
                // Not painted: the reading simply leaves that document for the pane, like a
                // clipboard reading. The run is retired so no redraw paints a
                // leftover box back into our own window under the reading pane.
                StopSelectionWalk();
                // The pane is forced for this read. If the session is still preparing, the update
                // is left for later; otherwise the pane is refreshed with the last reading text
                // right away.
                _paneForcedForThisRead = true;
                if (!_readingSession.IsPreparing) UpdateReadingPane(_lastReadingText);
            }
        }
        catch (Exception ex)
        {
            // A walk that fails leaves a reading without selection marks.
            Diagnostics.Log($"[selection] highlight failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Snapshots arrive from the walk's worker thread; redraws are queued to the UI
    /// thread, one at a time, and dropped once the reading has moved on.
    /// </summary>
    void QueueSelectionRedraw(SelectionRun run)
    {
        // Exchange coalesces redraws: while one is queued, further snapshots return here. Three
        // snapshots in quick succession therefore give one redraw, which reads the latest walk
        // state.
        if (Interlocked.Exchange(ref run.RedrawQueued, 1) == 1) return;

        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            // The flag is reset before drawing, so a snapshot that arrives during this redraw
            // queues another one and is not lost.
            Volatile.Write(ref run.RedrawQueued, 0);
            // A run that is off screen or superseded is dropped without drawing.
            if (!run.OnScreen || !IsCurrent(run)) return;
            var placed = Placed(run);
            _readingSession.AttachSelectionBoxes(placed.Walk.Words, placed.DisplayId, run.ReadingId);
        }));
    }

    /// <summary>The walk's result with the tracker's placements marking it.</summary>
    static SelectionGeometry.WordBoxes Placed(SelectionRun run)
    {
        var walk = run.Job.Current();
        // A with-expression copy: the tracker's placements replace the words, and the tracker's
        // frame is used when it has one, otherwise the walk's frame.
        var result = walk with
        {
            Words = run.Tracker.Place(walk),
            Frame = run.Tracker.Frame ?? walk.Frame,
        };
        return SelectionGeometry.ToScreen(result);
    }

    /// <summary>The walk caught up with the voice: mark the word, keep the selection in view.</summary>
    void Follow(SelectionRun run, WordMeasurement measurement)
    {
        // Ignores measurements for runs that are hidden or superseded.
        if (!run.OnScreen || !IsCurrent(run)) return;
        var words = run.Job.Current().Words;
        // An index beyond the words the walk has so far is ignored, which keeps the indexing below
        // in range.
        if (measurement.Index >= words.Count) return;

        // Redraw only when the measurement changed where the tracker places the marks.
        if (run.Tracker.Measured(measurement.Index, words[measurement.Index].Bounds, measurement))
            QueueSelectionRedraw(run);
    }

    /// <summary>
    /// Logs how the walk ended — after the reader, because the two run at once.
    /// A walk still going after the patience is logged as the app not answering.
    /// </summary>
    static async Task LogSelectionWalkEndAsync(SelectionRun run)
    {
        try
        {
            // WaitAsync throws TimeoutException once WalkEndPatience has passed.
            // ConfigureAwait(false) is enough because the rest only writes to the log.
            await run.Job.Over.WaitAsync(WalkEndPatience).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            Diagnostics.Log($"[selection] word walk not over after {WalkEndPatience.TotalSeconds:0} s: the app is not answering");
            return;
        }

        // A stopped job is logged as stopped, whatever outcome the walk itself reports.
        var walk = run.Job.Current();
        Diagnostics.Log(
            $"[selection] word walk {(run.Job.IsStopped ? "stopped" : walk.Outcome.ToString())}: {walk.Words.Count} words in {walk.ElapsedMs} ms");
    }

    // ---------- AI summary and on-demand translation ----------

    void WireSummary()
    {
        // Chained: the count of readings started is raised before any earlier handler runs.
        var newReading = _readingSession.OnNewReading;
        _readingSession.OnNewReading = () =>
        {
            _readsStarted++;
            newReading?.Invoke();
        };

        var readingText = _readingSession.OnReadingText;
        _readingSession.OnReadingText = text =>
        {
            // Keeps the latest full reading text, so the word handler below can pass it to the
            // summarizer.
            _readingTextNow = text;
            readingText?.Invoke(text);
        };

        // Assigned rather than chained. A growing read updates the current text and tells the
        // history tracker, if one exists.
        _readingSession.OnReadingTextGrew = text =>
        {
            _readingTextNow = text;
            _historyTracker?.TextGrew(text);
        };

        var wordAndSentence = _readingSession.OnWordAndSentence;
        _readingSession.OnWordAndSentence = (word, sentence) =>
        {
            wordAndSentence?.Invoke(word, sentence);
            // The summarizer sees each spoken word after the earlier handler, together with the
            // full text as it stands now.
            _summarizer?.WordSpoken(word, sentence, _readingTextNow);
        };

        var client = new SummaryClient(ct => _cloudSession.ValidAccessTokenAsync(ct), trialCounts: _trialCounts);
        // The Speech bundle gives the summarizer the read count, start, append and end of a
        // growing read, a stop that acts only on growing reads, card replay, and an unconditional
        // stop.
        _summarizer = new SummaryController(client,
            new SummaryController.Speech(
                () => _readsStarted,
                text =>
                {
                    DropOpenDocument();
                    if (!BeginReadIfAllowed("text")) return;
                    // The open document is dropped and permission checked first, the same as every
                    // other reading started from this file.
                    _readingSession.BeginGrowingRead(text);
                },
                text => _readingSession.AppendToGrowingRead(text),
                () => _readingSession.EndGrowingRead(),
                () =>
                {
                    // Only a growing read is stopped, so an unrelated reading keeps playing.
                    if (_readingSession.IsGrowingRead) _readingSession.Stop();
                },
                ReplayCardText,
                () => _readingSession.Stop()),
            balance =>
            {
                if (AiEndpoint.DevServerUrl is null)
                    OnBalanceChanged(balance);
            },
            _ => { });

        _summarizer.CardShown += ShowSummaryCard;
        _summarizer.CardDismissed += CloseSummaryCard;
        // As with proofreading, a missing plan opens the feature's plans rather than showing an
        // error.
        _summarizer.PlanRequired += refusal => FeatureGates.ShowRefusal(refusal, PremiumFeature.Summary);

        WireTranslationCard();

        _tray.OnSummarizeSelection = HandleSummarizeSelection;
        _hotkeys.OnSummarize = HandleSummarizeSelection;
        _tray.SetSummarizeHint(_settingsStore.Settings.SummarizeHotkey);
        // One observation updates the hotkey hint and restyles an open summary card whenever the
        // settings change.
        _summarySettingsObservation = _settingsStore.Observe(s =>
        {
            _tray.SetSummarizeHint(s.SummarizeHotkey);
            _summaryCard?.Restyle();
        });
    }

    async void HandleSummarizeSelection()
    {
        // The summarizer exists only after WireSummary, so any earlier call returns here.
        if (_summarizer is null)
            return;

        using var once = ActionGuard.Enter("summary");
        // The guard is checked before the subscription, so a repeated press neither prompts nor
        // reports anything.
        if (once is null || !RequireSubscription(force: true))
            return;

        var text = await SelectedTextForAiAsync().ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(text))
        {
            _statusHud.ShowTransient(Loc.L("Nothing selected. Select text with the mouse first."),
                TimeSpan.FromSeconds(3));
            return;
        }

        // A canned practice text is answered locally: it needs neither consent nor the plan.
        var answeredHere = TourSamples.CannedSummary(text, SummaryLength.Medium) is not null;
        // answeredHere skips both consent and the feature gate, because a canned text never
        // reaches the service.
        if (!answeredHere && !AiConsentDialog.Ensure(_settingsStore))
            return;
        if (!answeredHere && await FeatureGates.WithFeatureAsync(PremiumFeature.Summary).ConfigureAwait(true) is null)
            return;

        // The picker returns null when cancelled. A chosen length that differs from the stored one
        // is saved as the new default.
        if (SummaryLengthPicker.Ask(_settingsStore.Settings.SummaryLength) is not { } length)
            return;
        if (length != _settingsStore.Settings.SummaryLength)
            _settingsStore.Mutate(s => s.SummaryLength = length);

        // The guard covers the asking; it is released before the summary itself runs.
        once.Dispose();
        _telemetry.Capture("summary_requested", FeatureTelemetry.Summary(length, text.Length, answeredHere));
        // The guard is already released at this point, so a new summary request may start while
        // this one runs.
        await _summarizer.Summarize(text, length).ConfigureAwait(true);
    }

    async Task<string?> SelectedTextForAiAsync()
    {
        // The practice box's selection wins over any other app's selection.
        if (_tourWindow?.PracticeSelection() is { } practice)
            return practice;

        StopSelectionWalk();
        var selected = await SelectionGeometry.CurrentSelectionAsync().ConfigureAwait(true);
        // The geometry read is preferred; the UI Automation reader is used only when it finds no
        // text.
        if (selected?.Text is { Length: > 0 })
            return selected.Text;

        return await SelectionReader.ReadSelectionAsync().ConfigureAwait(true);
    }

    void ReplayCardText(string text)
    {
        // Drops the open document and checks permission before replaying, as the other read paths
        // do.
        DropOpenDocument();
        if (!BeginReadIfAllowed("text")) return;

        _readingSession.ReadCardText(text);
    }

    void ShowSummaryCard(TextCardModel model)
    {
        // Only one text card is shown at a time, so any summary card and any translation card
        // close first.
        CloseSummaryCard();
        _translationCard?.Dismiss(false);
        // The card's read-aloud and dismiss actions go back to the summarizer, which may be null
        // by the time they fire.
        _summaryCard = ShowTextCard(model,
            () => _summarizer?.ReadAloud(),
            () => _summarizer?.Dismiss());
    }

    void CloseSummaryCard()
    {
        // The field is cleared before Close, so if closing triggers a call back into this method,
        // that call finds null and does not close the card twice.
        var card = _summaryCard;
        _summaryCard = null;
        card?.Close();
    }

    void ShutDownSummary()
    {
        // Dismisses any summary in progress, stops observing the settings, and then shuts down the
        // translation card.
        _summarizer?.Dismiss();
        _summarySettingsObservation?.Dispose();
        ShutDownTranslationCard();
    }

    // ---------- Dictation: hold the key, speak, and the text is typed at the caret ----------

    /// <summary>How long after launch the dictation speed check may start measuring.</summary>
    static readonly TimeSpan DictationSpeedCheckDelay = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Builds the controller the dictation hotkey drives. The cleanup goes to the AI service with
    /// the session's token; consent, the plan's free tries and the tour's practice box are asked
    /// through the hooks, and a model the tier wants but lacks is fetched in the background.
    /// </summary>
    void WireDictation()
    {
        _dictation = new DictationController(
            new DictationCloudClient(CloudAccessToken, trialCounts: _trialCounts, log: Diagnostics.Log),
            new DictationController.Hooks
            {
                AskAiConsent = () => AiConsentDialog.AskForDictation(_settingsStore),
                AiConsentGiven = () => AiConsent.IsGiven(_settingsStore.Settings),
                CleanupConsentAsked = () => _settingsStore.Settings.DictationCleanupConsentAsked,
                SkipCleanup = () => FeatureGates.SkipsDictationCleanup,
                OnCleanupRefused = () => FeatureGates.DictationCleanupRefused(),
                OnCleanupRan = () => _ = FeatureGates.DictationCleanupRanAsync(),
                OnBalance = OnCloudBalance,
                // The tour's practice box takes the text itself while it is in front.
                LocalTarget = () => _tourWindow?.DictationTarget(),
                WantModel = tier => DictationPrefetch.Start(tier),
                Flash = (message, lifetime) => _statusHud.ShowTransient(message, lifetime),
            },
            _dictationModels, DictationHardware.Current, DictationAppVersion);
    }

    /// <summary>
    /// At launch: once the speed check has ruled on this machine (measuring it, a while after
    /// launch, when no ruling is on file), the model of the tier dictation wants is fetched in the
    /// background, so a press finds it ready. Hardware the check does not run on keeps the light
    /// model that ships with the app.
    /// </summary>
    async void StartDictationPrefetch()
    {
        try
        {
            var hardware = DictationHardware.Current;
            var check = await DictationController.SpeedChecker(_dictationModels, hardware)
                .EnsureAsync(DictationSpeedCheckDelay).ConfigureAwait(true);
            DictationPrefetch.Start(DictationController.WantedAtLaunch(hardware, check, DictationAppVersion));
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"[dictation] the dictation models could not be readied: {ex.Message}");
        }
    }
}
