/*
 * Reads a piece through the proxy's free basic voice when the voice meant for it cannot: the
 * online voice refused or timed out, or the voice on this machine is missing or failed. Each
 * hand-over is reported with its reason and logged under the caller's trace prefix. The answer is
 * the piece's audio, or the proxy's own failure for the caller to weigh against its first one.
 */
using LorvoLix.Core.Tts.Cloud;

namespace LorvoLix.Core.Tts.Edge;

/// <summary>
/// The free voices' way out through the proxy: a piece that cannot be read where it was meant to
/// be is read by the proxy's basic voice, in the same voice id and at the same rate.
/// </summary>
public sealed class EdgeCloudFallback
{
    private readonly Func<EdgeStreamPiece, int, CancellationToken, Task<ProxyTtsStream>> _open;
    private readonly Action<string>? _reportCloudFallback;
    private readonly Action<string>? _log;
    private readonly TimeSpan? _answerTimeout;
    private readonly string _tracePrefix;

    private EdgeCloudFallback(Func<EdgeStreamPiece, int, CancellationToken, Task<ProxyTtsStream>> open,
        Action<string>? reportCloudFallback, Action<string>? log, TimeSpan? answerTimeout, string tracePrefix)
    {
        _open = open;
        _reportCloudFallback = reportCloudFallback;
        _log = log;
        _answerTimeout = answerTimeout;
        _tracePrefix = tracePrefix;
    }

    /// <summary>
    /// The fallback through <paramref name="client"/>'s basic voice.
    /// </summary>
    /// <param name="reportCloudFallback">Told the reason of every hand-over.</param>
    /// <param name="answerTimeout">How long the proxy may take to begin answering; null leaves it
    /// to the client.</param>
    /// <param name="tracePrefix">The log tag, such as "edge-tts".</param>
    public static EdgeCloudFallback ViaProxy(ProxyTtsClient client, Action<string>? reportCloudFallback = null,
        Action<string>? log = null, TimeSpan? answerTimeout = null, string tracePrefix = "edge-tts")
    {
        ArgumentNullException.ThrowIfNull(client);
        return new EdgeCloudFallback(
            (piece, ratePercent, ct) => client.SynthesizeBasicStreamAsync(piece.Text, piece.Voice, ratePercent, ct),
            reportCloudFallback, log, answerTimeout, tracePrefix);
    }

    /// <summary>
    /// Opens the piece on the proxy. Gives its audio, or no audio and why the proxy could not read
    /// it either; only the caller's own cancellation is thrown.
    /// </summary>
    public async Task<(CloudPieceAudio? Audio, Exception? Error)> OpenAsync(
        EdgeStreamPiece piece, int ratePercent, string reason, CancellationToken ct)
    {
        _reportCloudFallback?.Invoke(reason);
        _log?.Invoke($"[{_tracePrefix}] {reason}: a piece of {piece.CharacterCount} units goes to the proxy");
        ProxyTtsStream stream;
        using (var answer = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            if (_answerTimeout is { } timeout) answer.CancelAfter(timeout);
            try
            {
                stream = await _open(piece, ratePercent, answer.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception error)
            {
                var failure = error is OperationCanceledException
                    ? new TimeoutException("The proxy did not answer in time.", error)
                    : error;
                _log?.Invoke($"[{_tracePrefix}] the proxy could not read it either ({failure.GetType().Name})");
                return (null, failure);
            }
        }
        return (new CloudPieceAudio(Chunks(stream, ct), null), null);
    }

    /// <summary>The body's chunks, the answer released once they are read or abandoned.</summary>
    private static async IAsyncEnumerable<byte[]> Chunks(ProxyTtsStream stream,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        using (stream)
        {
            await foreach (var chunk in stream.ReadChunksAsync(ct).ConfigureAwait(false))
                yield return chunk;
        }
    }
}
