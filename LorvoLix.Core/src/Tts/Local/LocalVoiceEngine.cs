/*
 * Reads a document with the voice on this machine by giving the base streaming engine a plan of
 * pieces, each holding an opener that runs only when that piece is needed. PlanRead checks the
 * runtime's unavailable reason once per read. When a reason is set, every piece opens through the
 * proxy using the proxy's piece sizes. Otherwise each piece is synthesised locally, checks
 * availability again first, and goes to the proxy if synthesis throws. Cancellation of the read is
 * the one failure that is rethrown and never sent to the proxy.
 */
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Audio;
using LorvoLix.Core.Audio.Streaming;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Models;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Tts.Cloud;
using LorvoLix.Core.Tts.Edge;

namespace LorvoLix.Core.Tts.Local;

/// <summary>
/// The local voice, run through the streaming cloud engine: each piece is synthesised on this
/// machine and goes to the proxy instead when local synthesis is unavailable or fails. The
/// first piece is smaller than the proxy plan's so the first audio arrives sooner.
/// </summary>
public sealed class LocalVoiceEngine : StreamingCloudEngine
{
    /// <summary>
    /// Units in the first local piece; the proxy plan uses 140.
    /// </summary>
    public const int LocalFirstPieceTarget = 80;

    /// <summary>
    /// Preloads only when the next read will use this same engine and the runtime reports no
    /// unavailable reason; true means Preload was called.
    /// </summary>
    public bool PrewarmFor(ITtsEngine nextReadEngine)
    {
        if (!ReferenceEquals(nextReadEngine, this) || _runtime.UnavailableReason is not null)
        {
            return false;
        }
        _runtime.Preload();
        return true;
    }

    /// <summary>
    /// Look-ahead in seconds of decoded audio.
    /// </summary>
    public const double LookAheadSeconds = 30.0;

    /// <summary>
    /// Seconds of audio buffered before local playback starts.
    /// </summary>
    public const double LocalStartBufferAtNormalSpeed = 0.25;

    /// <summary>
    /// Called again on every PlanRead, so a settings change takes effect at the next read.
    /// </summary>
    private readonly Func<AppSettings> _settings;
    private readonly LocalVoiceRuntime _runtime;
    /// <summary>
    /// When this is null, any piece that would go to the proxy throws instead.
    /// </summary>
    private readonly EdgeCloudFallback? _proxy;
    /// <summary>
    /// Invoked once for each read that is planned while the reason is model_missing.
    /// </summary>
    private readonly Action? _onModelMissing;

    public LocalVoiceEngine(Func<AppSettings> settings,
                            Func<int, ISpeechOutput> outputFactory,
                            LocalVoiceRuntime runtime,
                            EdgeCloudFallback? proxy = null,
                            Action<string>? log = null,
                            Action? onModelMissing = null)
        : base(outputFactory, log, true)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _proxy = proxy;
        _onModelMissing = onModelMissing;
        // Gives the base engine's decode limit the local look-ahead of 30 seconds.
        DecodeAheadLimitSeconds = LookAheadSeconds;
    }

    /// <summary>
    /// Why the next read will use the proxy regardless of per-piece outcomes, or null when
    /// local synthesis is the plan.
    /// </summary>
    public string? LastPlannedFallbackReason { get; private set; }

    /// <summary>
    /// The rate is turned into a proxy rate percent and a local speed once per read, so every piece
    /// in the read uses the same pair.
    /// </summary>
    protected override CloudStreamPlan PlanRead(
        System.Collections.Generic.IReadOnlyList<SpeechRun> runs, float rate)
    {
        AppSettings settings = _settings();
        int ratePercent = EdgeSsml.RatePercent(rate);
        float speed = LocalVoiceMapping.SpeedFor(rate);
        string? unavailable = _runtime.UnavailableReason;
        // Assigned even when null, so a reason left from an earlier read does not carry over.
        LastPlannedFallbackReason = unavailable;

        if (unavailable is not null)
        {
            // Every piece goes straight to the proxy, which still reads.
            Log?.Invoke("[local-tts] " + unavailable + ": this read goes through the proxy");
            if (unavailable == "model_missing")
            {
                _onModelMissing?.Invoke();
            }
            // Uses the proxy's sizing (first piece 140), its start buffer for this rate and 24000,
            // in place of the local values.
            return new CloudStreamPlan(
                EdgeStreamPlan.Plan(runs,
                        r => EdgeTtsEngine.VoiceAndLanguageFor(r, settings),
                        140, 500)
                    .Select(piece => Piece(piece,
                        ct => OpenProxyAsync(piece, ratePercent, unavailable, null, ct)))
                    .ToList(),
                EdgeTtsEngine.StartBufferFor(rate), 24000);
        }

        // Captured once, so every piece decides whether to speak as a man against the same
        // setting.
        string hebrewSetting = settings.EdgeHebrewVoiceId;
        // The first piece target is 80 rather than 140, playback starts after 0.25 s, and 44100
        // matches the PcmBlocks that OpenLocalAsync produces.
        return new CloudStreamPlan(
            EdgeStreamPlan.Plan(runs,
                    r => EdgeTtsEngine.VoiceAndLanguageFor(r, settings),
                    LocalFirstPieceTarget, LocalVoice.MaxSentenceCharacters)
                .Select(piece => Piece(piece,
                    ct => OpenLocalAsync(piece, hebrewSetting, speed, ratePercent, ct)))
                .ToList(),
            LocalStartBufferAtNormalSpeed, LocalVoice.SampleRate);
    }

    /// <summary>
    /// Keeps the words, unit count and source offset for position tracking, and delays opening
    /// until the base engine passes its cancellation token.
    /// </summary>
    private static CloudStreamPiece Piece(EdgeStreamPiece piece,
        Func<CancellationToken, Task<CloudPieceAudio>> open)
        => new(piece.Words, piece.CharacterCount, piece.SourceStart, open);

    /// <summary>
    /// No environment-specific allowance applies to the local voice.
    /// </summary>
    protected override float PlaybackMultiplierFor(float rate) => 1.0f;

    /// <summary>
    /// The speed is fixed into each piece when Synthesize runs, so this engine always reports that
    /// it cannot change speed live.
    /// </summary>
    public override bool TryApplyLiveSpeed(float rate) => false;

    private async Task<CloudPieceAudio> OpenLocalAsync(EdgeStreamPiece piece,
        string hebrewSetting, float speed, int ratePercent, CancellationToken ct)
    {
        // Text that cannot be spoken returns empty audio without calling the synthesiser.
        if (!AudioExportPolicy.IsSpeakable(piece.Text))
        {
            return Silent();
        }

        // Re-read per piece: if the engine just marked itself unavailable, the rest of the
        // document proxies.
        string? unavailable = _runtime.UnavailableReason;
        if (unavailable is not null)
        {
            return await OpenProxyAsync(piece, ratePercent, unavailable, null, ct).ConfigureAwait(false);
        }

        // Taken before synthesis so the log below fires only for the piece during which the guard
        // changed, not for every later piece.
        bool wasAllowingLocal = _runtime.Guard.AllowsLocal;
        float[] samples;
        try
        {
            samples = _runtime.Synthesize(piece.Text,
                LocalVoiceMapping.SpeaksAsMan(piece.Voice, hebrewSetting), speed, ct,
                realTime: true, english: LocalVoiceMapping.IsEnglishVoice(piece.Voice));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of this read's token is rethrown; an OperationCanceledException
            // from anywhere else falls through to the proxy.
            throw;
        }
        catch (Exception error)
        {
            // A LocalVoiceException keeps its own reason and anything else becomes synth_failed.
            // For example, an IOException is sent to the proxy as synth_failed and is rethrown if
            // the proxy also produces nothing.
            string reason = error is LocalVoiceException voiceError ? voiceError.Reason
                : "synth_failed";
            Log?.Invoke("[local-tts] " + reason + ": a piece of " + piece.CharacterCount
                        + " units goes to the proxy (" + error.GetType().Name + ")");
            return await OpenProxyAsync(piece, ratePercent, reason, error, ct).ConfigureAwait(false);
        }

        // The current piece still plays its local samples; only later pieces are affected.
        if (wasAllowingLocal && !_runtime.Guard.AllowsLocal)
        {
            // The guard stopped allowing local synthesis during this piece.
            Log?.Invoke("[local-tts] this PC is too slow for the local voice; the next pieces go to the proxy");
        }

        // An empty sample array becomes the same silent piece as unspeakable text; otherwise the
        // whole piece is one PCM block.
        return samples.Length == 0 ? Silent() : CloudPieceAudio.FromPcm(Once(new PcmBlock(samples, LocalVoice.SampleRate)), null);
    }

    private async Task<CloudPieceAudio> OpenProxyAsync(EdgeStreamPiece piece, int ratePercent,
        string reason, Exception? localFailure, CancellationToken ct)
    {
        // Checked again because the proxy-only plan calls this method directly.
        if (!AudioExportPolicy.IsSpeakable(piece.Text))
        {
            return Silent();
        }
        if (_proxy is null)
        {
            // Without a proxy, the local error is rethrown if there is one; otherwise a new
            // exception carries the planned reason.
            throw localFailure ?? new LocalVoiceException(reason, Loc.L("The voice service returned no audio."), null);
        }
        (CloudPieceAudio? proxied, Exception? proxyError) = await _proxy!.OpenAsync(piece, ratePercent, reason, ct).ConfigureAwait(false);
        // Precedence is proxy audio, then the proxy's error, then the local error, then a new
        // exception carrying the reason.
        return proxied ?? throw proxyError ?? localFailure ?? new LocalVoiceException(reason, Loc.L("The voice service returned no audio."), null);
    }

    /// <summary>
    /// An empty byte stream with the other three parts null, used by every path that has nothing to
    /// play.
    /// </summary>
    private static Cloud.CloudPieceAudio Silent() => new(
        AsyncEnumerable.Empty<byte[]>(), null, null, null);

    /// <summary>
    /// Wraps a single block as a one-item async stream for FromPcm.
    /// </summary>
    private static async IAsyncEnumerable<PcmBlock> Once(PcmBlock block)
    {
        await Task.CompletedTask.ConfigureAwait(false);
        yield return block;
    }
}
