/*
 * Declares the single call that synthesizes text through the Edge service. The current time is
 * passed in as a parameter, so a fake can give the same answer every time.
 */
namespace LorvoLix.Core.Tts.Edge;

/// <summary>
/// The injection seam. Kept this small on purpose: it is all the reader tests
/// need in order to fake the service deterministically.
/// </summary>
public interface IEdgeSpeechClient
{
    Task<EdgeSynthesisResult> SynthesizeAsync(
        string text,
        string voiceId,
        int ratePercent,
        string language,
        DateTimeOffset now,
        CancellationToken ct = default);
}
