using LorvoLix.Core.Models;
using System.Collections.Generic;

namespace LorvoLix.Core.Tts.Edge;

/// <summary>
/// One event from the free Edge read-aloud stream: either a block of audio or the word
/// boundaries that arrived with it.
/// </summary>
public readonly record struct EdgeStreamEvent(byte[]? Audio, IReadOnlyList<EdgeWordBoundary>? Boundaries)
{
    /// <summary>A block of decoded audio.</summary>
    public static EdgeStreamEvent Sound(byte[] audio) => new(audio, null);

    /// <summary>Boundaries that arrived since the last event.</summary>
    public static EdgeStreamEvent Words(IReadOnlyList<EdgeWordBoundary> boundaries) => new(null, boundaries);
}
