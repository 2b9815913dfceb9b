/*
 * Holds the fixed arithmetic around acoustic synthesis: detecting mixed-language input, pacing
 * durations, turning seconds into latent frames, blending two model outputs, unfolding normalised
 * latents into per-chunk values, and trimming and peak-limiting the audio. The span methods write
 * into buffers the caller supplies; the rest only compute return values. The frame constants link
 * these steps, because one latent frame stands for FrameSamples audio samples.
 */
namespace LorvoLix.Core.Tts.Local.Synthesis;

using System;
using System.Text.RegularExpressions;

/// <summary>The small deterministic parts between LightBlue's TTS coefficients and the vocoder.</summary>
internal static partial class LightBlueMath
{
    internal const int SampleRate = 44_100;

    /// <summary>One latent frame covers six 512-sample chunks.</summary>
    internal const int BaseChunkSize = 512;
    internal const int CompressFactor = 6;
    internal const int LatentDim = 24;
    /// <summary>
    /// FlowChannels is 24 × 6 = 144 rows of the folded latent, and FrameSamples is 512 × 6 = 3,072
    /// samples, about 70 ms at 44.1 kHz.
    /// </summary>
    internal const int FlowChannels = LatentDim * CompressFactor;
    internal const int FrameSamples = BaseChunkSize * CompressFactor;

    /// <summary>Pace blend applied when a passage mixes languages.</summary>
    internal const float MixedPaceBlend = 0.25f;

    /// <summary>Target seconds per phoneme token that the pace blend moves towards.</summary>
    internal const double PaceSecondsPerToken = 0.0625;

    /// <summary>Default peak ceiling for the limiter.</summary>
    internal const float PeakLimit = 0.95f;

    /// <summary>
    /// The backreference requires the closing tag to repeat the opening name, the lazy body keeps
    /// adjacent pairs apart, and Singleline lets a segment span line breaks.
    /// </summary>
    [GeneratedRegex(@"<(\w+)>(.*?)</\1>", RegexOptions.Singleline)]
    private static partial Regex InlineLanguagePair();

    /// <summary>True when <paramref name="phonemes"/> holds a tagged segment in a language other than <c>he</c>.</summary>
    internal static bool IsMixedLanguage(string phonemes)
    {
        foreach (Match match in InlineLanguagePair().Matches(phonemes))
        {
            // Text outside tags is never checked, so untagged phonemes count as not mixed; tag
            // names compare case-insensitively, so "HE" also counts as he.
            if (!string.Equals(match.Groups[1].Value, "he", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    internal static float Duration(float predicted, int tokens, float blend, float speed)
    {
        var duration = predicted;
        var paceBlend = Math.Clamp(blend, 0.0, 1.0);
        if (paceBlend > 0)
        {
            // A zero or negative token count is treated as one, so the per-token mean stays
            // finite.
            double count = Math.Max(tokens, 1);
            // Blend the mean predicted duration per token towards the fixed pace.
            var baseline = predicted / count;
            // With a predicted 2.0 s, 20 tokens and a blend of 0.25, the baseline is 0.1 s, the
            // blend gives 0.75 × 0.1 + 0.25 × 0.0625 = 0.090625 s, and times 20 that is 1.8125 s.
            duration = (float)(((1 - paceBlend) * baseline + paceBlend * PaceSecondsPerToken) * count);
        }
        // Speed divides the result, so a speed of 2 halves the duration; the floor of 0.000001
        // keeps zero or negative speeds from dividing by zero or flipping the sign.
        return duration / Math.Max(speed, 0.000001f);
    }

    internal static int LatentFrames(float seconds)
    {
        var samples = (long)(seconds * (double)SampleRate);
        // Ceiling division with a minimum of one frame: 1.0 s is 44,100 samples, and (44,100 +
        // 3,071) / 3,072 gives 15 frames.
        return (int)Math.Max(1, (samples + FrameSamples - 1) / FrameSamples);
    }

    internal static int MaskedFrames(float seconds, int latentFrames)
    {
        var samples = (long)(seconds * SampleRate);
        // Rounds up the same way, but zero seconds give zero frames and the result is capped at
        // latentFrames, so the mask never outgrows the latent it covers.
        return (int)Math.Min(Math.Max(0, (samples + FrameSamples - 1) / FrameSamples), latentFrames);
    }

    /// <summary>
    /// For each element, a scale of 1 returns the conditional value, 0 returns the unconditional
    /// one, and larger scales push further away from the unconditional value; all three spans are
    /// read up to latent's length.
    /// </summary>
    internal static void Guide(Span<float> latent, ReadOnlySpan<float> conditional, ReadOnlySpan<float> unconditional, float scale)
    {
        for (var index = 0; index < latent.Length; index++)
            latent[index] = unconditional[index] + (scale * (conditional[index] - unconditional[index]));
    }

    /// <summary>Undoes the per-channel normalisation and unfolds each latent frame into six chunks.</summary>
    internal static void DenormaliseAndUnfold(ReadOnlySpan<float> latent, int frames, ReadOnlySpan<float> mean, ReadOnlySpan<float> std, float normalizerScale, Span<float> into)
    {
        var unfolded = frames * CompressFactor;
        for (var channel = 0; channel < LatentDim; channel++)
        {
            for (var block = 0; block < CompressFactor; block++)
            {
                // The input has 144 rows of frames values each, with row = channel × 6 + block;
                // the output has 24 rows of frames × 6 values, with frame f's block b at f × 6 +
                // b. For channel 1, block 2 and frame 3, row 8 index 3 goes to into[unfolded +
                // 20].
                var source = channel * CompressFactor + block;
                var offset = mean[source];
                var scale = std[source];
                var frame = latent.Slice(source * frames, frames);
                for (var frameIndex = 0; frameIndex < frames; frameIndex++)
                    into[(channel * unfolded) + (frameIndex * CompressFactor) + block] = (frame[frameIndex] / normalizerScale * scale) + offset;
            }
        }
    }

    /// <summary>Removes one frame of samples from each end when the audio is long enough.</summary>
    internal static Range Trim(int samples)
    {
        const int edge = FrameSamples;
        // Audio of up to 6,144 samples is kept whole; 10,000 samples keep the range 3,072..6,928.
        if (samples <= edge * 2)
            return ..;
        return edge..(samples - edge);
    }

    /// <summary>Scales the audio down so its peak does not exceed <paramref name="limit"/>; audio with non-finite samples is left unchanged.</summary>
    internal static void LimitPeak(Span<float> audio, float limit = PeakLimit)
    {
        var peak = 0f;
        foreach (var value in audio)
        {
            // A single NaN or infinity ends the method before anything changes.
            if (!float.IsFinite(value))
                return;
            peak = Math.Max(peak, Math.Abs(value));
        }
        // Audio already within the limit is left as is, and a near-zero peak is never used as a
        // divisor.
        if (peak <= limit || peak < 0.000000001f)
            return;
        // One uniform gain keeps relative levels: a peak of 1.9 gives a factor of 0.5, which
        // brings it to 0.95.
        var normalised = limit / peak;
        for (var index = 0; index < audio.Length; index++)
            audio[index] *= normalised;
    }
}
