/*
 * Prices an audio export before it renders and checks that price against the user's credit
 * balance; it also records the outcome of a finished export. For estimates credits from the text
 * and tier, then formats the cost and the balance with the same tier and monthly allotment.
 * Declares the pieces a save-to-audio export is built from. Cloud voices go through
 * IExportSpeechClient one chunk at a time, and an IOfflineAudioRenderer renders runs to encoded
 * segments. IHeardAudioPlatform renders the device voice as PCM, encodes a WAV file to MP3 and
 * decodes MP3 back into an IPcmReader for playback. An IPcmReader is pulled until Read returns
 * zero and, being IDisposable, is disposed by whoever opened it. AudioExportFailure tells a
 * missing encoder, an unwritable destination, an incomplete export and silent output apart.
 */
namespace LorvoLix.Core.Audio;

using LorvoLix.Core.Cloud;
using LorvoLix.Core.Models;
using LorvoLix.Core.Tts.Cloud;

/// <summary>
/// A rendered audio export: where it was written, the format it ended up in, and its size.
/// </summary>
public sealed record AudioExportResult(string Path, AudioExportFormat Format, long Bytes);

/// <summary>
/// What an export costs before it runs, and whether the balance covers it — so the confirmation
/// dialog can say so up front instead of failing partway through a render.
/// </summary>
public sealed record AudioExportCost(
    decimal Credits,
    string CostSummary,
    string? BalanceSummary,
    bool Enough)
{
    /// <summary>
    /// An unknown balance (null) counts as enough and leaves BalanceSummary null. Otherwise the
    /// balance must at least equal the cost: a balance of 10 against a cost of 12 gives false, and
    /// 12 against 12 gives true.
    /// </summary>
    public static AudioExportCost For(
        string text, ProxyTtsTier tier, decimal? balance, decimal? monthlyAllotment)
    {
        var credits = CreditPricing.EstimateTts(text, tier);
        return new AudioExportCost(
            credits,
            CreditDisplay.Summary(credits, tier, monthlyAllotment),
            balance is { } b ? CreditDisplay.Summary(b, tier, monthlyAllotment) : null,
            balance is not { } bb || bb >= credits);
    }
}

/// <summary>
/// The failure kinds behind a save-to-audio operation.
/// </summary>
public enum AudioExportFailure
{
    /// <summary>There was nothing worth turning into audio.</summary>
    NoSpeakableText,

    /// <summary>Rendering finished but produced no audible output at all.</summary>
    ProducedNoAudio,

    /// <summary>Part of an export could not be produced, so no file was written.</summary>
    IncompleteExport,

    /// <summary>The chosen path cannot be written to (read-only
    /// directory, missing path).</summary>
    DestinationNotWritable,

    /// <summary>The speed change left nothing audible even though rendering
    /// produced audio.</summary>
    NothingHeard,

    /// <summary>No tool that can encode the chosen format is available on this computer.</summary>
    NoEncoder,
}

/// <summary>The file format an export produces.</summary>
public enum AudioExportFormat
{
    /// <summary>
    /// With one member, a renderer's Format can only be Mp3, so adding a format means adding a
    /// member here.
    /// </summary>
    Mp3,
}

/// <summary>The unit an export renders its runs in.</summary>
public enum ExportRunGranularity
{
    Document,
    Sentence,
}

/// <summary>
/// Synthesizes one piece of an export through a cloud voice tier.
/// </summary>
public interface IExportSpeechClient
{
    /// <summary>
    /// Called for each piece of an export. The tier picks the cloud voice class, voice names the
    /// voice within it, and the token lets the call be cancelled.
    /// </summary>
    Task<ExportAudioChunk> SynthesizeAsync(string text, ProxyTtsTier tier, string voice, CancellationToken ct);
}

/// <summary>
/// Where exported audio is rendered offline. The abstraction itself stays
/// platform-free.
/// </summary>
public interface IOfflineAudioRenderer
{
    /// <summary>
    /// Renders the runs to one encoded segment each, in run order, at the given rate.
    /// </summary>
    Task<IReadOnlyList<byte[]>> RenderSegmentsAsync(
        IReadOnlyList<SpeechRun> runs, float rate,
        IProgress<double>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// The file format this renderer produces, and the granularity it produces in.
    /// </summary>
    AudioExportFormat Format { get; }
    /// <summary>
    /// Tells the caller how large each run handed to RenderSegmentsAsync is: the whole document or
    /// one sentence. Because one segment comes back per run, it also tells the caller how many
    /// segments to expect.
    /// </summary>
    ExportRunGranularity Granularity { get; }

    /// <summary>
    /// Sets the voice, model and bitrate an audiobook is made with, or clears them when given
    /// nulls, and returns the rate to render it at. A renderer with no such choices keeps its own
    /// and renders at normal pace, since an audiobook's speed is set where it is played.
    /// </summary>
    float SetExportProfile(string? voice, string? model, int? bitrate = null) => Tts.ReadingSpeed.Normal;
}

/// <summary>
/// Renders the on-device voice, encodes to MP3 and opens an MP3 for playback, on the
/// platform that provides them.
/// </summary>
public interface IHeardAudioPlatform
{
    /// <summary>
    /// Renders the runs on the device's own voice as a PCM stream at the given sample rate.
    /// </summary>
    IPcmReader RenderOnDevice(IReadOnlyList<SpeechRun> runs, float rate, int sampleRate, CancellationToken ct);

    /// <summary>
    /// Encodes a PCM WAV file to an MP3 file at the given bitrate.
    /// </summary>
    void EncodeMp3(string wavPath, string mp3Path, int bitrate, IProgress<double>? progress, CancellationToken ct);

    /// <summary>
    /// Decodes an MP3 into a readable PCM stream at the given sample rate,
    /// so the item can be played back inside the reader.
    /// </summary>
    IPcmReader OpenMp3(byte[] mp3, int sampleRate);
}

/// <summary>A pull source of mono PCM frames.</summary>
public interface IPcmReader : IDisposable
{
    /// <summary>Fills the buffer with the next frames and returns how many it wrote; zero is the end.</summary>
    int Read(Span<float> buffer);
}
