/*
 * The yardstick the speed check judges a timing by: the benchmark clip is ClipSeconds long, a
 * device passes when it would transcribe at most MaxRealTime seconds per second of speech, and a
 * graphics card's single timed run is credited its one-time warm-up. The large model costs
 * LargeModelCost times the middle model the clip is timed with.
 */
namespace LorvoLix.Core.Dictation;

/// <summary>How a timing on the benchmark clip turns into a ruling.</summary>
public static class DictationSpeedCheck
{
    /// <summary>The benchmark clip's length of speech, in seconds.</summary>
    public const double ClipSeconds = 10;

    /// <summary>The slowest a tier may be and still listen as you speak: half a second of work per
    /// second of speech, so the text follows the key's release closely.</summary>
    public const double MaxRealTime = 0.5;

    /// <summary>What a graphics card's one timed run spends loading the model onto the card, which a
    /// loaded engine does not pay again.</summary>
    public const double GpuWarmupSeconds = 1.0;

    /// <summary>How many times longer the large model takes than the middle one.</summary>
    public const double LargeModelCost = 3.0;

    /// <summary>
    /// Seconds of work per second of speech, predicted from a timing of the clip: 2.5 s on the
    /// processor gives 0.25; on the graphics card the warm-up is taken off first.
    /// </summary>
    public static double PredictedRealTime(double seconds, bool gpu) =>
        Math.Max(0, seconds - (gpu ? GpuWarmupSeconds : 0)) / ClipSeconds;

    /// <summary>True when a timing is fast enough; a missing timing never passes.</summary>
    public static bool Passes(double? seconds, bool gpu) =>
        seconds is { } s && s > 0 && PredictedRealTime(s, gpu) <= MaxRealTime;
}
