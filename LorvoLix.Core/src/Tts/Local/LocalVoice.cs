/*
 * Fixes the local voice's output rate and sentence-length limit and names its fallback reasons as
 * short strings. At 44100 samples per second, a three-second sentence comes to 132300 samples.
 */
namespace LorvoLix.Core.Tts.Local;

/// <summary>
/// Fixed figures of the local voice.
/// </summary>
public static class LocalVoice
{
    /// <summary>The output rate of the local voice.</summary>
    public const int SampleRate = 44100;

    /// <summary>The longest sentence the local voice is handed at once.</summary>
    public const int MaxSentenceCharacters = 300;
}

/// <summary>
/// Why a read fell back from the local voice.
/// </summary>
public static class LocalVoiceFallbackReason
{
    public const string ModelMissing = "model_missing";
    public const string LoadFailed = "load_failed";
    public const string TooSlow = "too_slow";
    public const string SynthesisFailed = "synth_failed";
    public const string NotBuilt = "not_built";
}
