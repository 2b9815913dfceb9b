/*
 * Fetches a dictation model in the background before it is needed. Each attempt waits until
 * downloading is allowed (not on a metered connection), and a failed one is retried after the next
 * of RetryDelays, the last repeating. A model that cannot be downloaded at all ends the fetch at
 * once; one fetch per model runs at a time.
 */
namespace LorvoLix.Core.Dictation;

/// <summary>Brings dictation models in ahead of the press that needs them.</summary>
/// <param name="mayDownload">Whether downloading is allowed right now.</param>
/// <param name="delay">The waits' clock; <see cref="Task.Delay(TimeSpan, CancellationToken)"/> by default.</param>
/// <param name="notNow">How long to wait while downloading is not allowed; five minutes by default.</param>
public sealed class DictationPrefetcher(
    DictationModelStore store,
    Func<bool> mayDownload,
    Action<string>? log = null,
    Func<TimeSpan, CancellationToken, Task>? delay = null,
    TimeSpan? notNow = null)
{
    /// <summary>The waits after failed attempts; the last one repeats.</summary>
    public static readonly TimeSpan[] RetryDelays =
        [TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(30)];

    private readonly Action<string> _log = log ?? (_ => { });
    private readonly Func<TimeSpan, CancellationToken, Task> _delay = delay ?? Task.Delay;
    private readonly TimeSpan _notNow = notNow ?? TimeSpan.FromMinutes(5);
    private readonly Dictionary<string, Task<bool>> _running = new(StringComparer.Ordinal);

    /// <summary>Starts fetching the model <paramref name="tier"/> runs, unless it is ready or already on its way.</summary>
    public void Start(DictationTier tier, CancellationToken ct = default)
    {
        if (DictationTiers.Model(tier) is not { } model || store.IsReady(model)) return;
        lock (_running)
        {
            if (_running.TryGetValue(model.Id, out var running) && !running.IsCompleted) return;
            _running[model.Id] = FetchAsync(model, ct);
        }
    }

    /// <summary>
    /// Fetches <paramref name="model"/>, retrying until it is ready. False when it cannot be
    /// downloaded or the fetch was cancelled.
    /// </summary>
    public async Task<bool> FetchAsync(DictationModel model, CancellationToken ct = default)
    {
        if (store.IsReady(model)) return true;
        if (!model.IsDownloadable) return false;
        try
        {
            for (var attempt = 0; ; attempt++)
            {
                while (!mayDownload()) await _delay(_notNow, ct).ConfigureAwait(false);
                try
                {
                    if (await store.EnsureAsync(model, null, ct).ConfigureAwait(false)) return true;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _log($"[dictation] {model.Id} did not download ({ex.GetType().Name}: {ex.Message})");
                }
                await _delay(RetryDelays[Math.Min(attempt, RetryDelays.Length - 1)], ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return false;
        }
    }
}
