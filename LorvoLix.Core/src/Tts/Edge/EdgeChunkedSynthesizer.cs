/*
 * Synthesizes many requests through the online voice with a few in flight at once and returns
 * their results in request order. A request that fails for a passing reason (a timeout, a dropped
 * connection) is asked again after the export policy's pause, up to its number of attempts; the
 * first request that still fails cancels the others and is what the caller sees.
 */
using LorvoLix.Core.Audio;

namespace LorvoLix.Core.Tts.Edge;

/// <summary>
/// Whole syntheses of a list of requests, in parallel, with retries.
/// </summary>
public sealed class EdgeChunkedSynthesizer
{
    private readonly IEdgeSpeechClient _client;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    /// <param name="delay">The pause before a retry; null waits for real.</param>
    public EdgeChunkedSynthesizer(IEdgeSpeechClient client, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _client = client;
        _delay = delay ?? Task.Delay;
    }

    /// <summary>
    /// Every request's audio and word boundaries, in request order, with at most
    /// <paramref name="parallelism"/> requests awaiting the service at once.
    /// </summary>
    public async Task<IReadOnlyList<EdgeSynthesisResult>> SynthesizeAllAsync(
        IReadOnlyList<EdgeRequest> requests, int ratePercent, int parallelism, Func<DateTimeOffset> now,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var results = new EdgeSynthesisResult[requests.Count];
        var completed = 0;
        using var inFlight = new SemaphoreSlim(Math.Max(1, parallelism));
        // A failing request cancels the rest, queued or running.
        using var failFast = CancellationTokenSource.CreateLinkedTokenSource(ct);

        var tasks = requests.Select(async (request, index) =>
        {
            await inFlight.WaitAsync(failFast.Token).ConfigureAwait(false);
            try
            {
                results[index] = await SynthesizeOneAsync(request, ratePercent, now, failFast.Token).ConfigureAwait(false);
                progress?.Report((double)Interlocked.Increment(ref completed) / requests.Count);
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
            // The caller's own cancellation stays one; otherwise the first request in order that
            // failed is reported, not the cancellations it caused.
            ct.ThrowIfCancellationRequested();
            var first = Array.Find(tasks, t => t.IsFaulted)?.Exception?.InnerException;
            if (first is not null) throw first;
            throw;
        }
        return results;
    }

    private async Task<EdgeSynthesisResult> SynthesizeOneAsync(
        EdgeRequest request, int ratePercent, Func<DateTimeOffset> now, CancellationToken ct)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                return await _client.SynthesizeAsync(request.Text, request.Voice, ratePercent, request.Language, now(), ct)
                    .ConfigureAwait(false);
            }
            catch (Exception e) when (attempt < AudioExportPolicy.Attempts && !ct.IsCancellationRequested
                                       && AudioExportPolicy.IsRetryable(e))
            {
                await _delay(AudioExportPolicy.RetryDelay(attempt, null), ct).ConfigureAwait(false);
            }
        }
    }
}
