/*
 * Lets an engine that plays received MP3 say what the reader heard: when a stretch of audio became
 * audible, where playback is within it, and at what speed, so the heard audio can be saved later.
 */
namespace LorvoLix.Core.Abstractions;

/// <summary>
/// A stretch of received audio that has just become audible.
/// </summary>
/// <param name="ReceivedMp3">The MP3 received so far for it; called only when the audio is saved.</param>
/// <param name="PlaybackRate">The playback multiplier it is heard at.</param>
/// <param name="StartSeconds">Where in that audio hearing began.</param>
/// <param name="PreviousHeardUntil">Where the previous stretch stopped being heard, when known.</param>
public sealed record HeardAudioStart(
    Func<byte[]> ReceivedMp3, float PlaybackRate, double StartSeconds, double? PreviousHeardUntil);

/// <summary>
/// An engine whose speech is received audio the reader hears, and that can say where in it
/// playback is.
/// </summary>
public interface IHeardAudioSource
{
    /// <summary>Raised each time a stretch of received audio becomes audible.</summary>
    Action<HeardAudioStart>? OnAudioStarted { get; set; }

    /// <summary>Seconds into the stretch being heard; null when nothing is.</summary>
    double? PlaybackPosition { get; }

    /// <summary>The playback multiplier the read is heard at.</summary>
    float PlaybackMultiplier { get; }
}
