/*
 * Plans a document's speech runs into indexed chunks and synthesizes them on the user's cloud
 * tier, with at most three chunks awaiting the service at once. Plan fixes each chunk's slot,
 * voice and slow-path flag. RenderSegmentsAsync fans the plan out, writes each result into its
 * slot and returns the slots in plan order once every slot holds audio. Each chunk goes through
 * RenderPieceAsync, which applies the policy's time budget and retry rules and forwards any
 * balance the server reports.
 */
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Models;
using LorvoLix.Core.Support;
using LorvoLix.Core.Tts.Cloud;

namespace LorvoLix.Core.Audio;

/// <summary>
/// Renders a document over the signed-in account's own cloud credit.
///
/// <list type="bullet">
/// <item><b>Balance</b>: the balance the server reports after a chunk is handed
/// to <c>onBalance</c>.</item>
/// <item><b>Budget</b>: each chunk gets the policy's clock for its length and
/// path, and is cut to the policy's chunk size for that path.</item>
/// <item><b>Retry</b>: a retryable failure waits the policy's delay (on a 429,
/// the server's own retry-after value), then retries the same chunk, up to
/// three attempts, then reports the failure.</item>
/// </list>
/// </summary>
public sealed class CloudExportRenderer : IOfflineAudioRenderer
{
    private const int ParallelChunks = 3;
    private const int MaxAttempts = 3;

    private readonly IExportSpeechClient _client;
    private readonly Func<ProxyTtsTier> _tier;
    private readonly Func<ProxyTtsTier, TextScript, string?> _voice;
    private readonly Action<decimal>? _onBalance;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public AudioExportFormat Format => AudioExportFormat.Mp3;
    public ExportRunGranularity Granularity => ExportRunGranularity.Document;

    /// <param name="voice">The voice for a given tier and script.
    /// <c>null</c> sends no voice.</param>
    public CloudExportRenderer(
        IExportSpeechClient client,
        Func<ProxyTtsTier> tier,
        Func<ProxyTtsTier, TextScript, string>? voice = null,
        Action<decimal>? onBalance = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _client = client;
        _tier = tier;
        // A missing voice selector becomes one that always yields null, so Plan always receives a
        // selector and every piece is sent without a voice.
        _voice = voice ?? ((_, _) => null);
        _onBalance = onBalance;
        _delay = delay ?? Task.Delay;
    }

    /// <summary>One chunk's render, as planned.</summary>
    public readonly record struct ExportPiece(int Index, string Text, string? Voice, bool SlowPath);

    /// <summary>
    /// The chunk plan for these runs, in order, so the rendered buffers are
    /// contiguous and correctly ordered.
    /// </summary>
    public static IReadOnlyList<ExportPiece> Plan(
        IReadOnlyList<SpeechRun> runs, ProxyTtsTier tier,
        Func<ProxyTtsTier, TextScript, string?>? voice = null)
    {
        var pieces = new List<ExportPiece>();
        foreach (var run in runs)
        {
            if (!AudioExportPolicy.IsSpeakable(run.Text)) continue;
            var slow = AudioExportPolicy.IsSlowPath(tier, run.Text);
            var chosen = voice?.Invoke(tier, run.Script);
            // The slow-path flag is decided once per run and sets the chunk size for all of that
            // run's pieces. Index is the list's count before each add, so indices run 0..n-1
            // across all runs with no gaps, even where an unspeakable chunk is skipped.
            foreach (var piece in ExportTextChunker.Chunk(run.Text, AudioExportPolicy.ChunkChars(slow)))
                if (AudioExportPolicy.IsSpeakable(piece))
                    pieces.Add(new ExportPiece(pieces.Count, piece, chosen, slow));
        }
        return pieces;
    }

    public async Task<IReadOnlyList<byte[]>> RenderSegmentsAsync(
        IReadOnlyList<SpeechRun> runs, float rate,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var tier = _tier();
        var pieces = Plan(runs, tier, _voice);
        if (pieces.Count == 0) throw AudioExportException.NoSpeakableText();

        var segments = new byte[pieces.Count][];
        var completed = 0;
        // The semaphore keeps at most three chunks in flight. The linked source still follows the
        // caller's token, and a failing chunk cancels it, which stops queued chunks at WaitAsync
        // and running ones through their token.
        using var inFlight = new SemaphoreSlim(ParallelChunks);
        using var failFast = CancellationTokenSource.CreateLinkedTokenSource(ct);

        var tasks = pieces.Select(async piece =>
        {
            await inFlight.WaitAsync(failFast.Token).ConfigureAwait(false);
            try
            {
                segments[piece.Index] = await RenderPieceAsync(piece, tier, failFast.Token).ConfigureAwait(false);
                if (progress is not null)
                    progress.Report((double)Interlocked.Increment(ref completed) / pieces.Count);
            }
            catch
            {
                failFast.Cancel();
                throw;
            }
            finally { inFlight.Release(); }
        }).ToArray();
        try
        {
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch
        {
            // A caller's own cancellation is what a cancel button asked for;
            // anything else — one chunk's failure — is reported as itself.
            ct.ThrowIfCancellationRequested();
            // When some task faulted, the first faulted task in plan order supplies the exception
            // that is rethrown. When none did, the exception from WhenAll is rethrown.
            var inner = Array.Find(tasks, t => t.IsFaulted)?.Exception?.InnerException;
            if (inner is not null) throw inner;
            throw;
        }

        var rendered = new List<byte[]>(pieces.Count);
        var present = 0;
        foreach (var segment in segments)
            if (segment is { Length: > 0 }) present++;
        // Every slot must hold non-empty audio, and an empty array counts as missing: with 5
        // pieces and one empty result, this throws Incomplete(4, 5).
        if (present != pieces.Count) throw AudioExportException.Incomplete(present, pieces.Count);
        foreach (var segment in segments) rendered.Add(segment);
        progress?.Report(1);
        return rendered;
    }

    private async Task<byte[]> RenderPieceAsync(ExportPiece piece, ProxyTtsTier tier, CancellationToken ct)
    {
        var budget = AudioExportPolicy.Budget(piece.Text.Length, piece.SlowPath);
        // The budget is computed once, and each attempt gets a fresh timeout of that length.
        // Attempts 1 and 2 may retry. On attempt 3 the filter is false and the exception leaves
        // the loop, as does a non-retryable error or one raised after cancellation.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                var result = await AsyncTimeout.WithTimeout(
                    t => _client.SynthesizeAsync(piece.Text, tier, piece.Voice, t), budget, ct).ConfigureAwait(false);
                // Chunks run in parallel, so this callback can run from several tasks, and the
                // last value reported comes from the last chunk to finish.
                if (result.Balance is { } balance) _onBalance?.Invoke(balance);
                return result.Audio;
            }
            catch (Exception e) when (attempt < MaxAttempts && !ct.IsCancellationRequested
                                       && AudioExportPolicy.IsRetryable(e))
            {
                // A rate-limited failure passes the server's retry-after to the policy along with
                // the attempt number. The wait observes the token, so a cancel during it ends the
                // render.
                var wait = AudioExportPolicy.RetryDelay(attempt, (e as ExportRateLimitedException)?.RetryAfter);
                await _delay(wait, ct).ConfigureAwait(false);
            }
        }
    }
}
