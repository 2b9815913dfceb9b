/*
 * Fixes the audio format dictation takes and declares an engine that is fed in chunks and finished
 * once for its text. The tier picks a model size or the cloud.
 */
namespace LorvoLix.Core.Dictation;

/// <summary>The audio format dictation is fed in.</summary>
public static class DictationAudio
{
    /// <summary>
    /// Input at another rate must be resampled first; for example, a 48000 Hz microphone is reduced
    /// by a factor of 3 to reach 16000.
    /// </summary>
    public const int SampleRate = 16000;
}

/// <summary>The dictation model sizes, and the cloud.</summary>
public enum DictationTier
{
    Light,
    Middle,
    Large,
    Cloud,
    /// <summary>The middle model on the graphics card.</summary>
    WhisperCuda,

    // The same tiers under the names of the engines that run them.
    /// <summary>The light streaming model, shipped with the app.</summary>
    Zipformer = Light,
    /// <summary>The middle model on the processor.</summary>
    WhisperCpu = Middle,
    /// <summary>The large model on the processor.</summary>
    WhisperLarge = Large,
}

/// <summary>
/// Turns fed audio into text.
/// </summary>
public interface IDictationEngine : IDisposable
{
    /// <summary>Feeds mono samples at <see cref="DictationAudio.SampleRate"/>.</summary>
    void Feed(ReadOnlySpan<float> samples);

    /// <summary>Ends the dictation and returns its text.</summary>
    string Finish();
}
