/*
 * Runs one push-to-talk utterance at a time through a three-state machine (Idle, Recording,
 * Finishing) that only the UI thread changes. Begin opens the microphone and posts engine loading
 * to a serial worker, and each sample batch is posted behind it. KeyUp stops the microphone and
 * posts a finish step that reads the engine's text and hands it back to the dispatcher. Engine
 * fields belong to the worker and utterance fields to the UI thread; each side reaches the other
 * only by Post or BeginInvoke. Tier health is updated on the UI thread, so slow or unloadable
 * engines are stepped down on later presses.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using LorvoLix.App.Platform;
using LorvoLix.App.UI;
using LorvoLix.Core.Ai;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Dictation;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Support;

namespace LorvoLix.App.Dictation;

/// <summary>
/// Dictation from holding the key to text where the caret is.
/// One utterance at a time; recognition is handed to a serial worker so the hooks path
/// stays light. Every failure is logged and brings the state back to Idle.
/// </summary>
internal sealed class DictationController : IDisposable
{
    // Cloud and post-processing (shared hooks):
    private readonly DictationCloudClient _cloud;
    /// <summary>
    /// Supplies consent, cleanup, balance and local-target callbacks; every member but AskAiConsent
    /// defaults to a no-op or false, so callers set only what they use.
    /// </summary>
    private readonly Hooks _hooks;
    // The local engine (wish about tier, model store, machine):
    private readonly DictationModelStore _store;
    private readonly DictationHardware _hardware;
    /// <summary>
    /// Where tier health is saved; taken from Devices so it can be redirected away from the real
    /// application data folder.
    /// </summary>
    private readonly string _healthPath;
    /// <summary>
    /// Hardware fingerprint joined to the app version; passed to every Load and Save of the health
    /// file.
    /// </summary>
    private readonly string _healthFingerprint;
    /// <summary>
    /// Read and changed only on the UI thread: Report in TranscribedAsync and Demote, which the
    /// worker reaches through BeginInvoke.
    /// </summary>
    private readonly DictationTierHealth _health;
    private readonly string _device;
    // UI (thread and host):
    private readonly DictationIndicator _indicator;
    /// <summary>
    /// Captured in the constructor, so the controller must be built on the UI thread that later
    /// calls KeyDown and KeyUp.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private readonly Devices _devices;

    // State of the utterance (UI thread):
    private State _state;
    /// <summary>
    /// Set only while recording; KeyUp and Abandon take it and clear the field before stopping or
    /// disposing it.
    /// </summary>
    private IMicrophone? _recorder;
    /// <summary>
    /// Started at key-down when there is no local target; awaited only after recognition and
    /// cleanup, so the slow capture overlaps the recording.
    /// </summary>
    private Task<TextInserter.Target>? _target;
    /// <summary>
    /// When set, the text goes to this callback instead of being typed; it also decides whether
    /// _target is captured at all.
    /// </summary>
    private Action<string>? _localTarget;
    /// <summary>
    /// The effective tier chosen at key-down, which may be lower than the wanted one when its model
    /// is not ready.
    /// </summary>
    private DictationTier _tier;
    private System.Windows.Threading.DispatcherTimer? _recordingLimit;
    /// <summary>
    /// UTC time of key release; the finish step measures how long the text took after it, and tier
    /// health uses that wait.
    /// </summary>
    private DateTime _released;
    /// <summary>
    /// Incremented on every press that reaches recording setup; each press's LoadEngine and Accept
    /// steps carry the value so stale batches can be told apart.
    /// </summary>
    private int _utterance;
    private bool _askingConsent;

    // State of the engine (worker thread):
    private IDictationEngine? _engine;
    /// <summary>
    /// Set when no engine could be loaded; the finish step reports it as the failure instead of a
    /// generic one.
    /// </summary>
    private Exception? _engineFailure;
    /// <summary>
    /// Null unless the engine that really ran differs from the requested tier, either Whisper on
    /// CPU in place of CUDA or the zipformer after a load failure.
    /// </summary>
    private DictationTier? _ranOn;
    /// <summary>
    /// Sample total and loudest batch RMS for the utterance; the finish step uses them to tell
    /// too-short and silent recordings from speech.
    /// </summary>
    private long _sampleCount;
    private double _peakRms;
    private readonly SerialWorker _worker = new SerialWorker("LorvoLix dictation", Diagnostics.Log);
    /// <summary>
    /// Every sample of the utterance, kept for the zipformer's second hearing in ConfirmedSpeech;
    /// cleared by ResetEngine.
    /// </summary>
    private readonly List<float> _recorded = new List<float>();
    /// <summary>
    /// The utterance the worker currently accepts samples for; -1 after a reset, so batches
    /// arriving with no loaded utterance are ignored.
    /// </summary>
    private int _activeUtterance = -1;

    /// <summary>The indicator the controller shows its phases on.</summary>
    internal DictationIndicator Indicator
        => _indicator;

    /// <summary>
    /// True only between utterances; the key handling relies on this to ignore presses while a
    /// previous one is still finishing.
    /// </summary>
    internal bool IsIdle => _state == State.Idle;

    /// <summary>
    /// Devices defaults to Devices.Real, so only a caller that replaces the microphone, engine or
    /// indicator passes one.
    /// </summary>
    public DictationController(DictationCloudClient cloud, Hooks hooks, DictationModelStore store, DictationHardware hardware, string appVersion, Devices? devices = null)
    {
        _cloud = cloud;
        _hooks = hooks;
        _store = store;
        _hardware = hardware;
        _devices = devices ?? Devices.Real;
        _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        _healthPath = _devices.HealthPath;
        _healthFingerprint = HealthFingerprint(hardware, appVersion);
        // Loaded once here; later demotions and reports change this instance and write it back to
        // _healthPath.
        _health = DictationTierHealth.Load(_healthPath, _healthFingerprint);
        _device = DictationSpeedProbe.Device(hardware);
        _indicator = new DictationIndicator(WorkAreaUnderMouse);

        // A key held across sleep or the end of the session produces no key-up:
        Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;
        Microsoft.Win32.SystemEvents.SessionSwitch += OnSessionSwitch;
    }

    /// <summary>
    /// A ShowPhase override replaces the indicator entirely; the indicator is not touched when one
    /// is set.
    /// </summary>
    private void Show(DictationPhase phase)
    {
        var show = _devices.ShowPhase;
        if (show is not null)
        {
            show(phase);
            return;
        }
        _indicator.Show(phase);
    }

    /// <summary>
    /// Falls back to the model store only when no ModelReady override is given.
    /// </summary>
    private bool ModelReady(DictationModel model)
        => _devices.ModelReady?.Invoke(model) ?? _store.IsReady(model);

    // Tier health is kept in the local application data folder:
    private static string HealthPath
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LorvoLix", "dictation-tier.json");

    /// <summary>
    /// For example a fingerprint "abc" and version "2.1" give "abc-2.1", so health saved under one
    /// hardware and version pair is loaded with a different key for another.
    /// </summary>
    private static string HealthFingerprint(DictationHardware hardware, string appVersion)
        => hardware.Fingerprint + "-" + appVersion;

    /// <summary>The speed check result, read anew on each call.</summary>
    private DictationSpeedResult? Check
        => DictationSpeedResult.Load(DictationSpeedResult.DefaultPath, _device);

    /// <summary>The descriptor this press will run with, without loading anything.</summary>
    public DictationTier WantedTier => Wanted(_hardware, Check, _health.Demotions);

    /// <summary>The descriptor wanted at launch, before any controller exists.</summary>
    public static DictationTier WantedAtLaunch(DictationHardware hardware, DictationSpeedResult? check, string appVersion)
        => Wanted(hardware, check, DictationTierHealth.Load(HealthPath, HealthFingerprint(hardware, appVersion)).Demotions);

    /// <summary>The checker that measures how fast this machine runs the engines.</summary>
    public static DictationSpeedChecker SpeedChecker(DictationModelStore store, DictationHardware hardware)
        => new DictationSpeedChecker(
            store,
            DictationSpeedResult.DefaultPath,
            DictationSpeedProbe.Device(hardware),
            DictationSpeedProbe.MayRun,
            DictationSpeedProbe.RunAsync,
            hardware,
            DictationSpeedProbe.HasVulkan(),
            Diagnostics.Log,
            null);

    /// <summary>
    /// Always selects with demoted: false; demotions read from tier health are what lower the
    /// choice.
    /// </summary>
    private static DictationTier Wanted(DictationHardware hardware, DictationSpeedResult? check, int demotions)
        => DictationTierSelector.Select(hardware, check, demotions, demoted: false);

    /// <summary>
    /// A press during Recording or Finishing is ignored, so holding the key and its autorepeat
    /// start only one utterance.
    /// </summary>
    public void KeyDown()
    {
        if (_state != State.Idle)
        {
            return;
        }
        try
        {
            Begin();
        }
        catch
        {
            // A shortcut that cannot even start must at least take its own state
            // (and any microphone it did open) back down.
            Abandon();
            // Rethrows after cleanup so the caller still sees the failure that stopped the start.
            throw;
        }
    }

    /// <summary>
    /// Checks run in a fixed order: privacy block, missing device, consent question, model. Each
    /// early return leaves the state Idle and nothing opened.
    /// </summary>
    private void Begin()
    {
        if (_devices.MicrophoneBlocked())
        {
            Show(new DictationPhase.Failed(
                Loc.L("Dictation needs the microphone. Allow LorvoLix in Settings ▸ Privacy & security ▸ Microphone.")));
            OpenMicrophoneSettings();
            return;
        }
        if (!_devices.HasMicrophone())
        {
            Show(new DictationPhase.Failed(
                Loc.L("No microphone is connected. Connect one and try again.")));
            return;
        }
        // A press answered with the consent question records nothing; the next press records with
        // the chosen setting.
        if (OfferCleanupConsentIfNeeded())
        {
            return;
        }

        var wanted = WantedTier;
        // Effective steps down from the wanted tier to one whose model is ready; WantModel then
        // lets the app fetch the wanted model for later presses.
        _tier = DictationTierSelector.Effective(wanted, ModelReady);
        if (_tier != wanted)
        {
            _hooks.WantModel(wanted);
        }
        var model = DictationTiers.Model(_tier);
        // Reaching here means even the fallback tier has no ready model, which the log reports as
        // the zipformer folder.
        if (model is null || !ModelReady(model))
        {
            Show(new DictationPhase.Failed(
                Loc.L("Dictation is not installed correctly. Reinstall LorvoLix.")));
            Diagnostics.Log("[dictation] the zipformer model is missing from " + _store.Folder(DictationModel.Zipformer));
            return;
        }

        _localTarget = _hooks.LocalTarget();
        // Target capture starts at the press, so the window focused when the key went down is the
        // one typed into later.
        _target = _localTarget is null ? TextInserter.CaptureAsync() : null;
        var utterance = ++_utterance;
        var tier = _tier;
        // Posted before the microphone starts, so on the serial worker the load always runs before
        // the first Accept of this utterance and sets _activeUtterance for it.
        _worker.Post(() => LoadEngine(tier, model, utterance));

        var recorder = _devices.NewMicrophone();
        _recorder = recorder;
        try
        {
            // The callback runs off the UI thread and only posts to the worker, where Accept drops
            // batches whose utterance number no longer matches.
            recorder.Start(samples => _worker.Post(() => Accept(samples, utterance)));
        }
        catch (MicrophoneUnavailableException ex)
        {
            Diagnostics.Log("[dictation] the microphone could not start: " + ex.Message);
            _recorder = null;
            // The engine already posted for loading is released by a reset queued behind it.
            _worker.Post(ResetEngine);
            Show(new DictationPhase.Failed(ex.NoDevice
                ? Loc.L("No microphone is connected. Connect one and try again.")
                : Loc.L("The microphone could not start.")));
            return;
        }

        _state = State.Recording;
        Show(new DictationPhase.Listening());
        // A DispatcherTimer on the UI dispatcher ends the recording after
        // DictationText.MaxRecording even if no key-up ever arrives; KeyUp stops it first on a
        // normal release.
        _recordingLimit = new System.Windows.Threading.DispatcherTimer(
            DictationText.MaxRecording,
            System.Windows.Threading.DispatcherPriority.Normal,
            (_, _) => KeyUp(),
            _dispatcher);
        _recordingLimit.Start();
    }

    /// <summary>
    /// Asks once for consent to the cloud cleanup when it is due. True when the press
    /// was spent on the question (or one is already open) and must not record.
    /// </summary>
    private bool OfferCleanupConsentIfNeeded()
    {
        // If ask() lets another KeyDown run before it returns, this flag makes that press end here
        // instead of opening a second question or recording.
        if (_askingConsent)
        {
            return true;
        }
        var ask = _hooks.AskAiConsent;
        // ShouldAsk receives whether the question was asked, consent given, cleanup skipped and a
        // local target present; when AskAiConsent is null the press is never spent on consent.
        if (ask is null || !DictationConsent.ShouldAsk(
                _hooks.CleanupConsentAsked(),
                _hooks.AiConsentGiven(),
                _hooks.SkipCleanup(),
                _hooks.LocalTarget() is not null))
        {
            return false;
        }

        _askingConsent = true;
        bool agreed;
        try
        {
            agreed = ask();
        }
        finally
        {
            // Cleared in finally so an exception thrown by the question does not leave every later
            // press swallowed.
            _askingConsent = false;
        }
        Diagnostics.Log("[dictation] cleanup consent asked: " + (agreed ? "yes" : "no, typed as heard"));
        // Either answer is confirmed with a notice, and the press ends without recording.
        _hooks.Flash(agreed ? DictationConsent.AgreedNotice : DictationConsent.DeclinedNotice, DictationConsent.NoticeDuration);
        return true;
    }

    /// <summary>
    /// Undoes a press that could not trust its own setup: microphone closed, engine
    /// released if it had been loaded, indicator back down. The worker is touched only
    /// through <see cref="SerialWorker.Post"/>.
    /// </summary>
    private void Abandon()
    {
        _state = State.Idle;
        // Clears everything Begin may have set, in case the exception came after the microphone or
        // timer existed.
        _recordingLimit?.Stop();
        _recordingLimit = null;
        var recorder = _recorder;
        _recorder = null;
        _target = null;
        _localTarget = null;
        try
        {
            recorder?.Dispose();
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"[dictation] the microphone did not close: {ex.Message}");
        }
        // Posted rather than called, because _engine belongs to the worker and LoadEngine for this
        // press may still be queued.
        _worker.Post(ResetEngine);
        try
        {
            // A failure to hide is swallowed so the exception KeyDown rethrows stays the original
            // one.
            _indicator.Hide();
        }
        catch (Exception)
        {
        }
    }

    public void KeyUp()
    {
        // Only a recording utterance can end; this also makes the timer, power and session
        // triggers harmless when nothing is recording.
        if (_state != State.Recording)
        {
            return;
        }
        _recordingLimit?.Stop();
        _recordingLimit = null;
        var recorder = _recorder;
        _recorder = null;
        // Moves to Finishing before any await, so a new key-down is refused until TranscribedAsync
        // or Finish returns the state to Idle.
        _state = State.Finishing;
        _released = DateTime.UtcNow;
        // The indicator says the key was heard even when the writing then fails.
        try
        {
            // The finish runs in finally so the utterance closes even if showing the phase throws.
            Show(new DictationPhase.Writing());
        }
        finally
        {
            // Not awaited: KeyUp returns at once and the rest continues on the dispatcher and the
            // worker.
            FinishAfterLastSamplesAsync(recorder, _tier);
        }
    }

    /// <summary>
    /// Closes the utterance: stops the microphone, then on the worker finishes the engine,
    /// checks the text and hands it to the dispatcher for insertion.
    /// </summary>
    private async Task FinishAfterLastSamplesAsync(IMicrophone? recorder, DictationTier tier)
    {
        try
        {
            if (recorder is not null)
            {
                // The finish step is posted only after StopAsync completes, so sample batches the
                // recorder posted before stopping are queued ahead of it on the serial worker.
                await recorder.StopAsync().ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"[dictation] the microphone did not stop cleanly: {ex.Message}");
        }

        _worker.Post(() =>
        {
            double speech = 0, wait = 0;
            bool silent = false;
            string? text = null;
            Exception? failure = null;
            var ranOn = tier;
            try
            {
                // Dividing the sample count by DictationAudio.SampleRate gives seconds; for
                // example 4000 samples give 0.25 s, below the 0.3 s floor, so the engine is not
                // asked and the text is empty.
                speech = (double)_sampleCount / DictationAudio.SampleRate;
                silent = _peakRms < 0.0005;
                if (speech < 0.3 || silent)
                {
                    // Empty text means nothing was heard; the engine left loaded is released by
                    // ResetEngine in finally.
                    text = string.Empty;
                }
                else
                {
                    var engine = _engine;
                    if (engine is not null)
                    {
                        try
                        {
                            text = engine.Finish();
                        }
                        catch (Exception ex)
                        {
                            failure = ex;
                        }
                        // Cleared before disposal so the ResetEngine in finally does not dispose
                        // the same engine twice.
                        _engine = null;
                        try
                        {
                            engine.Dispose();
                        }
                        catch (Exception ex)
                        {
                            Diagnostics.Log($"[dictation] the engine did not close: {ex.Message}");
                        }
                    }
                    else
                    {
                        // No engine means the load failed; the stored load error is reported, or a
                        // load-failed exception when none was kept.
                        failure = _engineFailure ?? new DictationEngineException(loadFailed: true, "no engine");
                    }
                }
                // On the engine's tier: zipformer's words are not shown to the speech check.
                ranOn = _ranOn ?? tier;
                if (text is not null && ranOn != DictationTier.Zipformer)
                {
                    text = ConfirmedSpeech(text);
                }
                if (silent)
                {
                    Diagnostics.Log($"[dictation] no sound from the microphone (peak RMS {_peakRms:0.000000})");
                }
            }
            catch (Exception ex)
            {
                text = null;
                failure = ex;
            }
            finally
            {
                ResetEngine();
                // The wait covers the microphone stop, queued samples, the engine finish and the
                // speech check, all measured from key release.
                wait = (DateTime.UtcNow - _released).TotalSeconds;
                // Every path ends here, so the UI thread always gets a result, with text null on
                // failure and empty when nothing was heard.
                _dispatcher.BeginInvoke(new Action(() => TranscribedAsync(text, failure, ranOn, speech, silent, wait)));
            }
        });
    }

    /// <summary>
    /// Loads the configured tier for this utterance. Serial-worker step; the previous
    /// engine is released first.
    ///
    /// <para>What actually runs is recorded in <see cref="_ranOn"/>, so the rest of the
    /// utterance reports the engine that really did the work.</para></summary>
    private void LoadEngine(DictationTier tier, DictationModel model, int utterance)
    {
        // Releasing first clears the previous utterance's samples and counters, so each utterance
        // starts from zero.
        ResetEngine();
        _activeUtterance = utterance;

        var load = _devices.LoadEngine;
        // An override engine is used as is with no fallback; its failure is stored and reported at
        // finish.
        if (load is not null)
        {
            try
            {
                _engine = load(tier);
            }
            catch (Exception ex)
            {
                _engineFailure = ex;
            }

            return;
        }

        var start = Stopwatch.StartNew();
        if (tier != DictationTier.Zipformer)
        {
            // The thread count follows the hardware and the current speed check result, read anew
            // for this load.
            var threads = DictationTierSelector.WhisperThreads(_hardware, Check);
            try
            {
                var whisper = new WhisperEngine(
                    Path.Combine(_store.Folder(model), model.Files[0].Name),
                    threads, useGpu: tier == DictationTier.WhisperCuda, true, true);
                _engine = whisper;
                // CUDA was asked for but the engine runs on the CPU, so the utterance and its
                // timing are credited to the CPU tier.
                if (tier == DictationTier.WhisperCuda && !whisper.RunsOnGpu)
                {
                    _ranOn = DictationTier.WhisperCpu;
                }

                Diagnostics.Log(
                    $"[dictation] whisper ({DictationTiers.Name(tier)}{(whisper.RunsOnGpu ? ", graphics card" : "")}) " +
                    $"loaded in {start.ElapsedMilliseconds} ms, {threads} threads");
            }
            catch (Exception ex)
            {
                // A load failure demotes the tier and serves this utterance with the zipformer.
                Diagnostics.Log($"[dictation] the engine failed to load ({DictationTiers.Name(tier)}): {ex.Message}; the zipformer takes over");
                _ranOn = DictationTier.Zipformer;
                // Demote touches tier health, which belongs to the UI thread, so it is sent there
                // instead of run on the worker.
                _dispatcher.BeginInvoke(Demote);
                // Restarted so the zipformer's load time is logged without the failed Whisper
                // attempt.
                start.Restart();
            }
        }
        if (tier == DictationTier.Zipformer || _ranOn == DictationTier.Zipformer)
        {
            try
            {
                _engine = new ZipformerEngine(_store.Folder(DictationModel.Zipformer));
                Diagnostics.Log($"[dictation] zipformer loaded in {start.ElapsedMilliseconds} ms");
            }
            catch (Exception ex)
            {
                _engineFailure = ex;
                Diagnostics.Log($"[dictation] the engine failed to load (light): {ex.Message}");
            }
        }
    }

    private void Accept(float[] samples, int utterance)
    {
        // Batches from an earlier utterance, or arriving after a reset, are dropped so they cannot
        // mix into the current recording.
        if (utterance != _activeUtterance)
        {
            return;
        }
        _sampleCount += samples.Length;
        _recorded.AddRange(samples);
        var rms = DictationText.Rms(samples);
        // Peak, not average, RMS is kept: one loud batch is enough to count the recording as not
        // silent.
        _peakRms = Math.Max(_peakRms, rms);
        var level = DictationText.Level(rms);
        // The level meter is updated on the UI thread; the indicator is reached directly,
        // bypassing any ShowPhase override.
        _dispatcher.BeginInvoke(new Action(() => _indicator.SetLevel(level)));
        // Samples arriving when the engine failed to load are still counted and kept, so the
        // finish step can tell a failure from silence.
        _engine?.Feed(samples);
    }

    /// <summary>Releases the current engine. Serial-worker step.</summary>
    private void ResetEngine()
    {
        var engine = _engine;
        _engine = null;
        try
        {
            engine?.Dispose();
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"[dictation] the engine did not close: {ex.Message}");
        }
        _engineFailure = null;
        _ranOn = null;
        _sampleCount = 0;
        _peakRms = 0;
        _recorded.Clear();
        // Running after every utterance and before every load, this is what keeps one utterance's
        // counts, samples and engine apart from the next.
        _activeUtterance = -1;
    }

    /// <summary>
    /// A short answer gets a second pass with the zipformer over the recorded sound;
    /// when it hears no words, the text is dropped.
    /// </summary>
    private string ConfirmedSpeech(string text)
    {
        if (!DictationText.NeedsSpeechCheck(text))
        {
            return text;
        }

        var start = Stopwatch.StartNew();
        // AsSpan reads the list's buffer in place; this is sound here because only the worker,
        // which is running this step, changes _recorded.
        var heard = ZipformerEngine.HearsWords(
            CollectionsMarshal.AsSpan(_recorded), _store.Folder(DictationModel.Zipformer));
        Diagnostics.Log(
            $"[dictation] speech check on a short answer: {(heard ? "words heard, kept" : "no words, dropped")} " +
            $"({start.ElapsedMilliseconds} ms)");
        return heard ? text : string.Empty;
    }

    private async Task TranscribedAsync(string? raw, Exception? failure, DictationTier tier, double speech, bool silent, double wait)
    {
        try
        {
            if (raw is null)
            {
                Diagnostics.Log($"[dictation] failed ({DictationTiers.Name(tier)}): {failure?.Message}");
                // Only a model that would not open demotes the tier.
                if (failure is DictationEngineException { LoadFailed: true } && tier != DictationTier.WhisperLarge)
                {
                    Demote();
                }
                Finish(new DictationPhase.Failed(
                    Loc.L("Dictation failed. Try again.")));
                return;
            }
            if (raw.Length == 0)
            {
                Finish(new DictationPhase.Failed(
                    DictationText.EmptyMessage(speech, silent)));
                return;
            }
            Diagnostics.Log($"[dictation] {DictationTiers.Name(tier)}: {speech:0.0} s of speech, text after {wait:0.00} s");
            // Report returns true when this wait for this much speech on this tier calls for a
            // step down; the new health is then saved for later presses.
            if (_health.Report(wait, speech, tier))
            {
                _health.Save(_healthPath, _healthFingerprint);
                Diagnostics.Log($"[dictation] too slow on {DictationTiers.Name(tier)}; next time one tier lower");
            }

            await CleanAndInsertAsync(raw).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"[dictation] could not finish: {ex}");
            // Since raw already holds recognized text, it is copied to the clipboard so a failure
            // in cleanup or typing does not lose the words.
            var copied = !string.IsNullOrEmpty(raw)
                && TextInserter.Copy(raw!, "an unexpected failure after recognition") == TextInserter.Outcome.Copied;
            Finish(new DictationPhase.Failed(copied
                ? Loc.L("Could not type here. The text was copied instead.")
                : Loc.L("Dictation failed. Try again.")));
        }
        finally
        {
            // If an exception left the state mid-flight, the controller must not stay busy
            if (_state == State.Finishing)
            {
                _state = State.Idle;
                _localTarget = null;
                _target = null;
            }
        }
    }

    private async Task CleanAndInsertAsync(string raw)
    {
        // A local target gets the recognized text directly, without insertion:
        var input = _localTarget;
        if (input is not null)
        {
            // Cleared before the callback runs, so the same target is not reused by a later
            // utterance even if the callback throws.
            _localTarget = null;
            _target = null;
            input(raw.Trim());
            Finish(new DictationPhase.Done());
            return;
        }

        var text = raw;
        // Cleanup runs only with AI consent and when not skipped; otherwise the recognized text is
        // typed as it is.
        if (_hooks.AiConsentGiven() && !_hooks.SkipCleanup())
        {
            Show(new DictationPhase.Tidying());
            DictationCloudClient.Cleaned? cleaned = null;
            try
            {
                // Exceptions other than PlanRequiredException reach TranscribedAsync, which copies
                // the raw text.
                cleaned = await _cloud.CleanupAsync(raw).ConfigureAwait(true);
            }
            catch (PlanRequiredException)
            {
                // The plan has no cleanup and its free tries are used up: the raw text is typed.
                Diagnostics.Log("[dictation] the plan has no cleanup and its free tries are used; typing the raw text");
                _hooks.OnCleanupRefused();
            }
            if (cleaned is not null)
            {
                // The guard compares the cleaned text to the raw text; a refused cleanup still
                // counts as run and still reports the balance.
                if (DictationGuard.Accept(raw, cleaned.Text))
                {
                    text = cleaned.Text.Trim();
                }
                else
                {
                    Diagnostics.Log("[dictation] the cleanup was refused by the guard; typing the raw text");
                }
                if (cleaned.Balance is { } balance)
                {
                    _hooks.OnBalance(balance);
                }
                _hooks.OnCleanupRan();
            }
        }

        // Awaited only now, long after the press; a capture that found no window gives null and
        // the text goes to the clipboard.
        var target = _target is null ? null : await _target.ConfigureAwait(true);
        _target = null;
        var outcome = TextInserter.Outcome.Lost;
        if (target is null)
        {
            outcome = TextInserter.Copy(text, "no window to type into");
        }
        else
        {
            // The character before the caret lets Spaced decide how the text joins what is already
            // there.
            var context = await TextInserter.CharacterBeforeCaretAsync(target).ConfigureAwait(true);
            outcome = await TextInserter
                .InsertAsync(target, DictationText.Spaced(text, context))
                .ConfigureAwait(true);
        }

        // Copied and Lost both show a failure, but only Copied tells the user the text is on the
        // clipboard.
        Finish(outcome switch
        {
            TextInserter.Outcome.Copied => new DictationPhase.Failed(
                Loc.L("Could not type here. The text was copied instead.")),
            TextInserter.Outcome.Lost => new DictationPhase.Failed(
                Loc.L("Dictation failed. Try again.")),
            _ => new DictationPhase.Done(),
        });
    }

    private void Finish(DictationPhase phase)
    {
        // Idle is set before showing the phase, so a Show that throws still leaves the controller
        // ready for the next press.
        _state = State.Idle;
        Show(phase);
    }

    private void Demote()
    {
        // Runs only on the UI thread: called from TranscribedAsync or sent from LoadEngine through
        // BeginInvoke.
        _health.Demote();
        _health.Save(_healthPath, _healthFingerprint);
    }

    private void OnPowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        // Suspend is handled like a key release, so the recording is transcribed instead of being
        // left open across sleep.
        if (e.Mode == Microsoft.Win32.PowerModes.Suspend)
        {
            // SystemEvents raises this on its own thread, so KeyUp is sent to the dispatcher where
            // the state lives.
            _dispatcher.BeginInvoke(KeyUp);
        }
    }

    private void OnSessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
    {
        // Losing the console, a remote disconnect or locking the session each end the utterance,
        // since the key-up will not be seen.
        if (e.Reason is Microsoft.Win32.SessionSwitchReason.ConsoleDisconnect
            or Microsoft.Win32.SessionSwitchReason.RemoteDisconnect
            or Microsoft.Win32.SessionSwitchReason.SessionLock)
        {
            _dispatcher.BeginInvoke(KeyUp);
        }
    }

    // Opening the settings page must never bring the app down.
    private static void OpenMicrophoneSettings()
    {
        try
        {
            using var process = Process.Start(
                new ProcessStartInfo("ms-settings:privacy-microphone") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // No settings app: the notice already told the way.
            Diagnostics.Log($"[dictation] could not open the microphone settings: {ex.Message}");
        }
    }

    /// <summary>
    /// Work area of the monitor under the cursor, for placing the indicator.
    /// Null when the screens cannot be read.
    /// </summary>
    internal static System.Drawing.Rectangle? WorkAreaUnderMouse()
    {
        try
        {
            // Passed to the indicator as a function, so the monitor is read each time it is
            // placed.
            return System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position).WorkingArea;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public void Dispose()
    {
        // Removes the static event handlers first so SystemEvents no longer keeps the controller
        // alive or calls it.
        Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        Microsoft.Win32.SystemEvents.SessionSwitch -= OnSessionSwitch;
        _recorder?.Dispose();
        // The reset is queued before the worker is disposed, so any loaded engine is released on
        // the worker thread.
        _worker.Post(ResetEngine);
        _worker.Dispose();
    }

    /// <summary>What the controller asks of the rest of the app.</summary>
    internal sealed class Hooks
    {
        /// <summary>
        /// When null, the consent question is never asked and every press records directly.
        /// </summary>
        public Func<bool>? AskAiConsent { get; init; }
        public Func<bool> AiConsentGiven { get; init; } = () => false;
        public Action<decimal> OnBalance { get; init; } = _ => { };
        /// <summary>
        /// Called at each key-down and also while deciding on consent; a non-null result bypasses
        /// cleanup and insertion.
        /// </summary>
        public Func<Action<string>?> LocalTarget { get; init; } = () => null;
        /// <summary>The tier that was wanted but whose model is not ready.</summary>
        public Action<DictationTier> WantModel { get; init; } = _ => { };
        public Func<bool> SkipCleanup { get; init; } = () => false;
        public Action OnCleanupRefused { get; init; } = () => { };
        public Action OnCleanupRan { get; init; } = () => { };
        public Func<bool> CleanupConsentAsked { get; init; } = () => false;
        /// <summary>Shows a short notice for the given time.</summary>
        public Action<string, TimeSpan> Flash { get; init; } = (_, _) => { };
    }

    /// <summary>
    /// Idle to Recording in Begin, Recording to Finishing in KeyUp, and back to Idle in Finish or
    /// the finally of TranscribedAsync.
    /// </summary>
    private enum State
    {
        Idle,
        Recording,
        Finishing,
    }

    /// <summary>What the pipeline reaches outside itself: the microphone, the engine, the indicator, the tier health store.</summary>
    internal sealed class Devices
    {
        /// <summary>Whether a model is ready on the device.</summary>
        public Func<DictationModel, bool>? ModelReady { get; init; }
        /// <summary>Loads the engine for a tier in place of the real engines.</summary>
        public Func<DictationTier, IDictationEngine>? LoadEngine { get; init; }
        /// <summary>Shows a phase in place of the indicator.</summary>
        public Action<DictationPhase>? ShowPhase { get; init; }
        /// <summary>Microphone access "Deny" in Windows.</summary>
        public Func<bool> MicrophoneBlocked { get; init; } = MicrophonePrivacy.IsBlocked;
        /// <summary>
        /// Checked only after the privacy check, so a blocked microphone reports the privacy
        /// setting rather than a missing device.
        /// </summary>
        public Func<bool> HasMicrophone { get; init; }
            = () => MicrophoneRecorder.HasCaptureDevice;
        /// <summary>Creates the microphone.</summary>
        public Func<IMicrophone> NewMicrophone { get; init; }
            = () => new MicrophoneRecorder();
        /// <summary>Where the tier health is stored.</summary>
        public string HealthPath { get; init; } = DictationController.HealthPath;

        /// <summary>
        /// The shared default with no overrides, used when the constructor is given no Devices.
        /// </summary>
        public static Devices Real { get; } = new();
    }
}
