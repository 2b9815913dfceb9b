namespace LorvoLix.Core.Tts.Edge;

/// <summary>
/// The Edge provider's synthesis bundle: the MP3 and the word boundaries reported with it.
/// </summary>
public sealed record EdgeSynthesisResult(byte[] AudioMp3, IReadOnlyList<EdgeWordBoundary> Boundaries);
