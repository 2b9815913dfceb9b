/*
 * Defines the unit of text sent to the proxy, with an optional voice, and the error for audio that
 * stops part-way. That error keeps the proxy cause and the byte count next to the usual
 * IOException inner exception.
 */
using LorvoLix.Core.Cloud;

namespace LorvoLix.Core.Tts.Cloud;

/// <summary>One voiced run inside a proxy request.</summary>
public sealed record ProxyTtsSegment(string Text, string? Voice = null);

/// <summary>
/// Thrown when the body stops part-way through, carrying the cause and the number of
/// bytes received.
/// </summary>
public sealed class ProxyStreamInterruptedException(ProxyException cause, long bytesReceived) : IOException("The connection to the text-to-speech server stopped part-way through.", cause)
{
	/// <summary>
	/// This is the same object passed as the IOException's inner exception.
	/// </summary>
	public ProxyException Cause { get; } = cause;

	/// <summary>
	/// Counts the audio bytes that arrived before the stop.
	/// </summary>
	public long BytesReceived { get; } = bytesReceived;
}
