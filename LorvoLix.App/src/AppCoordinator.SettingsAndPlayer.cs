/*
 * The coordinator's behaviour here connects the reading session, settings store, floating player,
 * tray, telemetry and windows. It resolves continuous reading for documents, builds the settings
 * window once and wires it, previews voices without touching the active read, saves already-heard
 * audio, and keeps the tray and player in step with the session through an auto-hide timer. It
 * also folds errors into one notice, feeds failure diagnostics and tears everything down in order.
 * Shared state includes the preview engine, the auto-hide timer with its dismissed and was-reading
 * flags, the saving flag and the pending front app. Settings are read fresh from the store on each
 * call rather than cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using LorvoLix.App.Platform;
using LorvoLix.App.UI;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Audio;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Dictation;
using LorvoLix.Core.Documents;
using LorvoLix.Core.Home;
using LorvoLix.Core.Licensing;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Models;
using LorvoLix.Core.Player;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Telemetry;
using LorvoLix.Core.Tts;
using LorvoLix.Core.Tts.Cloud;
using LorvoLix.Core.Tts.Edge;

namespace LorvoLix.App
{
    public sealed partial class AppCoordinator
    {
        /// Decides whether a document is read section after section. Only a cloud voice reading a
        /// document with more than one section asks first; otherwise the setting stands as it is.
        private bool? ResolveContinuousReading(ImportedDocument document)
        {
            var settings = _settingsStore.Settings;
            bool enabled = settings.ContinuousReadingEnabled;
            bool cloudVoice = settings.TtsEngine is TtsEngineKind.CloudMedium or TtsEngineKind.CloudBest;
            // Only the last case reaches the question. A Free engine with 5 sections returns the
            // setting unchanged, and CloudBest with 1 section returns true without asking.
            if (!enabled || !cloudVoice || document.Sections.Count <= 1)
            {
                return enabled;
            }
            // The answer is returned as given and the stored setting is not changed here.
            return ContinuousReadingConfirmation.Ask(
                _settingsWindow,
                ContinuousReadingConfirmation.EngineName(settings.TtsEngine),
                document.Sections.Count);
        }

        private static string DocumentFilter()
        {
            // If ViewerExtensions held "pdf" and "txt", patterns would be "*.pdf;*.txt", used both
            // in the label and as the filter.
            string patterns = string.Join(";", DocumentImporter.ViewerExtensions.Select(e => "*." + e));
            // Win32 file-dialog filter format: alternating description and pattern separated by
            // '|', with an All files entry always last.
            return $"{Loc.L("Documents")} ({patterns})|{patterns}|{Loc.L("All files")} (*.*)|*.*";
        }

        // Built on demand and reused.
        private void OpenSettings()
        {
            try
            {
                // Handlers are attached only when the window is created, so reopening Settings
                // never subscribes them twice; if the constructor throws, the field stays null and
                // the next call tries again.
                if (_settingsWindow is null)
                {
                    _settingsWindow = new SettingsWindow(_settingsStore, _voiceCatalog, _license, _cloudAccount, SettingsUpdateUi());
                    _settingsWindow.Actions = SettingsActionsForApp();
                    // The same follow-ups as the main window's settings pages: plan re-checks, the
                    // account's balance and the telemetry disclosure seen.
                    _settingsWindow.SectionShown += OnSettingsSectionShown;
                    var pages = _settingsWindow.Pages;
                    pages.Built += section => Application.Current?.Dispatcher
                        .BeginInvoke(() => OnMainSettingsPageBuilt(pages, section));
                    AcceptDocumentDrops(_settingsWindow, null);
                    _settingsWindow.Activated += (_, _) => OnCameBackToApp();
                    _settingsWindow.IsVisibleChanged += (_, _) =>
                    {
                        // Comparing the nullable result to false means a null window does nothing;
                        // each time Settings is hidden, the subscription is checked again without
                        // intent to read.
                        if (_settingsWindow?.IsVisible == false)
                        {
                            RequireSubscription(force: false);
                        }
                    };
                }
                _wall?.StepAside();
                // Present runs on every call, including the first, so an existing window is shown
                // again instead of a new one being built.
                _settingsWindow.Present();
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, while the user sees only its message.
                Diagnostics.Log("OpenSettings failed: " + ex);
                KrDialog.Notify(null, "LorvoLix", null, Loc.L("Couldn't open Settings: {0}", ex.Message));
            }
        }

        /// Plays a short sample of a voice. Cloud voices play a bundled sample; the other engines speak
        /// through a separate preview engine, so the preview never stops or retargets the reading that is playing.
        private void PreviewVoice(string? voiceId = null)
        {
            var settings = _settingsStore.Settings;
            if (settings.TtsEngine is TtsEngineKind.CloudMedium or TtsEngineKind.CloudBest)
            {
                // The on-device preview is stopped so it cannot overlap the bundled cloud sample.
                _previewEngine?.Stop();
                var tier = settings.TtsEngine == TtsEngineKind.CloudBest ? ProxyTtsTier.Best : ProxyTtsTier.Medium;
                // The voice id comes from the passed id, else the stored voice for this tier, else
                // an empty string, and is then resolved against the premium catalog for the tier.
                voiceId = PremiumVoiceCatalog.Resolve(
                    voiceId ?? (tier == ProxyTtsTier.Best ? settings.CloudBestVoiceId : settings.CloudMediumVoiceId) ?? string.Empty,
                    tier);
                // A false result from Play produces the notice below; the reading itself is not
                // affected.
                if (!_samplePlayer.Play(voiceId, settings.SpeechRateFor(settings.TtsEngine)))
                {
                    KrDialog.Notify(
                        _settingsWindow,
                        Loc.L("Preview failed"),
                        Loc.L("Preview failed"),
                        Loc.L("This voice has no bundled sample yet. Reading aloud still works."));
                }
                return;
            }

            // The cloud sample is stopped so only one preview sounds at a time.
            _samplePlayer.Stop();
            // The preview engine is built on the first non-cloud preview and reused after that.
            _previewEngine ??= BuildPreviewEngine();
            // There are three cases: a known Edge id under the Free engine previews just that
            // voice, any other Free preview uses the free voices from settings, and every other
            // engine uses installed voices looked up by id in the catalog.
            IReadOnlyList<SpeechRun> runs =
                !string.IsNullOrEmpty(voiceId) && settings.TtsEngine == TtsEngineKind.Free && EdgeVoiceCatalog.IsKnown(voiceId)
                    ? VoiceSampleLibrary.RunsForFreeVoice(voiceId)
                    : settings.TtsEngine == TtsEngineKind.Free
                        ? VoiceSampleLibrary.RunsForFreeVoices(settings)
                        : VoiceSampleLibrary.RunsForInstalledVoices(settings, id => _voiceCatalog.AllVoices().FirstOrDefault(v => v.Id == id));
            // The rate comes from the engine selected in settings, the same one used to pick the
            // runs.
            _previewEngine.Speak(runs.ToList(), settings.SpeechRateFor(settings.TtsEngine));
        }

        private UpdateUi SettingsUpdateUi()
        {
            // Each lambda reads live values when the settings window calls it, not a snapshot
            // taken here.
            return new UpdateUi(
                () => _updates.IsAvailable,
                () => _settingsStore.Settings.LastUpdateCheck,
                () => CheckForUpdatesAsync(true));
        }

        private SettingsActions SettingsActionsForApp()
        {
            // Every action routes back into a coordinator method, so the settings window holds no
            // references to the services behind them. A restart for a new language quits the same
            // way, through Quit.
            AppRelaunch.Quit = Quit;
            return new SettingsActions
            {
                PreviewVoice = id => PreviewVoice(id),
                RunSetup = () => PresentSetup(true),
                OpenTour = () => PresentTour(null),
                ClearHistory = () => HistoryStore.Clear(),
                RefreshEntitlement = () => RefreshEntitlementForPlanChange(),
                OpenPlans = () => PlansPage.OpenUpgrade(null, "account"),
            };
        }

        /// The on-device voice when one was built at startup, otherwise the Edge voice with its cloud fallback.
        private ITtsEngine CreateFreeVoiceEngine(Func<AppSettings> settings)
        {
            if (_localVoice is null)
            {
                // Without an on-device voice the Edge engine is given _edgeFallback.
                return new EdgeTtsEngine(settings, NAudioSpeechOutput.Open, null, Diagnostics.Log, null, null, _edgeFallback);
            }
            return _localVoice.CreateSecondaryEngine(settings);
        }

        private ITtsEngine BuildPreviewEngine()
        {
            // The preview engine routes between SAPI and the free-voice engine, with settings read
            // through a lambda so voice and rate changes apply to the next preview.
            return new RoutingTtsEngine(
                new TtsEngineRegistry(
                    TtsProviders.OnDevice(new SapiTtsEngine()),
                    new[] { TtsProviders.Edge(CreateFreeVoiceEngine(() => _settingsStore.Settings), null) }),
                () => _settingsStore.Settings,
                _secrets,
                _license,
                null,
                false)
            {
                // Preview errors take the same path as reading errors, including the signed-out
                // check.
                OnError = ShowError,
            };
        }

        private void Quit()
        {
            // The order matters: progress, players, placement and sections are saved first while
            // their objects still exist, then services stop and are disposed, and Application
            // shutdown comes last.
            _readingSession.FlushDocumentProgress();
            FlushAudiobookPlayers();
            // A static SystemEvents event keeps its subscribers reachable, so the handler is
            // removed explicitly.
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            _mainWindow?.SavePlacement();
            _settingsWindow?.SaveSection();
            EndHistoryEntry();
            StopUpdateWork();
            _telemetry.Shutdown();
            // The preview is stopped before it is disposed, and the engine is disposed only if it
            // implements IDisposable.
            _previewEngine?.Stop();
            (_previewEngine as IDisposable)?.Dispose();
            _samplePlayer.Stop();
            (_engine as IDisposable)?.Dispose();
            _localVoice?.Dispose();
            _hotkeys.Dispose();
            _dictation?.Dispose();
            _tray.Dispose();
            _settingsObservation?.Dispose();
            _documentViewerSettings?.Dispose();
            _mainWindowSettingsObservation?.Dispose();
            ShutDownSummary();
            ShutDownTour();
            ShutDownKeyHelper();
            _proofreadSettingsObservation?.Dispose();
            // The pending update install starts before the update service is disposed.
            _updates.StartInstall();
            _updates.Dispose();
            Application.Current.Shutdown();
        }

        /// Releases what a failed start had already set up. Each step runs on its own, so one that throws
        /// does not keep the others from running.
        internal void TearDownAfterFailedStart()
        {
            // Unlike Quit, this path saves no progress or placement and only releases services
            // that may already exist.
            Attempt(() => { SystemEvents.PowerModeChanged -= OnPowerModeChanged; });
            Attempt(StopUpdateWork);
            Attempt(_telemetry.Shutdown);
            Attempt(() => (_engine as IDisposable)?.Dispose());
            Attempt(_hotkeys.Dispose);
            Attempt(_tray.Dispose);
            Attempt(() => _settingsObservation?.Dispose());

            // This is a local function, which C# allows to be declared after its first use; it
            // logs only the message and never rethrows.
            void Attempt(Action step)
            {
                try
                {
                    step();
                }
                catch (Exception ex)
                {
                    Diagnostics.Log("[startup] a clean-up step after the failed start threw: " + ex.Message);
                }
            }

            // Disposing the update service is the final step, after the other clean-up steps.
            Attempt(_updates.Dispose);
        }

        private void ShowReadyConfirmation()
        {
            // Without a subscription the wall is shown instead, so the disclosure flag and the
            // welcome panel both wait for a later call.
            if (!_gate.IsAllowed)
            {
                PresentSubscriptionWall(true);
                return;
            }
            if (!_settingsStore.Settings.TelemetryDisclosureShown)
            {
                // The flag is written only once; later calls find it set and skip the store write.
                _settingsStore.Mutate(x => x.TelemetryDisclosureShown = true);
            }
            ShowWelcomePanel();
        }

        private void ShowWelcomePanel()
        {
            var settings = _settingsStore.Settings;
            // The panel is given the Pro state and a callback that opens the main window at
            // Getting Started.
            _readyHud.Show(settings, _license.IsPro, () => PresentMainWindow(MainSection.GettingStarted));
        }

        /// The name offered for saved audio: the open document's title, else the current library entry's
        /// title, else a time-stamped default.
        private string SuggestedAudioName()
        {
            // A null or empty title falls through to the library entry.
            if (!string.IsNullOrEmpty(_openDocumentTitle))
            {
                return _openDocumentTitle;
            }
            // An entry id whose entry no longer exists falls through to the default.
            if (_currentLibraryEntryId is Guid entryId && _library.Entry(entryId) is { } entry)
            {
                return entry.Title;
            }
            // The time is formatted with hyphens rather than colons, which Windows file names do
            // not allow.
            return Loc.L("Reading {0}", DateTime.Now.ToString("yyyy-MM-dd HH-mm"));
        }

        /// The cloud tier an export uses: the one last chosen for exports, otherwise the reading voice's tier.
        private ProxyTtsTier ExportTier()
        {
            var settings = _settingsStore.Settings;
            // An ExportVoiceEngine of Free with a CloudBest reading voice gives Best, and both set
            // to Free gives Medium.
            return settings.ExportVoiceEngine switch
            {
                TtsEngineKind.CloudBest => ProxyTtsTier.Best,
                TtsEngineKind.CloudMedium => ProxyTtsTier.Medium,
                _ => settings.TtsEngine == TtsEngineKind.CloudBest ? ProxyTtsTier.Best : ProxyTtsTier.Medium,
            };
        }

        private async void HandleSaveAudio()
        {
            // The checks run in order: subscription, feature pass, a running export, an empty
            // spoken log, and then the encoder; each failure returns before the window opens.
            if (!RequireSubscription(force: true)) { return; }
            // ConfigureAwait(true) resumes on the UI thread, which the later window and field
            // access needs.
            FeatureGatekeeper.Pass? pass = await FeatureGates.WithFeatureAsync(PremiumFeature.SaveToAudio).ConfigureAwait(true);
            if (pass is null) { return; }
            // This guard is shared with audiobook conversion, so only one export of either kind
            // runs at a time.
            if (_isConvertingAudiobook || _isSavingAudio)
            {
                _statusHud.ShowTransient(Loc.L("An audio export is already in progress."), TimeSpan.FromSeconds(2));
                return;
            }
            if (_router.SpokenLog.IsEmpty)
            {
                _statusHud.ShowTransient(AudioExportException.NothingHeard().Message, TimeSpan.FromSeconds(3));
                return;
            }
            if (!HeardAudioPlatform.EncoderAvailable)
            {
                ShowError(AudioExportException.NoEncoder().Message, Loc.L("Couldn't Save Audio"));
                return;
            }

            // This method is async void, so the flag is the only thing that blocks a second save
            // started from the tray or menu.
            _isSavingAudio = true;
            try
            {
                // One platform instance serves every Export call made by this window.
                var platform = new HeardAudioPlatform();
                // One window with progress and cancellation.
                SaveAudioWindow.Show(
                    owner: _settingsWindow,
                    new SaveAudioRequest(
                        SuggestedName: _lastReadingName,
                        TakeSnapshot: () => new HeardReading(_router.SpokenPieces, _router.SpokenLog.EngineKinds),
                        Export: (pieces, path, progress, ct) =>
                        {
                            try
                            {
                                return SpokenAudioExporter.Export(pieces, platform, path, progress, ct);
                            }
                            catch (Exception error)
                            {
                                // A cancelled save is not a fault; ReportExportFailure drops it.
                                ReportExportFailure(error);
                                // The error is rethrown so the save window still sees the failure
                                // after it is reported.
                                throw;
                            }
                        },
                        OnSaved: heard =>
                        {
                            RecordReadingSaved(heard);
                            // Only a saved file settles the feature pass.
                            FeatureGates.Settle(pass);
                        }));
            }
            finally
            {
                // The flag is reset whether Show returns or throws, so it covers only the time
                // until SaveAudioWindow.Show returns.
                _isSavingAudio = false;
            }
        }

        /// Finishes a save started from the reading surface: which engine the speech came from ("mixed" when
        /// the log spans several) and that the source was the reading.
        private void RecordReadingSaved(HeardReading heard)
        {
            _telemetry.Capture("audio_exported", new Dictionary<string, string>
            {
                ["engine"] = heard.Voices.Count == 1 ? TelemetryTokens.Engine(heard.Voices[0]).ToLowerInvariant() : "mixed",
                ["source"] = "reading",
            });
        }

        /// Event properties for a finished export: the voice family and the size of the text, never the text itself.
        private void RecordAudioExported(bool premium, int characters)
        {
            _telemetry.Capture("audio_exported", new Dictionary<string, string>
            {
                ["voice"] = premium ? "premium" : "on_device",
                ["chars"] = TelemetryTokens.TextSize(characters),
            });
        }

        /// Remembers the voice family that was just exported with. Skipped when nothing would change, so an
        /// ordinary export does not write the settings.
        private void RememberExportVoice(bool premium)
        {
            var settings = _settingsStore.Settings;
            // A premium export with ExportTier Best gives CloudBest, and any non-premium export
            // gives Free; because ExportTier reads ExportVoiceEngine first, a repeated premium
            // export keeps its tier.
            TtsEngineKind chosen = premium
                ? ExportTier() == ProxyTtsTier.Best ? TtsEngineKind.CloudBest : TtsEngineKind.CloudMedium
                : TtsEngineKind.Free;
            if (settings.ExportVoiceEngine == chosen)
            {
                return;
            }
            _settingsStore.Mutate(s => s.ExportVoiceEngine = chosen);
        }

        private void RefreshMenu()
        {
            // Tray items reflect the session's reading, paused and preparing states as they are
            // right now.
            _tray.Update(_readingSession.IsReading, _readingSession.IsPaused, _readingSession.IsPreparing);
            _tray.SetSubscriptionRequired(!_gate.IsAllowed);

            // Save Audio is offered only when there is heard audio to save — an empty log would open a
            // prompt that can only refuse.
            _tray.SetCanSaveAudio(!_router.SpokenLog.IsEmpty);

            // The player is refreshed whenever the tray menu is, so both show the same state.
            UpdatePlaybackController();
        }

        /// Feeds the player its current picture of the session. An active read brings the surface
        /// back even if the user had hidden it — pausing from the tray icon
        /// should always have a visible control to come back from.
        private void UpdatePlaybackController()
        {
            // The session state is read once so every decision below sees the same values.
            bool isReading = _readingSession.IsReading;
            bool isPaused = _readingSession.IsPaused;
            bool isPreparing = _readingSession.IsPreparing;
            double scale = _settingsStore.Settings.PlaybackControlsScale;

            // Only the edge from not reading to reading cancels a pending hide, while every call
            // during a read clears the dismissal; the edge back schedules the hide.
            if (isReading)
            {
                _playbackDismissed = false;
                if (!_wasReading)
                {
                    CancelPlaybackAutoHide();
                }
            }
            else if (_wasReading)
            {
                SchedulePlaybackAutoHide();
            }
            // This value is remembered for the next call's edge check.
            _wasReading = isReading;

            // A null credit summary means the player shows no balance.
            _playback.SetCredit(RemainingReadingSummary());
            _playback.SetInfo(PlayerInfo.From(_settingsStore.Settings, _cloudSession.IsSignedIn, _voiceCatalog));

            // Off always hides, Always and AutoHide show unless the auto-hide timer has set the
            // dismissed flag, and WhileReading shows only during a read.
            switch (_settingsStore.Settings.PlaybackControls)
            {
                case PlaybackControlsMode.Off:
                    _playback.Hide();
                    return;
                case PlaybackControlsMode.Always:
                case PlaybackControlsMode.AutoHide:
                    if (_playbackDismissed)
                    {
                        _playback.Hide();
                        return;
                    }
                    _playback.Show(isReading, isPaused, isPreparing, scale);
                    return;
                case PlaybackControlsMode.WhileReading:
                    if (isReading)
                    {
                        _playback.Show(isReading, isPaused, isPreparing, scale);
                        return;
                    }
                    _playback.Hide();
                    return;
                // An unrecognised mode leaves the player as it is.
                default:
                    return;
            }
        }

        /// Schedules an auto-hide for the reading surface — only when the chosen mode hides after a read.
        ///
        /// The timer fires once and then disarms. It is cancelled if a new reading starts before it fires,
        /// so the controls never vanish while the next reading is still starting.
        private void SchedulePlaybackAutoHide()
        {
            // The old timer is cancelled first so at most one auto-hide is pending.
            CancelPlaybackAutoHide();
            if (!PlaybackControlsModes.HidesAfterRead(_settingsStore.Settings.PlaybackControls))
            {
                return;
            }
            // The DispatcherTimer constructor that takes a handler starts the timer at once on the
            // application dispatcher.
            _playbackAutoHide = new DispatcherTimer(
                PlaybackControlsModes.HideDelay,
                DispatcherPriority.Normal,
                (sender, _) =>
                {
                    ((DispatcherTimer)sender!).Stop();
                    // A tick from a timer that has since been cancelled or replaced is ignored,
                    // because only the current timer may dismiss the player.
                    if (!ReferenceEquals(sender, _playbackAutoHide))
                    {
                        return;
                    }
                    _playbackAutoHide = null;
                    // Under Always or AutoHide, the dismissed flag makes the following update hide
                    // the player until the next read clears it.
                    _playbackDismissed = true;
                    UpdatePlaybackController();
                },
                Application.Current.Dispatcher);
        }

        /// Stops and clears the scheduled auto-hide. Also nulls the reference so the next
        /// schedule starts from a clean slate — there's only ever one timer at a time.
        private void CancelPlaybackAutoHide()
        {
            _playbackAutoHide?.Stop();
            _playbackAutoHide = null;
        }

        /// The compact credit balance shown in the player while a cloud voice is selected. Returns null for
        /// the other engines or while the balance is unknown, so the player shows nothing rather than a
        /// misleading figure.
        private string? RemainingReadingSummary()
        {
            var engine = _settingsStore.Settings.TtsEngine;
            if (engine is not (TtsEngineKind.CloudMedium or TtsEngineKind.CloudBest))
            {
                return null;
            }
            var account = _cloudAccount.State.Current;
            // An unknown balance (null credits) shows nothing.
            if (account.Balance.Credits is not decimal credits)
            {
                return null;
            }
            var tier = engine == TtsEngineKind.CloudBest ? ProxyTtsTier.Best : ProxyTtsTier.Medium;
            // The tier comes from the selected engine, so the figure is shown in terms of the
            // voice in use.
            return CreditDisplay.Compact(credits, tier, account.MonthlyAllotment);
        }

        private void ShowError(string message)
        {
            // The exact ordinal match on the signed-out sentinel sends it to its own notice
            // instead of a generic error.
            if (string.Equals(message, RoutingTtsEngine.SignedOutMessage, StringComparison.Ordinal))
            {
                ShowSignedOutNotice();
                return;
            }
            // All other reading errors share this caption.
            ShowError(message, Loc.L("Couldn't Read the Screen"));
        }

        /// Shows one error notice at a time; errors arriving while one is open are folded into it.
        private void ShowError(string message, string caption)
        {
            // TryOpen fails while a notice is open; the folded count is logged instead.
            if (!_errorNotice.TryOpen(message))
            {
                Diagnostics.Log($"[ui] error folded into the notice already shown ({_errorNotice.Folded} so far)");
                return;
            }
            try
            {
                // The notice has no owner window, so it does not depend on which window is
                // showing.
                KrDialog.Notify(null, caption, caption, message);
            }
            finally
            {
                // Close runs even if Notify throws, so a failed notice never blocks later ones.
                _errorNotice.Close();
            }
        }

        /// Failure diagnostics, built on first use and reported through the telemetry service.
        private DiagnosticsTelemetryRecorder FaultDiagnostics =>
            _faultDiagnostics ??= new DiagnosticsTelemetryRecorder(
                (name, properties) => _telemetry.Capture(name, properties),
                null);

        /// Wraps a text recognizer so each OCR measurement is recorded on the UI thread.
        private ITextRecognizer MeasuredForReads(ITextRecognizer inner)
        {
            return new MeasuredTextRecognizer(
                inner,
                measurement =>
                {
                    // When there is no application or dispatcher, the measurement is recorded on
                    // the calling thread.
                    var dispatcher = Application.Current?.Dispatcher;
                    if (dispatcher is null)
                    {
                        FaultDiagnostics.Ocr(measurement);
                        return;
                    }
                    // BeginInvoke queues the record without blocking the recognizer.
                    dispatcher.BeginInvoke(new Action(() => FaultDiagnostics.Ocr(measurement)));
                },
                null);
        }

        private void WireDiagnostics()
        {
            // Each session outcome is forwarded to the failure diagnostics.
            _readingSession.OnSpeechPlanned = runs => FaultDiagnostics.SpeechPlanned(runs);
            _readingSession.OnAudioStarted = () => FaultDiagnostics.AudioStarted();
            _readingSession.OnReadFinished = () => FaultDiagnostics.Finished();
            _readingSession.OnReadFailed = reason => FaultDiagnostics.Failed(reason);
            _readingSession.OnReadStopped = () => FaultDiagnostics.Stopped();
            // The existing OnNewReading handler is kept and chained after diagnostics, so this
            // must run after that handler is set; a later assignment would replace the chain.
            Action? newReading = _readingSession.OnNewReading;
            _readingSession.OnNewReading = () =>
            {
                FaultDiagnostics.NewReading();
                newReading?.Invoke();
            };
        }

        /// Records a read request and adds the read context to the reading_started event. The front app
        /// noted for this read is consumed here.
        private void NoteReadRequested(string kind, Dictionary<string, string> readStarted)
        {
            var settings = _settingsStore.Settings;
            // The request is recorded before the read context is added to the event properties.
            FaultDiagnostics.Requested(DiagnosticsTelemetry.ReadContext.From(kind, settings));
            readStarted["ocr_engine"] = DiagnosticsTelemetry.OcrSettingToken(settings.OcrEngine);
            readStarted["speed"] = DiagnosticsTelemetry.SpeedToken(settings);
            // The front app is added only if NoteFrontApp ran since the last request, and it is
            // cleared either way so a later read never reuses it.
            if (_pendingFrontApp is { } frontApp)
            {
                readStarted["front_app"] = frontApp;
            }
            _pendingFrontApp = null;
        }

        private void NoteFrontApp()
        {
            // The app is captured at note time and held until the next read request consumes it or
            // ForgetFrontApp clears it.
            _pendingFrontApp = DiagnosticsTelemetry.FrontApp(null, false);
        }

        private void ForgetFrontApp()
        {
            _pendingFrontApp = null;
        }

        private static void AddLaunchDiagnostics(Dictionary<string, string> appLaunched, AppSettings settings)
        {
            // Microphone permission is reported as Granted whenever the privacy check does not
            // report it blocked.
            appLaunched["speed"] = DiagnosticsTelemetry.SpeedToken(settings);
            appLaunched["perm_mic"] = DiagnosticsTelemetry.Token(
                MicrophonePrivacy.IsBlocked()
                    ? DiagnosticsTelemetry.PermissionStatus.Denied
                    : DiagnosticsTelemetry.PermissionStatus.Granted);
        }

        private void ReportMicrophoneIfBlocked()
        {
            if (!MicrophonePrivacy.IsBlocked())
            {
                return;
            }
            // A blocked microphone is attributed to the dictate hotkey action.
            FaultDiagnostics.PermissionMissing(
                DiagnosticsTelemetry.Permission.Microphone,
                HotkeyTelemetry.ActionToken(HotkeyAction.Dictate),
                DiagnosticsTelemetry.PermissionStatus.Denied);
        }

        private void ReportImportFailure(Exception error)
        {
            // The failure goes through DiagnosticsTelemetry.ImportFailed, which builds the
            // reported error from the exception.
            FaultDiagnostics.ErrorOccurred(DiagnosticsTelemetry.ImportFailed(error));
        }

        /// A cancelled export is the expected way out of the save window, so it is not reported as a failure.
        private void ReportExportFailure(Exception error, TtsEngineKind? engine = null)
        {
            if (error is OperationCanceledException) { return; }
            // The engine is optional; reading saves pass none.
            FaultDiagnostics.ErrorOccurred(DiagnosticsTelemetry.ExportFailed(error, engine));
        }

        /// The idle model prefetcher, built on first use. It does not download over a metered connection.
        private DictationPrefetcher DictationPrefetch =>
            _dictationPrefetcher ??= new DictationPrefetcher(
                _dictationModels,
                () => !MeteredConnection.IsMetered(),
                Diagnostics.Log,
                null,
                null);
    }
}
