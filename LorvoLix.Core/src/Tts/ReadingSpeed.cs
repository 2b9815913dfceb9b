/*
 * Maps a normalized slider position between 0 and 1 to a reading-speed multiplier for each engine,
 * and back again. Multiplier draws two straight segments: 0.5 at position 0, 1.0 at the midpoint
 * Normal, and the engine's fastest at 1. Fastest picks that top for each engine, taking the device
 * value from the SAPI curve. Heard asks each engine's own mapping what it delivers, and Displayed
 * rounds that as FigureSource directs. SliderPositionFor inverts the curve so a stored multiplier
 * can place the slider.
 */
using System;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Tts.Cloud;
using LorvoLix.Core.Tts.Edge;

namespace LorvoLix.Core.Tts;

/// <summary>
/// How fast the reading sounds — one number for the reading controls, never
/// raw engine-specific units. A student chooses HOW FAST the text is spoken,
/// not an engine scale factor whose meaning shifts when the speaker changes.
///
/// The middle of the slider is <b>normal pace</b> (<c>1.00x</c>) on every
/// audio engine; what each engine actually delivers lives in
/// <see cref="SapiSpeechRate"/>, <see cref="EdgeSsml"/>, and
/// <see cref="CloudPlaybackRate"/>. Slowing reduces below <c>1.00</c>;
/// speeding increases above <c>1.00</c>, up to the engine's fastest.
/// </summary>
public static class ReadingSpeed
{
    /// <summary>The middle of the slider, labelled 1.00x — "normal reading pace".</summary>
    public const float Normal = 0.5f;

    /// <summary>The slowest reading multiplier: half speed, at slider position 0.00.</summary>
    public const float Slowest = 0.5f;

    /// <summary>The fastest reading multiplier on the edge engine.</summary>
    public const float FastestEdge = 2f;

    /// <summary>The fastest reading multiplier on the cloud engines.</summary>
    public const float FastestCloud = 2f;

    /// <summary>Slider step: fine enough to move, coarse enough not to drag.</summary>
    public const float SliderStep = 0.05f;

    /// <summary>The on-device fastest: the fastest multiplier of the measured
    /// SAPI curve (<see cref="SapiSpeechRate.Curve"/>).</summary>
    public static float FastestOnDevice => (float)SapiSpeechRate.Curve.Fastest;

    /// <summary>
    /// The multiplier for a normalized slider position and the engine's
    /// fastest speed:
    /// linear from 0.5× at 0.00 to 1.0× at 0.50, then linear up to
    /// <paramref name="fastest"/> at 1.00. The position is clamped to its
    /// range, so no multiplier lands outside <c>[0.5, fastest]</c>.
    /// </summary>
    public static float Multiplier(float normalizedRate, float fastest)
    {
        // NaN never reaches the curve, so a persisted or corrupted rate can
        // only ever map onto a defined 0.5× baseline.
        if (float.IsNaN(normalizedRate))
            return Slowest;

        // Infinities clamp like any other value: +∞ gives the fastest and -∞ gives 0.5.
        var position = Math.Clamp(normalizedRate, 0f, 1f);
        // Raising the top to at least 1 stops the upper half from slowing down: if the fastest is
        // below 1, that half stays flat at 1.0.
        var top = Math.Max(fastest, 1f);
        // Here Normal is the midpoint position 0.5, not a multiplier. Example with a fastest of 2:
        // position 0.25 gives 0.5 + 0.5 × 0.5 = 0.75, and position 0.75 gives 1 + 0.5 × 1 = 1.5.
        return position <= Normal
            ? 0.5f + (position / Normal * 0.5f)
            : 1f + ((position - Normal) / Normal * (top - 1f));
    }

    /// <summary>The engine's fastest reading multiplier: 2.0× for the edge
    /// and cloud engines, the measured SAPI curve's fastest on the device.</summary>
    public static float Fastest(TtsEngineKind engine) => engine switch
    {
        TtsEngineKind.Edge => FastestEdge,
        TtsEngineKind.Google or TtsEngineKind.ElevenLabs => FastestCloud,
        _ => FastestOnDevice,
    };

    /// <summary>The multiplier the curve assigns a position on <paramref name="engine"/>.</summary>
    public static float Multiplier(TtsEngineKind engine, float normalizedRate) =>
        Multiplier(normalizedRate, Fastest(engine));

    // The heard figure is the ENGINE'S delivery at the sent position, never
    // bare arithmetic on it: the device engine maps the position through the
    // voices' own SAPI rates and edge reads its SSML rate back.
    /// <summary>The multiplier the student actually <b>hears</b> at a position:
    /// the device engine is its voices' SAPI equivalent at that position,
    /// every cloud engine its playback-rate multiplier, the edge engine its
    /// SSML rate percentage read back.</summary>
    public static double Heard(TtsEngineKind engine, float normalizedRate) => engine switch
    {
        TtsEngineKind.Edge => 1.0 + (EdgeSsml.RatePercent(normalizedRate) / 100.0),
        TtsEngineKind.Google or TtsEngineKind.ElevenLabs => CloudPlaybackRate.Multiplier(normalizedRate),
        _ => SapiSpeechRate.MultiplierAt(SapiSpeechRate.RateForSetting(normalizedRate)),
    };

    // Exact figures get two decimals; a measured or provisional approximation
    // is rounded to a 0.05 step below 2× and a 0.1 step at and above it —
    // never a false two-decimal step.
    /// <summary>The displayed reading-speed figure for a position.</summary>
    public static double Displayed(TtsEngineKind engine, float normalizedRate)
    {
        var raw = Heard(engine, normalizedRate);
        // Example for a non-exact figure: 1.23 becomes round(24.6) × 0.05 = 1.25, and 2.17 becomes
        // round(21.7) × 0.1 = 2.2. The outer round strips binary noise from the product, and
        // Math.Round's default sends exact halves to the even step.
        return FigureSource(engine) == SpeedFigureSource.Exact
            ? Math.Round(raw, 2)
            : Math.Round(Math.Round(raw / (raw < 2.0 ? 0.05 : 0.1)) * (raw < 2.0 ? 0.05 : 0.1), 2);
    }

    /// <summary>Where the figure shown for this engine's position comes from:
    /// Exact for the edge and cloud engines; on the device, Measured, or a
    /// provisional approximation while the SAPI curve is provisional.</summary>
    public static SpeedFigureSource FigureSource(TtsEngineKind engine) =>
        engine is TtsEngineKind.Edge or TtsEngineKind.Google or TtsEngineKind.ElevenLabs
            ? SpeedFigureSource.Exact
            : (SapiSpeechRate.IsProvisional
                ? SpeedFigureSource.ProvisionalApproximation
                : SpeedFigureSource.Measured);

    /// <summary>True when the figure is the measured approximation.</summary>
    public static bool IsMeasuredApproximation(TtsEngineKind engine) =>
        FigureSource(engine) == SpeedFigureSource.Measured;

    // NaN never reaches the curve: an unknown multiplier maps to position 0
    // — 0.5× — rather than the maximum.
    /// <summary>
    /// The normalized slider position whose curve multiplier is
    /// <paramref name="multiplier"/> — the inverse of
    /// <see cref="Multiplier(TtsEngineKind, float)"/> for the engine.
    /// </summary>
    public static float SliderPositionFor(TtsEngineKind engine, double multiplier)
    {
        if (double.IsNaN(multiplier))
            return 0f;

        // The same raise to at least 1 as in Multiplier keeps the two functions inverse over the
        // engine's range.
        var top = Math.Max(Fastest(engine), 1f);
        // Example with a top of 2: 0.75 gives (0.25 / 0.5) × 0.5 = 0.25, and 1.5 gives 0.5 + (0.5
        // / 1) × 0.5 = 0.75, matching the forward values in Multiplier.
        var position = multiplier <= 1.0
            ? (multiplier - 0.5) / 0.5 * Normal
            : Normal + ((multiplier - 1.0) / (top - 1.0) * Normal);

        // Clamping maps a multiplier below 0.5 to position 0 and one above the engine's fastest to
        // 1, so a figure stored under a faster engine still lands on the slider.
        return (float)Math.Clamp(position, 0.0, 1.0);
    }
}
