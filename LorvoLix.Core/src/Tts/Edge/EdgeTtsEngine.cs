/*
 * Reads through the online voice, the free voice that needs no voice on this machine. PlanRead
 * cuts the runs into one-voice pieces (small first, growing after) with the voice and language
 * each run asks for, and sets the start buffer for the rate. The rate is spoken by the voice
 * itself through SSML, so playback stays at 1x and a speed change waits for the next read. A
 * piece that fails before its first audio, refused or timed out, goes to the cloud fallback when
 * there is one; after its first audio a failure is the base engine's to report.
 */
using LorvoLix.Core.Audio;
using LorvoLix.Core.Audio.Streaming;
using LorvoLix.Core.Models;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Tts.Cloud;

namespace LorvoLix.Core.Tts.Edge;

/// <summary>
/// The online free voice, through the streaming engine: word boundaries come from the service,
/// and audio is played as it arrives.
/// </summary>
public sealed class EdgeTtsEngine : StreamingCloudEngine
{
    /// <summary>Units in the first piece, so the first audio comes quickly.</summary>
    public const int FirstPieceTarget = 140;

    /// <summary>Seconds of speech held before playback, at normal pace.</summary>
    public const double StartBufferAtNormalPace = 0.35;

    private readonly Func<AppSettings> _settings;
    private readonly IEdgeStreamingClient _client;
    private readonly Func<DateTimeOffset> _now;
    private readonly TimeSpan _requestTimeout;
    private readonly EdgeCloudFallback? _cloudFallback;

    /// <param name="settings">Read at every read, so voice changes apply to the next one.</param>
    /// <param name="client">The service; null is Edge's own.</param>
    /// <param name="now">The clock the service's token is made from; null is the real one.</param>
    /// <param name="requestTimeout">The longest one piece may take; null is the client's.</param>
    /// <param name="cloudFallback">Where a piece the service will not read goes; null fails it.</param>
    public EdgeTtsEngine(Func<AppSettings> settings, Func<int, ISpeechOutput> outputFactory,
        IEdgeStreamingClient? client = null, Action<string>? log = null, Func<DateTimeOffset>? now = null,
        TimeSpan? requestTimeout = null, EdgeCloudFallback? cloudFallback = null)
        : base(outputFactory, log)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _client = client ?? new EdgeTtsClient();
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _requestTimeout = requestTimeout ?? EdgeTtsClient.SynthesisTimeout;
        _cloudFallback = cloudFallback;
    }

    /// <summary>
    /// The voice a run is read in and its language: the run's own voice when the service knows it,
    /// else the voice set for its script, else the catalogue's default; the language is the
    /// voice's.
    /// </summary>
    public static (string Voice, string Language) VoiceAndLanguageFor(SpeechRun run, AppSettings settings)
    {
        bool hebrew = run.Script == TextScript.Hebrew;
        string voice = run.Voice is { IsEmpty: false } chosen && EdgeVoiceCatalog.IsKnown(chosen.Identifier)
            ? chosen.Identifier
            : (hebrew ? settings.EdgeHebrewVoiceId : settings.EdgeEnglishVoiceId) is { Length: > 0 } configured
                ? configured
                : EdgeVoiceCatalog.DefaultFor(hebrew ? "he" : "en");
        string? language = EdgeVoiceCatalog.All.FirstOrDefault(v => v.Id == voice)?.Language;
        if (language is null)
        {
            // An id shaped like xx-YY-Name names its language; anything else takes the script's.
            var parts = voice.Split('-');
            language = parts.Length >= 3 ? parts[0] + "-" + parts[1] : hebrew ? "he-IL" : "en-US";
        }
        return (voice, language);
    }

    /// <summary>
    /// The start buffer for a rate: the normal-pace buffer scaled by the speed the voice speaks at,
    /// never under the player's minimum.
    /// </summary>
    public static double StartBufferFor(float rate) =>
        Math.Max(StreamingSpeechPlayer.MinStartSeconds, StartBufferAtNormalPace * (1 + EdgeSsml.RatePercent(rate) / 100.0));

    protected override CloudStreamPlan PlanRead(IReadOnlyList<SpeechRun> runs, float rate)
    {
        var settings = _settings();
        int ratePercent = EdgeSsml.RatePercent(rate);
        var pieces = EdgeStreamPlan.Plan(runs, run => VoiceAndLanguageFor(run, settings), FirstPieceTarget, EdgeStreamPlan.Cap)
            .Select(piece => new CloudStreamPiece(piece.Words, piece.CharacterCount, piece.SourceStart,
                ct => OpenAsync(piece, ratePercent, ct)))
            .ToList();
        return new CloudStreamPlan(pieces, StartBufferFor(rate), EdgeTtsClient.SampleRate);
    }

    /// <summary>The voice speaks the rate itself, so its audio plays as it comes.</summary>
    protected override float PlaybackMultiplierFor(float rate) => 1.0f;

    /// <summary>The rate is in each request, so a change applies from the next read.</summary>
    public override bool TryApplyLiveSpeed(float rate) => false;

    private async Task<CloudPieceAudio> OpenAsync(EdgeStreamPiece piece, int ratePercent, CancellationToken ct)
    {
        // Text with nothing to say gets no request: the service would answer it with no audio.
        if (!AudioExportPolicy.IsSpeakable(piece.Text))
            return new CloudPieceAudio(AsyncEnumerable.Empty<byte[]>(), null);

        var timeline = new EdgeWordTimeline(piece);
        var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(_requestTimeout);
        var events = _client.StreamAsync(piece.Text, piece.Voice, ratePercent, piece.Language, _now(), deadline.Token)
            .GetAsyncEnumerator(deadline.Token);
        byte[]? first = null;
        try
        {
            // Until the first audio nothing has been heard, so a failure can still be read elsewhere.
            while (first is null && await events.MoveNextAsync().ConfigureAwait(false))
            {
                if (events.Current.Boundaries is { } boundaries) timeline.Add(boundaries);
                if (events.Current.Audio is { Length: > 0 } audio) first = audio;
            }
            if (first is null) throw new InvalidDataException("The online voice sent no audio.");
        }
        catch (Exception error) when (_cloudFallback is not null && !ct.IsCancellationRequested)
        {
            await events.DisposeAsync().ConfigureAwait(false);
            deadline.Dispose();
            string reason = error is OperationCanceledException or TimeoutException ? "timeout" : "unavailable";
            Log?.Invoke($"[edge-tts] the online voice failed before its audio ({error.GetType().Name})");
            var (proxied, proxyError) = await _cloudFallback.OpenAsync(piece, ratePercent, reason, ct).ConfigureAwait(false);
            // The proxy's audio, else its failure, else the online voice's.
            return proxied ?? throw proxyError ?? error;
        }
        catch
        {
            await events.DisposeAsync().ConfigureAwait(false);
            deadline.Dispose();
            throw;
        }
        return new CloudPieceAudio(Rest(first, events, timeline, deadline), null, timeline.Snapshot);
    }

    /// <summary>
    /// The piece's audio from its first chunk on, adding the boundaries that come with it to the
    /// piece's timeline; the request is closed once it is read or abandoned.
    /// </summary>
    private static async IAsyncEnumerable<byte[]> Rest(byte[] first, IAsyncEnumerator<EdgeStreamEvent> events,
        EdgeWordTimeline timeline, CancellationTokenSource deadline)
    {
        try
        {
            yield return first;
            while (await events.MoveNextAsync().ConfigureAwait(false))
            {
                if (events.Current.Boundaries is { } boundaries) timeline.Add(boundaries);
                if (events.Current.Audio is { Length: > 0 } audio) yield return audio;
            }
        }
        finally
        {
            await events.DisposeAsync().ConfigureAwait(false);
            deadline.Dispose();
        }
    }
}
