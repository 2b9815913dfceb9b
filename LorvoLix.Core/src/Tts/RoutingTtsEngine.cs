/*
 * Routes every read to one of several speech engines, chosen from settings, stored secrets,
 * license and connectivity, and moves a read that cannot be spoken onto a single fallback voice.
 * Speak asks the registry for the selected engine and its fallback, may switch to the fallback
 * before trying the selected engine, and then speaks. The constructor wires each engine's
 * callbacks once; they act only while that engine is the active one, and they feed the
 * spoken-audio log and the consumer's handlers. A failure before audio goes through
 * HandleEngineError and a failure after speech began goes through ContinueOnDevice; each switches
 * at most once per read and reports the cause through OnFallback, OnVoiceFallback and
 * OnMeteredFallback. Stop, Seek and live speed changes act on whichever engine is active, and
 * BeginReading sets whether a failed engine is skipped for the rest of a multi-paragraph read.
 */
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Audio;
using LorvoLix.Core.Licensing;
using LorvoLix.Core.Models;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Tts.Cloud;

namespace LorvoLix.Core.Tts;

/// <summary>
/// The engine the reader talks to. Each read asks <see cref="TtsEngineRegistry.Select"/> which engine
/// the settings, secrets and license allow, and speaks with it until the next read.
///
/// When the chosen engine cannot speak, because it needs the network and there is none or because
/// trying it failed, the read continues on the fallback voice from where speech stopped.
/// <see cref="OnFallback"/> reports each switch with its cause and whether the fallback voice spoke.
/// </summary>
public sealed class RoutingTtsEngine : ITtsEngine, ILiveSpeedEngine, INetworkWaitProbe
{
    /// <summary>
    /// Resolves the selected engine (Select), its fallback (FallbackFor), sign-in waits and
    /// refusals, and owns the on-device engine that many checks here compare against by reference.
    /// </summary>
    private readonly TtsEngineRegistry _registry;
    /// <summary>
    /// Read afresh at every decision, so a settings change takes effect at the next Speak, rate
    /// query or Seek check without rebuilding this object.
    /// </summary>
    private readonly Func<AppSettings> _settings;
    private readonly ISecretStore _secrets;
    private readonly ILicense _license;
    private readonly IConnectivity _connectivity;
    /// <summary>
    /// Every Pause, Resume, Stop and Seek goes to whatever engine this holds, and IsActive compares
    /// each callback's engine against it by reference.
    /// </summary>
    private ITtsEngine _active;
    /// <summary>
    /// True only while the read speaks on the selected engine and that engine needs the network;
    /// HandleEngineError offers a fallback only when it is set, so every switch to a fallback
    /// clears it.
    /// </summary>
    private bool _activeRequiresNetwork;

    /// <summary>The kind reported for <see cref="_active"/> while it is not the on-device engine.</summary>
    private TtsEngineKind _activeKind;
    /// <summary>
    /// Set by the active engine's OnSpeechStarted; once true, a failure counts as mid-read, and
    /// HandleEngineError then reports the error without switching voices.
    /// </summary>
    private bool _speechStarted;
    /// <summary>
    /// Marks that this read already runs on a fallback, which keeps the chain to one rung: both
    /// failure paths refuse a second switch while it is set.
    /// </summary>
    private bool _fellBack;
    /// <summary>
    /// Set by Stop and cleared by Speak, so errors and mid-read failures raised during or after a
    /// stop start no fallback.
    /// </summary>
    private bool _stopped;
    /// <summary>
    /// Null until the first Speak; replaced by the trimmed remainder when a read continues partway
    /// through on the fallback.
    /// </summary>
    private IReadOnlyList<SpeechRun>? _lastRuns;
    /// <summary>
    /// The rate last handed to the active engine. It is recomputed on every switch because each
    /// engine kind has its own rate in the settings.
    /// </summary>
    private float _lastRate;

    /// <summary>
    /// Which engine and which voices the current read is speaking with, captured when the read
    /// begins. It decides whether a Seek may go through rather than a re-speak; null before any Speak.
    /// </summary>
    private readonly record struct VoiceChoice(
        TtsEngineKind Kind, string? Hebrew, string? English)
    {
        /// <summary>The voices the given kind would speak with under these settings.</summary>
        public static VoiceChoice Of(TtsEngineKind kind, AppSettings s) => kind switch
        {
            TtsEngineKind.Edge => new VoiceChoice(kind,
                EdgeVoice(s.EdgeHebrewVoiceId, "he"), EdgeVoice(s.EdgeEnglishVoiceId, "en")),
            TtsEngineKind.CloudMedium => Premium(kind, s.CloudMediumVoiceId, ProxyTtsTier.Medium),
            TtsEngineKind.CloudBest => Premium(kind, s.CloudBestVoiceId, ProxyTtsTier.Best),

            // Every other kind speaks with the system voices from the settings.
            _ => s.BilingualEnabled
                ? new VoiceChoice(kind, s.HebrewVoiceId, s.EnglishVoiceId)
                : new VoiceChoice(kind, SingleVoice(s), SingleVoice(s)),
        };

        /// <summary>
        /// A null or empty configured id resolves to the catalog default for the language, so a
        /// blank setting and an explicit choice of the default compare equal.
        /// </summary>
        private static string? EdgeVoice(string? configured, string language) =>
            string.IsNullOrEmpty(configured)
                ? Edge.EdgeVoiceCatalog.DefaultFor(language)
                : configured;

        /// <summary>The premium voice for the configured tier, per script.</summary>
        private static VoiceChoice Premium(TtsEngineKind kind, string? chosen, ProxyTtsTier tier) =>
            new(kind, PremiumVoiceCatalog.VoiceIdFor(chosen, tier, TextScript.Hebrew),
                PremiumVoiceCatalog.VoiceIdFor(chosen, tier, TextScript.Latin));

        /// <summary>A single-voice system names one voice, in whichever of the two slots it is set in.</summary>
        private static string? SingleVoice(AppSettings s) =>
            string.IsNullOrEmpty(s.SingleVoiceId) ? s.EnglishVoiceId : s.SingleVoiceId;
    }

    /// <summary>
    /// The voices at the moment this read began. Null before any Speak, and compared at Seek time so a
    /// voice changed mid-read is re-spoken rather than seeked into.
    /// </summary>
    private VoiceChoice? _spokenChoice;

    /// <summary>
    /// What the active engine reported just before its OnError. Consumed by the engine's next error,
    /// whether or not the fallback is allowed to happen.
    /// </summary>
    private Exception? _pendingFailure;

    /// <summary>
    /// The fallback the current read performed, so a later failure on the fallback voice is reported
    /// with the fallback's cause. Reset on every Speak.
    /// </summary>
    private TtsFallbackReport? _readFallback;

    /// <summary>
    /// Whether the current read keeps what its fallback learned across paragraphs. Set by BeginReading.
    /// </summary>
    private bool _keepsFallbackThisRead;

    /// <summary>
    /// The engine a fallback failed on while <see cref="_keepsFallbackThisRead"/> is set, so the next
    /// paragraph is spoken on the fallback rather than retried on the broken engine. Cleared by
    /// BeginReading.
    /// </summary>
    private TtsEngineKind? _failedKindThisRead;

    private Action<TextRange, double>? _onWordBoundary;
    private Action? _onFinish;
    private Action<string>? _onError;
    private Action? _onSpeechStarted;

    /// <summary>
    /// A null connectivity means the device is always treated as online, so the offline branches
    /// never fire; recordsSpokenAudio only turns the spoken-audio log on or off.
    /// </summary>
    public RoutingTtsEngine(TtsEngineRegistry registry, Func<AppSettings> settings, ISecretStore secrets, ILicense license, IConnectivity? connectivity = null, bool recordsSpokenAudio = false)
    {
        _registry = registry;
        _settings = settings;
        _secrets = secrets;
        _license = license;
        _connectivity = connectivity ?? new AlwaysOnlineConnectivity();
        // Until the first Speak the on-device engine is active, so ActiveKind reports OnDevice,
        // and Pause or Stop go to it.
        _active = registry.OnDeviceEngine;
        SpokenLog = new SpokenAudioLog(recordsSpokenAudio);
        // Every engine forwards only while it is the active one, so anything a replaced engine
        // reports late does not reach the handlers.
        foreach (var engine in registry.AllEngines)
        {
            // Each handler below compares this engine with _active at the moment it fires, not at
            // the moment it was wired.
            var source = engine;
            engine.OnWordBoundary = (range, time) =>
            {
                if (!IsActive(source))
                {
                    return;
                }
                // The word is logged before the consumer's handler runs, so SpokenPieces read from
                // inside that handler already include it.
                SpokenLog.NoteWordSpoken(range);
                _onWordBoundary?.Invoke(range, time);
            };
            engine.OnFinish = () =>
            {
                if (!IsActive(source))
                {
                    return;
                }
                SpokenLog.MarkUtteranceFinished();
                _onFinish?.Invoke();
            };
            engine.OnSpeechStarted = () =>
            {
                if (!IsActive(source))
                {
                    return;
                }
                // Moves the read from the before-audio stage to the mid-read stage for
                // HandleEngineError.
                _speechStarted = true;
                _onSpeechStarted?.Invoke();
            };
            engine.OnError = message =>
            {
                if (!IsActive(source))
                {
                    Log?.Invoke("[tts] error from a replaced engine ignored");
                    return;
                }
                HandleEngineError(message);
            };
            if (engine is ITtsFailureSource failureSource)
            {
                failureSource.OnFailure = failure =>
                {
                    // Stored rather than reported: the engine raises its error right after, and
                    // HandleEngineError is the single exit.
                    if (IsActive(source))
                    {
                        // Kept only for the active engine. HandleEngineError or ContinueOnDevice
                        // takes and clears it, and Speak clears it too, so an exception never
                        // carries over into another read.
                        _pendingFailure = failure;
                    }
                };
            }
            if (engine is IHeardAudioSource heardSource)
            {
                heardSource.OnAudioStarted = start =>
                {
                    if (IsActive(source))
                    {
                        SpokenLog.AudioStarted(
                            start.ReceivedMp3,
                            start.PlaybackRate,
                            start.StartSeconds,
                            start.PreviousHeardUntil);
                    }
                };
            }
            // An engine that can fail after speech started continues on the fallback voice from
            // where it stopped.
            if (engine is ISpeechContinuationSource continuationSource)
            {
                continuationSource.OnFailedAfterStart = (resumeAt, message) =>
                {
                    if (!IsActive(source))
                    {
                        Log?.Invoke("[tts] a mid-read failure from a replaced engine ignored");
                        return;
                    }
                    // resumeAt is a global text offset; ContinueOnDevice trims the read's runs to
                    // begin there.
                    ContinueOnDevice(resumeAt, message);
                };
            }
        }
    }

    /// <summary>
    /// Reference equality: an engine is active only if it is the very instance held in _active.
    /// </summary>
    private bool IsActive(ITtsEngine engine) => ReferenceEquals(engine, _active);

    /// <summary>
    /// Replaces the active engine with another, stopping the old one at once.
    /// </summary>
    private void ReplaceActiveEngine(ITtsEngine next, TtsEngineKind nextKind)
    {
        // Re-selecting the engine that is already active leaves it running, and Speak then calls
        // Speak on it again directly.
        if (IsActive(next))
        {
            return;
        }
        var old = _active;
        if (old.IsSpeaking || old.IsPaused)
        {
            Log?.Invoke($"[tts] engine crossover while speaking: {ActiveKind} → {nextKind}, stopping the old engine");
        }
        // _active is switched before the old engine is stopped, so any callback the old engine
        // raises from inside Stop already fails IsActive and is dropped.
        _active = next;
        old.Stop();
    }

    /// <summary>What the reader actually heard this session; recorded only when the constructor
    /// asks for it.</summary>
    public SpokenAudioLog SpokenLog { get; }

    /// <summary>
    /// The heard pieces, measured against the active engine's playback position while it is speaking
    /// or paused and can report one.
    /// </summary>
    public IReadOnlyList<SpokenPiece> SpokenPieces
    {
        get
        {
            // Null is passed when the active engine is idle or is not a heard-audio source.
            double? point = _active is IHeardAudioSource heardSource && (_active.IsSpeaking || _active.IsPaused)
                ? heardSource.PlaybackPosition
                : null;
            return SpokenLog.Pieces(point);
        }
    }

    /// <summary>
    /// The consumer wires these once and they cover every engine. The handlers check that the engine
    /// reporting is still the active one.
    /// </summary>
    public Action<TextRange, double>? OnWordBoundary
    {
        get => _onWordBoundary;
        set => _onWordBoundary = value;
    }

    public Action? OnFinish
    {
        get => _onFinish;
        set => _onFinish = value;
    }

    public Action<string>? OnError
    {
        get => _onError;
        set => _onError = value;
    }

    public Action? OnSpeechStarted
    {
        get => _onSpeechStarted;
        set => _onSpeechStarted = value;
    }

    /// <summary>
    /// Raised when a read starts on the fallback voice because the device is offline.
    /// </summary>
    public Action? OnOfflineFallback { get; set; }

    /// <summary>
    /// Raised with a readable notice when the read continues on another voice than the one chosen.
    /// </summary>
    public Action<string>? OnVoiceFallback { get; set; }

    /// <summary>
    /// Raised when a paid cloud engine failed and the fallback voice took over the read, with the
    /// engine that failed and its failure.
    /// </summary>
    public Action<TtsEngineKind, Exception?>? OnMeteredFallback { get; set; }

    /// <summary>
    /// Raised when the chosen engine needs a sign-in that is not held and the read continues on the
    /// on-device voice.
    /// </summary>
    public Action<TtsEngineKind>? OnSignInRequired { get; set; }

    /// <summary>
    /// What a failed read says to a signed-out account. Shared by the shell and by Speak, so the two
    /// can never disagree.
    /// </summary>
    public static string SignedOutMessage =>
        Localization.Loc.L("You are signed out, so the cloud voices are off. Sign in again to read with them.");

    /// <summary>
    /// Raised when the reader does not speak with the engine it was asked for, with the cause, the
    /// stage, and whether the fallback voice spoke.
    /// </summary>
    public Action<TtsFallbackReport>? OnFallback { get; set; }

    /// <summary>
    /// An optional diagnostic sink. Every call site uses a null-conditional invoke, so leaving it
    /// unset only drops log lines.
    /// </summary>
    public Action<string>? Log { get; set; }

    public bool IsSpeaking => _active.IsSpeaking;

    public bool IsPaused => _active.IsPaused;

    /// <summary>
    /// Whether the next read will try a network voice rather than falling back up front.
    /// </summary>
    public bool WillWaitForNetwork
    {
        get
        {
            var s = _settings();
            // A selection that does not need the network right now never waits.
            if (!_registry.Select(s, _secrets, _license).NeedsNetworkNow)
            {
                return false;
            }
            // toFree means the fallback is the free cloud voice rather than the on-device engine.
            // Then being offline alone triggers the up-front fallback, while a fallback to the
            // on-device voice also needs the OfflineFirst entitlement. Example: a network engine
            // whose fallback is on-device, offline and without the entitlement, makes the inner
            // test false, so this returns true and the read still tries the network.
            var toFree = !ReferenceEquals(_registry.FallbackFor(s.TtsEngine).Engine, _registry.OnDeviceEngine);
            return !(toFree ? !_connectivity.IsOnline : ProactiveOfflineFallback);
        }
    }

    /// <summary>
    /// The engine the next read would speak with, computed the same way Speak does. Consumers compare
    /// this against the engine that is currently playing, to tell whether a Play press would cross
    /// engines rather than resume or start the same read again.
    /// </summary>
    public ITtsEngine NextReadEngine
    {
        get
        {
            var s = _settings();
            var selected = _registry.Select(s, _secrets, _license);
            var fallback = _registry.FallbackFor(s.TtsEngine);
            var toFree = !ReferenceEquals(fallback.Engine, _registry.OnDeviceEngine);
            // Mirrors the up-front test in Speak, except for the check that the fallback can speak
            // the text, which needs runs this property does not have.
            var proactive = selected.NeedsNetworkNow && (toFree ? !_connectivity.IsOnline
                                                                : ProactiveOfflineFallback);
            return proactive && !ReferenceEquals(selected.Engine, fallback.Engine) ? fallback.Engine : selected.Engine;
        }
    }

    /// <summary>Whether the device is offline and the license allows falling back up front.</summary>
    private bool ProactiveOfflineFallback =>
        !_connectivity.IsOnline && _license.IsEntitled(PremiumFeature.OfflineFirst);

    /// <summary>
    /// Starts a read: sets whether the fallback memory is kept across its paragraphs and clears the
    /// engine that failed. The consumer calls this once per read rather than on every Speak.
    /// </summary>
    public void BeginReading(bool keepingFallback = false)
    {
        // _failedKindThisRead is cleared here and not in Speak. That keeps a failed engine skipped
        // across the paragraphs of one read, and it is tried again on the next read.
        _keepsFallbackThisRead = keepingFallback;
        _failedKindThisRead = null;
    }

    public void Speak(IReadOnlyList<SpeechRun> runs, float rate)
    {
        // Records how far the previous read was heard before the engine may be replaced or
        // restarted.
        NoteInterruption();
        var s = _settings();
        var selected = _registry.Select(s, _secrets, _license);
        // Holds the selected kind and its voices, not the fallback's, so Seek compares current
        // settings against what was selected.
        _spokenChoice = VoiceChoice.Of(selected.Kind, s);
        // The fallback is looked up for the engine kind configured in settings, not for the kind
        // the selection resolved to.
        var fallback = _registry.FallbackFor(s.TtsEngine);
        var toFree = !ReferenceEquals(fallback.Engine, _registry.OnDeviceEngine);
        // Falls back up front only when the fallback differs from the selected engine and can speak
        // the whole text.
        var proactiveFallback = selected.NeedsNetworkNow
            && (toFree ? !_connectivity.IsOnline : ProactiveOfflineFallback)
            && !ReferenceEquals(selected.Engine, fallback.Engine)
            && FallbackCanSpeak(fallback.Engine, runs);
        // On a kept read, an engine that already failed this read goes straight to its fallback.
        var fellBack = !proactiveFallback && _keepsFallbackThisRead && _failedKindThisRead == selected.Kind
            && selected.RequiresNetwork && !ReferenceEquals(selected.Engine, fallback.Engine)
            && FallbackCanSpeak(fallback.Engine, runs);
        // Example: a network engine is selected, the device is offline, the fallback is on-device
        // with the entitlement held, and the text is speakable. proactiveFallback is true, and the
        // on-device engine becomes active without the network engine being tried.
        var target = proactiveFallback || fellBack ? fallback : selected;
        ReplaceActiveEngine(target.Engine, target.Kind);
        // In that example this is false, so a later error from the on-device engine is reported
        // rather than moved to another voice.
        _activeRequiresNetwork = selected.RequiresNetwork && !proactiveFallback && !fellBack;
        // A kept-read fallback or an offline fallback to the free cloud voice stores Edge, and a
        // kept-read fallback to the on-device voice stores the fallback's kind. Otherwise the
        // selected kind is stored, and ActiveKind overrides it with OnDevice whenever the
        // on-device engine is the one speaking.
        _activeKind = fellBack ? (toFree ? TtsEngineKind.Edge : fallback.Kind)
            : proactiveFallback && toFree ? TtsEngineKind.Edge : selected.Kind;
        _speechStarted = false;
        _fellBack = (proactiveFallback && toFree) || fellBack;
        _stopped = false;
        _pendingFailure = null;
        _lastRuns = runs;
        // A kept-read fallback makes no fresh report, so errors later in this paragraph are passed
        // on with their own message.
        _readFallback = fellBack ? null : SelectionFallback(s, selected, proactiveFallback, runs, toFree);
        // Computed after the switch, because the rate depends on which engine is now active.
        _lastRate = EffectiveRate();
        if (proactiveFallback)
        {
            OnOfflineFallback?.Invoke();
        }
        if (_readFallback is { } selectionFallback)
        {
            OnFallback?.Invoke(selectionFallback);
        }
        // Applies only when the selection resolved to the on-device engine because the configured
        // engine waits for a sign-in. The user is told, and reading goes on if the active voice
        // can speak the text.
        if (ReferenceEquals(selected.Engine, _registry.OnDeviceEngine)
            && _registry.SelectionAwaitsSignIn(s, _secrets, _license))
        {
            Log?.Invoke($"[tts] {s.TtsEngine} needs a sign-in; reading without it");
            OnSignInRequired?.Invoke(s.TtsEngine);
            if (!FallbackCanSpeak(_active, runs))
            {
                // A voice that cannot speak this text, so the user gets the reason nothing is read.
                _onError?.Invoke(RoutingTtsEngine.SignedOutMessage);
                // Returns before the engine is asked to speak, so the signed-out text is the only
                // outcome of this Speak.
                return;
            }
            OnVoiceFallback?.Invoke(Localization.Loc.L(
                "You are signed out. Continuing with the voice built into Windows."));
        }
        // A refusal the on-device voice cannot speak past begins the read with the refusal.
        if (_readFallback is { LocalVoiceSpoke: false } blocked)
        {
            // Only a refusal report can get here, because an offline report always records that
            // the local voice spoke.
            Log?.Invoke($"[tts] {blocked.From} refused at selection ({blocked.Reason}); the on-device voice cannot speak this text");
            _onError?.Invoke(blocked.ErrorText());
            return;
        }
        // The utterance is opened in the log before the engine starts, so the first word boundary
        // lands in it.
        SpokenLog.BeginUtterance(ActiveKind, runs, _lastRate);
        _active.Speak(runs, _lastRate);
    }

    /// <summary>
    /// The fallback decided at selection: offline, or a refusal the registry reports for an engine
    /// the selection replaced with the on-device voice. Null when there is none.
    /// </summary>
    private TtsFallbackReport? SelectionFallback(AppSettings settings, TtsProviderDescriptor descriptor,
        bool skippedOffline, IReadOnlyList<SpeechRun> runs, bool toFree)
    {
        // An offline skip always records that the local voice spoke, since Speak skips up front
        // only when the fallback can speak every run.
        if (skippedOffline)
        {
            return new TtsFallbackReport(descriptor.Kind, TtsFallbackCause.Offline, "offline", null,
                TtsFallbackStage.Selection, true, null, toFree);
        }
        // Edge is excluded, and the selection must have landed on the on-device engine, so a
        // refusal is reported only when the on-device voice replaced a non-Edge engine.
        if (settings.TtsEngine is not TtsEngineKind.Edge
            && ReferenceEquals(descriptor.Engine, _registry.OnDeviceEngine)
            && _registry.Refusal(settings, _secrets, _license) is { } refusal)
        {
            var (cause, reason) =
                TtsFallbackClassifier.OfRefusal(settings.TtsEngine, refusal);
            // The report names the configured engine rather than the descriptor's kind, and it
            // never claims the free cloud voice spoke.
            return new TtsFallbackReport(settings.TtsEngine, cause, reason, null,
                TtsFallbackStage.Selection, FallbackCanSpeak(runs), null, false);
        }
        return null;
    }

    public TtsEngineKind ActiveEngineKind => ActiveKind;

    /// <summary>
    /// The on-device engine always reports OnDevice, whatever _activeKind holds; any other engine
    /// reports the kind stored at the last switch.
    /// </summary>
    private TtsEngineKind ActiveKind =>
        ReferenceEquals(_active, _registry.OnDeviceEngine) ? TtsEngineKind.OnDevice : _activeKind;

    /// <summary>
    /// Records where the active engine had reached at an interruption the caller causes, so words
    /// that began but were not heard are not counted.
    /// </summary>
    private void NoteInterruption()
    {
        // Only a heard-audio source that is speaking or paused has a position worth recording;
        // otherwise nothing is logged.
        if (_active is IHeardAudioSource heardSource && (_active.IsSpeaking || _active.IsPaused))
        {
            SpokenLog.Interrupt(heardSource.PlaybackPosition);
        }
    }

    /// <summary>
    /// The rate for the active engine: its kind's own rate, or the general rate on the on-device voice.
    /// </summary>
    private float EffectiveRate()
    {
        var s = _settings();
        // Example: with the free cloud voice active after a fallback, _activeKind is Edge, so the
        // Edge rate applies even though the configured engine was another one.
        return !ReferenceEquals(_active, _registry.OnDeviceEngine)
            ? s.SpeechRateFor(_activeKind)
            : s.SpeechRate;
    }

    /// <summary>
    /// The rate applied comes from the settings through EffectiveRate, so each engine kind gets its
    /// own rate, and _lastRate changes only when the engine accepts it.
    /// </summary>
    public bool TryApplyLiveSpeed(float rate)
    {
        // An engine without live speed makes this return false, which leaves the change to the
        // caller.
        if (_active is not ILiveSpeedEngine active)
        {
            return false;
        }

        var effective = EffectiveRate();
        if (_active is not IHeardAudioSource heardSource)
        {
            if (!active.TryApplyLiveSpeed(effective))
            {
                return false;
            }
            _lastRate = effective;
            return true;
        }

        // The playback position is read before the change, so the heard log switches rate there.
        double? boundaryPosition = _active.IsSpeaking || _active.IsPaused
            ? heardSource.PlaybackPosition
            : null;
        // If the engine refuses, the log is left untouched, so no rate switch is recorded at the
        // sampled position.
        if (!active.TryApplyLiveSpeed(effective))
        {
            return false;
        }
        if (boundaryPosition is { } playbackPosition)
        {
            // The new multiplier is read after the change and pinned to the position sampled
            // before it, so audio already heard keeps the old rate.
            SpokenLog.ChangeRate(heardSource.PlaybackMultiplier, playbackPosition);
        }
        _lastRate = effective;
        return true;
    }

    public void Pause() => _active.Pause();

    public void Resume() => _active.Resume();

    public void Stop()
    {
        // Sampled before stopping, while the engine can still report a position.
        NoteInterruption();
        // Set before stopping, so an error the engine raises from inside Stop reaches
        // HandleEngineError already flagged and is ignored.
        _stopped = true;
        _active.Stop();
    }

    /// <summary>
    /// Returns false when the voice or engine changed or the active engine cannot seek. In both
    /// cases the heard log is cut at the current position.
    /// </summary>
    public bool Seek(int globalOffset)
    {
        // A voice changed since the read began is not seeked into; the caller re-speaks instead.
        if (VoiceChangedSinceSpeak() || !_active.Seek(globalOffset))
        {
            // When the voice changed, the active engine's Seek is never called, because the
            // condition short-circuits.
            NoteInterruption();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Whether the engine and voices the current settings select differ from the ones this read
    /// began with.
    /// </summary>
    private bool VoiceChangedSinceSpeak()
    {
        // Before any Speak there is nothing to compare, so the seek is left to the engine.
        if (_spokenChoice is not { } spoken)
        {
            return false;
        }
        var s = _settings();
        var now = VoiceChoice.Of(_registry.Select(s, _secrets, _license).Kind, s);
        // Record-struct equality compares the kind and both voice ids by value. Example: a blank
        // Edge Hebrew setting and one set to the catalog default give the same id, so switching
        // between them does not force a re-speak.
        if (now == spoken)
        {
            return false;
        }
        Log?.Invoke($"[tts] voice changed mid-read: {spoken.Kind} → {now.Kind}, re-speaking instead of seeking");
        return true;
    }

    /// <summary>
    /// Handles an error from the active engine. An engine that needs no network, or the on-device
    /// voice, reports the error; a network engine that failed before speech began hands the read to
    /// its fallback voice.
    /// </summary>
    private void HandleEngineError(string message)
    {
        // Taken and cleared first, even when the error is then ignored, so an old exception never
        // attaches to a later error.
        var pendingFailure = _pendingFailure;
        _pendingFailure = null;

        if (_stopped)
        {
            // A failure that arrives after Stop must not start the fallback.
            Log?.Invoke("[tts] error after Stop ignored");
            return;
        }

        if (_active is IHeardAudioSource audioSource)
        {
            // Cuts the heard log where playback had reached, so words after the failure are not
            // counted as heard.
            SpokenLog.Interrupt(audioSource.PlaybackPosition);
        }

        // Errors from an engine that needs no network, from the on-device engine, or from any
        // fallback end here, because every switch clears _activeRequiresNetwork.
        if (!_activeRequiresNetwork || ReferenceEquals(_active, _registry.OnDeviceEngine))
        {
            // No further fallback here; after a fallback this read, the error carries its cause.
            if (_readFallback is { } recorded)
            {
                Log?.Invoke("[tts] on-device error after a fallback, reported with the fallback's cause: " + message);
                _onError?.Invoke(recorded.ErrorText());
                return;
            }
            _onError?.Invoke(message);
            return;
        }

        var (cause, reason, status) =
            TtsFallbackClassifier.Classify(_activeKind, pendingFailure, message, _connectivity.IsOnline);
        Log?.Invoke($"[tts] {ActiveKind} failed ({reason}): {pendingFailure?.GetType().Name ?? "no exception"}: {pendingFailure?.Message ?? message}");

        // Speech already started, a fallback already made, or no runs to hand over: the read is
        // not moved, but the classified cause is still reported.
        if (_speechStarted || _fellBack || _lastRuns is null)
        {
            // No fallback here, but the error still carries the classified cause.
            _onError?.Invoke(new TtsFallbackReport(_activeKind, cause, reason, status,
                    TtsFallbackStage.MidRead, false, pendingFailure, false)
                .ErrorText());
            return;
        }

        // One rung only: the fallback is not itself fallen back from.
        var fallback = _registry.FallbackFor(_activeKind);
        // _activeKind is still the selected kind here, so the fallback is looked up for the engine
        // that failed; toFree says whether that fallback is the free cloud voice.
        var toFree = !ReferenceEquals(fallback.Engine, _registry.OnDeviceEngine);
        var report = new TtsFallbackReport(_activeKind, cause, reason, status,
            TtsFallbackStage.BeforeAudio, FallbackCanSpeak(fallback.Engine, _lastRuns), pendingFailure, toFree);
        // The report is recorded even though nothing speaks, so its cause becomes the read's
        // fallback cause.
        if (!report.LocalVoiceSpoke)
        {
            // A fallback that cannot speak the text: the user is told why nothing is read.
            _readFallback = report;
            OnFallback?.Invoke(report);
            _onError?.Invoke(report.ErrorText());
            return;
        }
        // Captured before the switch, because _activeKind may be overwritten with Edge below.
        var failedKind = _activeKind;
        // Set before the fallback starts speaking, so a failure the fallback raises at once is
        // reported rather than moved again.
        _fellBack = true;
        _readFallback = report;
        if (_keepsFallbackThisRead)
        {
            // Remembered only on a kept read, so the next paragraphs of this read start straight
            // on the fallback.
            _failedKindThisRead = failedKind;
        }
        ReplaceActiveEngine(fallback.Engine, fallback.Kind);
        // Cleared so any later error from the fallback takes the first branch of this method and
        // carries this report's cause.
        _activeRequiresNetwork = false;
        if (toFree)
        {
            _activeKind = TtsEngineKind.Edge;
        }
        // Recomputed for the new engine. An on-device fallback uses the general rate, and the free
        // cloud voice uses the Edge rate.
        _lastRate = EffectiveRate();
        SpokenLog.BeginUtterance(ActiveKind, _lastRuns, _lastRate);
        _active.Speak(_lastRuns, _lastRate);
        // Both: the notice is the readable text, the report says which voice could not be used and
        // whether the voice that spoke is the free cloud voice.
        OnVoiceFallback?.Invoke(report.NoticeText());
        OnFallback?.Invoke(report);
        // Only the two paid cloud kinds raise the metered notice.
        if (failedKind is TtsEngineKind.CloudMedium or TtsEngineKind.CloudBest)
        {
            OnMeteredFallback?.Invoke(failedKind, pendingFailure);
        }
    }

    /// <summary>
    /// Re-speaks the runs from the given global offset on the fallback engine, after the active
    /// engine failed partway through a read.
    /// </summary>
    private void ContinueOnDevice(int offset, string message)
    {
        // Uses the same take-and-clear rule as HandleEngineError.
        var pendingFailure = _pendingFailure;
        _pendingFailure = null;

        if (_stopped)
        {
            Log?.Invoke("[tts] a mid-read failure after Stop ignored");
            return;
        }

        // The fallback speaks what the failed engine had not yet reached.
        SpokenLog.MarkUtteranceFinished();
        // With no runs recorded there is nothing to continue; otherwise the read is trimmed to
        // begin at the failure offset.
        var runs = _lastRuns is null ? Array.Empty<SpeechRun>() : RunsFrom(_lastRuns, offset);
        if (runs.Count == 0)
        {
            // The failure came at or after the last speakable character, so the read ends as a
            // normal finish, even when the failing engine is itself a fallback.
            _onFinish?.Invoke();
            return;
        }
        var (cause, reason, status) =
            TtsFallbackClassifier.Classify(_activeKind, pendingFailure, message, _connectivity.IsOnline);
        Log?.Invoke($"[tts] {ActiveKind} failed mid-read ({reason}): {pendingFailure?.GetType().Name ?? "no exception"}: {pendingFailure?.Message ?? message}");
        var fallback = _registry.FallbackFor(_activeKind);
        var toFree = !ReferenceEquals(fallback.Engine, _registry.OnDeviceEngine);
        var report = new TtsFallbackReport(_activeKind, cause, reason, status,
            TtsFallbackStage.MidRead, FallbackCanSpeak(fallback.Engine, runs), pendingFailure, toFree);
        // Checked after the trim, so a fallback that fails with text left reports an error. The
        // active engine already being the on-device voice or the fallback also means no rung is
        // left.
        if (_fellBack || ReferenceEquals(_active, _registry.OnDeviceEngine)
            || ReferenceEquals(_active, fallback.Engine))
        {
            // One rung: a fallback that has itself failed mid-read reports the error.
            _onError?.Invoke(report.ErrorText());
            return;
        }
        // The report is recorded even though nothing speaks, as in HandleEngineError.
        if (!report.LocalVoiceSpoke)
        {
            _readFallback = report;
            OnFallback?.Invoke(report);
            _onError?.Invoke(report.ErrorText());
            return;
        }
        Log?.Invoke($"[tts] {ActiveKind} failed mid-read; continuing in {fallback.Kind} from offset {offset}");
        var failedKind = _activeKind;
        _fellBack = true;
        _readFallback = report;
        if (_keepsFallbackThisRead)
        {
            _failedKindThisRead = failedKind;
        }
        ReplaceActiveEngine(fallback.Engine, fallback.Kind);
        _activeRequiresNetwork = false;
        if (toFree)
        {
            _activeKind = TtsEngineKind.Edge;
        }
        _lastRate = EffectiveRate();
        // The trimmed runs become the read's runs, matching what the fallback was given.
        _lastRuns = runs;
        SpokenLog.BeginUtterance(ActiveKind, runs, _lastRate);
        _active.Speak(runs, _lastRate);
        // Same two reports as in HandleEngineError, for the same reason.
        OnVoiceFallback?.Invoke(report.NoticeText());
        OnFallback?.Invoke(report);
        if (failedKind is TtsEngineKind.CloudMedium or TtsEngineKind.CloudBest)
        {
            OnMeteredFallback?.Invoke(failedKind, pendingFailure);
        }
    }

    /// <summary>
    /// The runs trimmed to start at the given global offset, for resuming elsewhere. Splits the run
    /// containing the offset at its character, backed off one when that would split a surrogate pair.
    /// </summary>
    public static IReadOnlyList<SpeechRun> RunsFrom(IReadOnlyList<SpeechRun> runs, int start)
    {
        // Example: a run at global offset 100 with the 11-character text "Hello world" and start
        // 106 gives local 6 and a new run "world" at offset 106.
        var result = new List<SpeechRun>();
        foreach (var run in runs)
        {
            var local = start - run.GlobalOffset;
            // The whole run lies before the start offset, so none of it is kept.
            if (local >= run.Text.Length)
            {
                continue;
            }
            // The run begins at or after the start offset and is kept whole. Runs are judged one
            // by one, so a start before every run returns all of them.
            if (local <= 0)
            {
                result.Add(run);
                continue;
            }
            // Example: if characters 4 and 5 form a surrogate pair and local is 5, local moves
            // back to 4 so the pair stays whole in the tail.
            if (char.IsLowSurrogate(run.Text[local]) && char.IsHighSurrogate(run.Text[local - 1]))
            {
                local--;
            }
            var tail = run.Text[local..];
            // A tail of only whitespace is dropped rather than handed to an engine.
            if (string.IsNullOrWhiteSpace(tail))
            {
                continue;
            }
            // The record copy keeps every other field of the run.
            result.Add(run with { Text = tail, GlobalOffset = run.GlobalOffset + local });
        }
        return result;
    }

    /// <summary>
    /// Whether the on-device voice can speak every one of these runs.
    /// </summary>
    private bool FallbackCanSpeak(IReadOnlyList<SpeechRun> runs) =>
        FallbackCanSpeak(_registry.OnDeviceEngine, runs);

    /// <summary>
    /// An engine without the selective-speech capability counts as able to speak anything; a
    /// selective one must accept every run.
    /// </summary>
    private static bool FallbackCanSpeak(ITtsEngine engine, IReadOnlyList<SpeechRun> runs) =>
        engine is not ISelectiveSpeech selective || selective.CanSpeakAll(runs);
}
