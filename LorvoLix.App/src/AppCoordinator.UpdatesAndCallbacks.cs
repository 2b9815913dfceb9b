/*
 * Checks for, downloads and installs updates, posts short notices on the status display, and
 * supplies the small callbacks that hand settings, access tokens, reading progress and cloud
 * balances to other parts of the app. An update check guards against overlap, saves the attempt
 * time and, when a build is found, passes it to OfferAsync. OfferAsync holds the build while a
 * reading runs and refuses a second download. Otherwise it asks the listener, downloads through
 * DownloadAsync and installs through InstallStagedNow, which quits. _downloadCancellation and
 * _downloadWindow are set only for the length of one download and are cleared in its finally
 * block. Signals from another instance and notices are moved onto the UI dispatcher before they
 * touch any window.
 */
using System.Windows;
using Microsoft.Win32;
using LorvoLix.App.Platform;
using LorvoLix.App.Updates;
using LorvoLix.App.UI;
using LorvoLix.App.UI.Setup;
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Dictation;
using LorvoLix.Core.Highlight;
using LorvoLix.Core.Licensing;
using LorvoLix.Core.Library;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Models;
using LorvoLix.Core.Reader;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Summary;
using LorvoLix.Core.Telemetry;
using LorvoLix.Core.Tour;
using LorvoLix.Core.Tts;
using LorvoLix.Core.Tts.Cloud;
using LorvoLix.Core.Updates;

namespace LorvoLix.App;

public sealed partial class AppCoordinator
{
    /// <summary>
    /// Read once from the assembly file's version info; when the file carries no file version, the
    /// text "dev" is used instead.
    /// </summary>
    private static readonly string DictationAppVersion =
        System.Diagnostics.FileVersionInfo.GetVersionInfo(typeof(AppCoordinator).Assembly.Location)
                .FileVersion ?? "dev";

    private static readonly TimeSpan StepAsideDelay = TimeSpan.FromMilliseconds(350);

    /// <summary>
    /// How long the other listener waits for a selection read's waiting end before it gives the coordination up.
    /// </summary>
    private static readonly TimeSpan WalkEndPatience = SelectionWordWalk.Budget + TimeSpan.FromSeconds(30);

    private static readonly TimeSpan LongestLapseWait = TimeSpan.FromDays(1);

    private static readonly TimeSpan TrialOfferInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// How long the update notices stay on screen.
    /// </summary>
    private static readonly TimeSpan UpdateNoticeDuration = TimeSpan.FromSeconds(4);

    /// <summary>Opens the pricing page, the trial-ended one when the wall shows that face.</summary>
    private void OpenPricingPage()
    {
        // With no wall yet, _wall?.Face is null, so the comparison is false and the regular
        // pricing page opens.
        var trialEnded = _wall?.Face == SubscriptionWallFace.TrialEnded;
        PlansPage.Open(trialEnded ? CloudConfig.TrialEndedPricingUrl : CloudConfig.PricingUrl, "subscription");
    }

    /// <summary>
    /// Cloud TTS is on when the user chose it.
    /// </summary>
    private bool UseCloudTts() => _settingsStore.Settings.TtsEngine == TtsEngineKind.Cloud;

    /// <summary>The current settings, for the narration clock.</summary>
    private AppSettings NarrationSettings() => _settingsStore.Settings;

    /// <summary>The active cloud OCR backend, or null when OCR should run on the device.</summary>
    private LorvoLix.Core.Ocr.Cloud.ICloudTextRecognizer? CloudOcrBackend()
    {
        // When signed out this returns null and OCR stays on the device. Otherwise every call
        // builds a fresh recognizer and client that ask for a valid token on each request, report
        // balances through OnBalanceChanged and tell pricing when OCR credits run out.
        if (!_cloudSession.IsSignedIn) return null;
        return new LorvoLix.Core.Ocr.Cloud.ProxyOcrRecognizer(
            new LorvoLix.Core.Ocr.Cloud.ProxyOcrClient(
                tokenProvider: ct => _cloudSession.ValidAccessTokenAsync(ct),
                onBalance: OnBalanceChanged,
                onInsufficientCredits: () => _pricing.OcrCreditsExhausted()));
    }

    /// <summary>The player's access-token source — the same one OCR uses.</summary>
    private Task<string> PlaybackAccessToken(CancellationToken ct) => _cloudSession.ValidAccessTokenAsync(ct);

    /// <summary>Whether last-read tracking is on.</summary>
    private bool RecordLastReadEnabled() => _settingsStore.Settings.RecordLastRead;

    /// <summary>The current settings, for the score.</summary>
    private AppSettings ScoreSettings() => _settingsStore.Settings;

    /// <summary>The current settings, for reading timing.</summary>
    private AppSettings TimingSettings() => _settingsStore.Settings;

    /// <summary>A signal from another instance: a file to open, an OAuth callback, or a bare "present yourself".</summary>
    private void OnSignalReceived(string payload)
    {
        // Signals can arrive off the UI thread, so all handling is posted to the dispatcher. The
        // OAuth callback test must come first: a callback is also a non-empty payload and would
        // otherwise be opened as a document file.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            if (GoogleOAuthFlow.IsCallback(payload))
            {
                CompleteGoogleSignIn(payload);
                return;
            }
            if (!string.IsNullOrEmpty(payload))
            {
                OpenDocumentFile(payload);
                return;
            }
            // An empty payload is a bare request to come forward: the first-run window is
            // activated if it exists, and otherwise a short notice says the app is already
            // running.
            if (_setupWindow is { } setup)
            {
                setup.Activate();                        // the first-run window is foregrounded
                return;
            }
            _statusHud.ShowTransient(Loc.L("LorvoLix is already running"), TimeSpan.FromSeconds(1.6));
        });
    }

    /// <summary>Brings entitlement, recent documents and the tray up to date when the listener comes back.</summary>
    private void RefreshOnReturn()
    {
        // The keypad, saved-audio and player states are read fresh here, so the tray reflects any
        // change made while the listener was away.
        RevalidateEntitlement(EntitlementRefreshPolicy.Reason.Activated);
        RefreshRecentDocumentsInBackground();
        OnCameBackToApp();
        _tray.SetKeypadConnected(KeypadDetector.IsConnected());
        _tray.SetCanSaveAudio(!_router.SpokenLog.IsEmpty);
        _tray.SetPlayerShown(_playback.IsShown);
    }

    private void OpenSubscriptionWall() => PresentSubscriptionWall(true);

    /// <summary>Records the reading position of the open library document.</summary>
    private void SaveReadingProgress(int section, int offset)
    {
        // Only a document opened from the library has an entry id; for any other document the
        // progress is silently dropped.
        if (_currentLibraryEntryId is { } entryId)
            _library.UpdateProgress(entryId, section, offset);
    }

    /// <summary>Marks the open library document as finished.</summary>
    private void MarkCurrentDocumentFinished()
    {
        // As with progress, nothing is marked when the open document has no library entry.
        if (_currentLibraryEntryId is { } entryId)
            _library.MarkFinished(entryId);
    }

    /// <summary>Shows a pending resume notice, or where the reading now is in a document of several sections.</summary>
    private void OnSectionChanged(int current, int total)
    {
        // A pending resume notice wins over the section message and is consumed on first use: it
        // is cleared before it is shown, so the next section change shows the position instead.
        var notice = _pendingResumeNotice;
        if (!string.IsNullOrEmpty(notice))
        {
            _pendingResumeNotice = null;
            _statusHud.ShowTransient(notice, TimeSpan.FromSeconds(3));
            return;
        }
        // A single-section document shows nothing. For a title "Report" at section 2 of 5 the
        // notice reads “Report”, section 2 of 5; without a title it reads Section 2 of 5.
        if (total <= 1) return;

        var title = _openDocumentTitle;
        var message = !string.IsNullOrEmpty(title)
            ? Loc.L("“{0}”, section {1} of {2}", title, current, total)
            : Loc.L("Section {0} of {1}", current, total);
        _statusHud.ShowTransient(message, TimeSpan.FromSeconds(1.6));
    }

    /// <summary>Hands the library's recent documents to the tray menu.</summary>
    private void PostRecentDocuments()
    {
        // The tray is UI, so the update is posted to the dispatcher; the library's recent items
        // are read when the posted work runs.
        Application.Current?.Dispatcher.BeginInvoke(() =>
            _tray.SetRecentDocuments(_library.RecentItems()));
    }

    private void DetachPowerEvents() => SystemEvents.PowerModeChanged -= OnPowerModeChanged;

    private void DisposeEngine() => (_engine as IDisposable)?.Dispose();

    private void StopObservingSettings() => _settingsObservation?.Dispose();

    /// <summary>Runs one clean-up step after a failed start; a throwing step is logged and the rest go on.</summary>
    internal static void RunCleanupStep(Action step)
    {
        // Every exception is caught and only its message is logged, so callers can run several
        // clean-up steps in turn and a throwing one does not stop the rest.
        try
        {
            step();
        }
        catch (Exception ex)
        {
            Diagnostics.Log("[startup] a clean-up step after the failed start threw: " + ex.Message);
        }
    }

    private Task<string> CloudAccessToken(CancellationToken ct) => _cloudSession.ValidAccessTokenAsync(ct);

    /// <summary>The proofreading dictionary's word check, created on first use; null when none is available.</summary>
    private Func<string, bool>? ProofreadWordLookup()
    {
        // The flag is set before TryCreate, so a failed creation leaves the dictionary null and is
        // not retried on later lookups; the method then keeps returning null.
        if (!_proofreadDictionaryTried)
        {
            _proofreadDictionaryTried = true;
            _proofreadDictionary = ProofreadDictionary.TryCreate();
        }
        // The returned delegate is bound to the one dictionary instance created above.
        return _proofreadDictionary?.IsKnown;
    }

    private void ShowNotice(string message) => _statusHud.ShowTransient(message, TimeSpan.FromSeconds(4));

    /// <summary>Shows a standing status message, or hides it when there is none.</summary>
    private void ShowStatus(string? message)
    {
        if (message is null)
        {
            _statusHud.Hide();
            return;
        }
        _statusHud.Show(message);
    }

    /// <summary>Passes a cloud balance on, unless a development server is in use.</summary>
    private void OnCloudBalance(decimal balance)
    {
        // Balances are passed to OnBalanceChanged only when no development server URL is set;
        // otherwise they are dropped here.
        if (LorvoLix.Core.Ai.AiEndpoint.DevServerUrl is null)
            OnBalanceChanged(balance);
    }

    /// <summary>
    /// A point-in-time read of the account, for the wall the player shows.
    /// </summary>
    private (decimal? Allotment, decimal? Balance) PlaybackWallContext()
    {
        // Both values come from one snapshot, so the allotment and the balance match each other.
        var snapshot = _cloudAccount.State.Current;
        return (snapshot.MonthlyAllotment, snapshot.Balance.Credits);
    }

    /// <summary>Runs an update check unless one is already under way.</summary>
    private async Task CheckForUpdatesAsync(bool userInitiated)
    {
        // Three guards stop overlap: the service must be available, no check started here may be
        // running, and the scheduler must not be checking.
        if (!_updates.IsAvailable || _updateCheckInFlight || (_updateScheduler?.IsChecking ?? false)) return;
        _updateCheckInFlight = true;
        try
        {
            var result = await _updates.CheckAsync(
                _settingsStore.Settings.LastUpdateCheck, userInitiated, CancellationToken.None);
            // The attempt time is saved whenever the result carries one, whatever the outcome, and
            // is passed into the next CheckAsync call.
            if (result.CheckedAt is { } attemptedAt)
                _settingsStore.Mutate(s => s.LastUpdateCheck = attemptedAt);

            switch (result.Outcome)
            {
                case UpdateCheckOutcome.Available:
                    // An Available outcome without a manifest offers nothing.
                    if (result.Update is { } update) await OfferAsync(update, userInitiated);
                    break;
                // Automatic checks stay silent when up to date or on failure; only a check the
                // listener asked for gets a notice.
                case UpdateCheckOutcome.UpToDate:
                    if (userInitiated) Notify(Loc.L("LorvoLix is up to date."));
                    break;
                case UpdateCheckOutcome.Rejected:
                    // A build that needs a newer Windows than this one: say so rather than going quiet.
                    if (userInitiated && result.Rejection == UpdateManifestRejection.OperatingSystemTooOld)
                    {
                        Notify(Loc.L("A new version of LorvoLix is available, but it needs a newer version of Windows."));
                        break;
                    }
                    if (userInitiated) Notify(Loc.L("Could not check for updates right now."));
                    break;
            }
        }
        catch (Exception ex)
        {
            // A throwing check is only logged, so even a listener-initiated check shows no notice;
            // the finally block still clears the flag so later checks can run.
            Diagnostics.Log($"[update] check threw: {ex}");
        }
        finally { _updateCheckInFlight = false; }
    }

    /// <summary>Offers a found build: stage it now, or install a build already fetched.</summary>
    private async Task OfferAsync(UpdateManifest manifest, bool userInitiated)
    {
        // Never replace the build under a reading in progress; hold it and say why if asked.
        if (_readingSession.IsReading)
        {
            Diagnostics.Log("[update] a reading is in progress; not offering now");
            // The scheduler keeps the manifest for later; when there is no scheduler, nothing
            // holds it.
            _updateScheduler?.Hold(manifest);
            if (userInitiated) Notify(Loc.L("An update is available. LorvoLix will offer it when the reading finishes."));
            return;
        }
        // A second prompt would only invite a second download of the same bytes.
        if (_downloadCancellation is not null)
        {
            // While a download runs, a listener's request brings its window forward, and an
            // automatic check returns quietly.
            if (userInitiated)
            {
                _downloadWindow?.Show();
                Notify(Loc.L("The update is already downloading."));
            }
            return;
        }

        // Computed before the prompt: a build already staged with this exact version skips the
        // download.
        var alreadyStaged = _updates.StagedVersion == manifest.Version;
        // The prompt is owned by the settings window only while that window is visible; otherwise
        // it has no owner.
        var parent = _settingsWindow is { IsVisible: true } open ? open : null;
        var answer = UpdatePromptWindow.Ask(parent, UpdateService.Current.Display, manifest);
        // Any answer other than GetUpdate leaves things as they are, including a staged build.
        if (answer != UpdatePromptAnswer.GetUpdate) return;

        // With a staged build, DownloadAsync is skipped; when the download does not stage the
        // build, nothing is installed.
        if (!alreadyStaged && !await DownloadAsync(manifest)) return;
        InstallStagedNow();
    }

    /// <summary>Downloads the build behind the listener's own cancel control, reports what can go wrong plainly, and
    /// reports back whether the build is now staged.</summary>
    private async Task<bool> DownloadAsync(UpdateManifest manifest)
    {
        // The source is disposed when the method returns, after the finally block has already
        // cleared _downloadCancellation, so that field never keeps a disposed source.
        using var cancellation = new CancellationTokenSource();
        var window = new UpdateDownloadWindow(manifest.Version.Display, manifest.Size);
        window.OnCancel = () => cancellation.Cancel();
        // These fields are what OfferAsync checks to refuse a second prompt while this download
        // runs.
        _downloadCancellation = cancellation;
        _downloadWindow = window;
        window.Show();

        // Progress<T> captures the current synchronization context when it is built, so
        // SetProgress calls are posted to that context.
        var progress = new Progress<double>(window.SetProgress);
        UpdateStagingOutcome outcome;
        try
        {
            // Only a cancellation requested through this source is treated as the listener's
            // cancel; other exceptions, including other cancellations, pass through the finally
            // block and reach the caller.
            outcome = await _updates.DownloadAndStageAsync(manifest, progress, cancellation.Token);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // A listener's cancel is not a failure.
            Notify(Loc.L("Download cancelled. LorvoLix will continue it from where it stopped next time."));
            return false;
        }
        finally
        {
            // Runs on every path, including cancel and failure, so the state is cleared and the
            // window closed.
            _downloadCancellation = null;
            _downloadWindow = null;
            window.Finish();
        }

        if (outcome == UpdateStagingOutcome.Staged) return true;

        // A checksum mismatch gets its own message; every other outcome that is not Staged is
        // reported as a download failure.
        var message = outcome == UpdateStagingOutcome.ChecksumMismatch
            ? Loc.L("The downloaded update did not pass its integrity check and was discarded.")
            : Loc.L("The update could not be downloaded. LorvoLix will try again later.");
        Notify(message);
        return false;
    }

    /// <summary>Hands over the staged build and quits. Never while a reading is in progress.</summary>
    private void InstallStagedNow()
    {
        // Checked again because a reading can start after OfferAsync's first check, such as during
        // the prompt or while downloading.
        if (_readingSession.IsReading)
        {
            Diagnostics.Log("[update] staged, but a reading is in progress — installing at quit instead");
            Notify(Loc.L("The update is ready and will be installed when you quit LorvoLix."));
            return;
        }

        Diagnostics.Log("[update] installing now; LorvoLix will reopen on the new version");
        // This method does nothing more toward the install than log and call Quit.
        Quit();
    }

    /// <summary>Posts a one-line notice, wherever the caller happens to be.</summary>
    private void Notify(string message)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Called off the UI thread, Notify posts itself to the dispatcher; with no application
        // dispatcher, it shows the notice on the calling thread.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(() => Notify(message)));
            return;
        }
        _statusHud.ShowTransient(message, UpdateNoticeDuration);
    }

    /// <summary>One selection being read aloud word by word, with the box tracker that follows it on screen.</summary>
    private sealed class SelectionRun
    {
        public int RedrawQueued;

        /// <summary>
        /// Each run gets its own new tracker, so no box state carries over from one selection to
        /// the next; OnScreen is the only property that can change after construction.
        /// </summary>
        public SelectionRun(SelectionWalkJob job, string text, int generation, int readingId)
        {
            Job = job;
            Text = text;
            Generation = generation;
            ReadingId = readingId;
            Tracker = new SelectionBoxTracker();
        }

        public SelectionWalkJob Job { get; }
        public string Text { get; }
        public int Generation { get; }
        public int ReadingId { get; }
        public bool OnScreen { get; set; }
        public SelectionBoxTracker Tracker { get; }
    }
}
