/*
 * Plans a document's speech runs into 500-character pieces, each with an Edge voice and a language
 * tag, and synthesizes them through EdgeChunkedSynthesizer with three requests in parallel. Plan
 * picks the voice per run, falling back from the run's own voice to the settings and then to the
 * catalog, and takes the language from that voice. RenderSegmentsAsync reads the settings once,
 * converts the rate and returns the MP3 buffers in result order, failing if any buffer is empty.
 */
using LorvoLix.Core.Models;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Support;
using LorvoLix.Core.Tts;
using LorvoLix.Core.Tts.Edge;

namespace LorvoLix.Core.Audio;

/// <summary>
/// Renders a document through Edge, so Download yields the voice the user heard
/// as a single file. The runs are sent as segments through
/// <see cref="EdgeChunkedSynthesizer"/> and joined in order.
/// </summary>
public sealed class EdgeExportRenderer : IOfflineAudioRenderer
{
    private const int ExportParallelism = 3;

    private readonly EdgeChunkedSynthesizer _synthesizer;
    private readonly Func<AppSettings> _settings;
    private readonly Func<DateTimeOffset> _now;

    public EdgeExportRenderer(
        IEdgeSpeechClient? client = null,
        Func<AppSettings>? settings = null,
        Func<DateTimeOffset>? now = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        // The defaults give a live Edge client, default settings and the real UTC clock. The delay
        // goes straight to the synthesizer.
        _synthesizer = new EdgeChunkedSynthesizer(client ?? new EdgeTtsClient(), delay);
        _settings = settings ?? (() => new AppSettings());
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public AudioExportFormat Format => AudioExportFormat.Mp3;
    public ExportRunGranularity Granularity => ExportRunGranularity.Document;

    /// <summary>One SSML document, as planned — public so tests can assert the
    /// voice and language that will speak it without a network.</summary>
    public readonly record struct ExportPiece(int Index, string Text, string Voice, string Language);

    /// <summary>
    /// The per-document plan, in order: the language its voice names, else its
    /// script's; and the run's text chunked at 500.
    /// </summary>
    public static IReadOnlyList<ExportPiece> Plan(IReadOnlyList<SpeechRun> runs, AppSettings settings)
    {
        var pieces = new List<ExportPiece>();
        foreach (var run in runs)
        {
            if (!AudioExportPolicy.IsSpeakable(run.Text)) continue;
            var voice = VoiceFor(run, settings);
            // A voice id shaped like xx-YY-Name yields xx-YY. An id with no hyphen falls back to
            // he-IL for Hebrew runs and en-US for all others.
            var language = LanguageOf(voice) ?? (run.Script == TextScript.Hebrew ? "he-IL" : "en-US");
            foreach (var piece in ExportTextChunker.Chunk(run.Text, 500))
                if (AudioExportPolicy.IsSpeakable(piece))
                    pieces.Add(new ExportPiece(pieces.Count, piece, voice, language));
        }
        return pieces;
    }

    /// <summary>
    /// The run's own voice when Edge knows it, else the configured Edge voice for
    /// its script, else the catalog's default for that language.
    /// </summary>
    private static string VoiceFor(SpeechRun run, AppSettings settings)
    {
        // The run's voice is used only if it is non-empty and the Edge catalog knows its
        // identifier. Otherwise the script selects the configured id, and a null or empty setting
        // drops to the catalog default.
        if (run.Voice is { } chosen && !chosen.IsEmpty && EdgeVoiceCatalog.IsKnown(chosen.Identifier))
            return chosen.Identifier;
        var hebrew = run.Script == TextScript.Hebrew;
        var configured = hebrew ? settings.EdgeHebrewVoiceId : settings.EdgeEnglishVoiceId;
        if (!string.IsNullOrEmpty(configured)) return configured;
        return EdgeVoiceCatalog.DefaultFor(hebrew ? "he" : "en");
    }

    /// <summary>The first two parts of a voice id ("xx-YY"), or <c>null</c>.</summary>
    private static string? LanguageOf(string voiceId)
    {
        var parts = voiceId.Split('-');
        if (parts.Length < 2) return null;
        return parts[0] + "-" + parts[1];
    }

    public async Task<IReadOnlyList<byte[]>> RenderSegmentsAsync(
        IReadOnlyList<SpeechRun> runs, float rate,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var settings = _settings();
        var pieces = Plan(runs, settings);
        if (pieces.Count == 0) throw AudioExportException.NoSpeakableText();

        var requests = pieces.Select(p => new EdgeRequest(p.Text, p.Voice, p.Language)).ToList();
        var results = await _synthesizer.SynthesizeAllAsync(
            requests, EdgeSsml.RatePercent(rate), ExportParallelism, _now, progress, ct).ConfigureAwait(false);

        var rendered = new List<byte[]>(results.Count);
        foreach (var result in results)
        {
            // The first empty buffer stops the render and reports how many buffers came before it:
            // an empty third result gives Incomplete(2, n).
            if (result.AudioMp3.Length == 0)
                throw AudioExportException.Incomplete(rendered.Count, pieces.Count);
            rendered.Add(result.AudioMp3);
        }
        return rendered;
    }
}
