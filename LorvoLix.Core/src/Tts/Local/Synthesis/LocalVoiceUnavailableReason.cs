/*
 * Names the reasons the local voice can be unavailable as short strings. It also declares two
 * inputs that synthesis draws on: a source that fills a span with Gaussian noise, and a tokenizer
 * that maps a phoneme string to the model's token ids.
 */
namespace LorvoLix.Core.Tts.Local.Synthesis;

/// <summary>
/// Why the local voice is unavailable.
/// </summary>
public static class LocalVoiceUnavailableReason
{
    public const string ModelMissing = "model_missing";
    public const string ModelCorrupt = "model_corrupt";
    public const string LoadFailed = "load_failed";
    public const string VoiceMissing = "voice_missing";
    public const string SynthesisFailed = "synthesis_failed";
}

/// <summary>Fills a buffer with Gaussian noise.</summary>
public interface IGaussianSource
{
    void Fill(Span<float> destination);
}

/// <summary>Turns a phoneme string into the model's token ids.</summary>
public interface IPhonemeTokenizer
{
    long[] Encode(string phonemes);
}
