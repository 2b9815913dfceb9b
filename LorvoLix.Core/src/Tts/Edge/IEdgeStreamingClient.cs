/*
 * Streams the same request as an async sequence of boundary and audio events, which a caller
 * consumes with await foreach as they arrive.
 */
namespace LorvoLix.Core.Tts.Edge;

/// <summary>
/// The injection seam for streaming speech, which yields boundaries and audio chunks
/// as the service sends them; faked in tests the same way <see cref="IEdgeSpeechClient"/> is.
/// </summary>
public interface IEdgeStreamingClient
{
    IAsyncEnumerable<EdgeStreamEvent> StreamAsync(
        string text,
        string voiceId,
        int ratePercent,
        string language,
        DateTimeOffset now,
        CancellationToken ct = default);
}
