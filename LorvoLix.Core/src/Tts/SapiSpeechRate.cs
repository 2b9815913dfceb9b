namespace LorvoLix.Core.Tts;

/// <summary>
/// Converts the app's reading speed into <c>SpeechSynthesizer.Rate</c>.
///
/// <para>Rate is an INTEGER control, −10…10. The curve below follows the engine's own measured audio
/// lengths and never asks for a rate outside that range; <see cref="SapiSpeechRateTable"/> is the
/// measurement and where it came from.</para>
/// </summary>
public static class SapiSpeechRate
{
    /// <summary>The lowest <c>SpeechSynthesizer.Rate</c> the Speech Platform accepts.</summary>
    public const int Min = -10;

    /// <summary>The highest <c>SpeechSynthesizer.Rate</c> the Speech Platform accepts.</summary>
    public const int Max = 10;

    /// <summary>The piecewise-linear curve these numbers read, ready for <see cref="SpeedCurve.NearestPoint"/>.</summary>
    public static SpeedCurve Curve { get; } = new(
        from p in SapiSpeechRateTable.Points select new SpeedPoint(p.Rate, p.Multiplier));

    /// <summary>True until the probe has replaced <see cref="SapiSpeechRateTable"/> with a measurement.</summary>
    public static bool IsProvisional => SapiSpeechRateTable.IsProvisional;

    /// <summary>
    /// The integer <c>SpeechSynthesizer.Rate</c> that says "speak at this multiple of the voice's NORMAL
    /// pace": the measured rate whose speed is closest. Clamped to <see cref="Min"/>/<see cref="Max"/>.
    /// </summary>
    public static int RateFor(double multiplier) =>
        Math.Clamp((int)Math.Round(Curve.NearestPoint(multiplier).Control), Min, Max);

    /// <summary>
    /// How fast the voice speaks at <paramref name="rate"/>, as a multiple of its normal pace — the inverse
    /// of <see cref="RateFor"/>, inside the measured range.
    /// </summary>
    public static double MultiplierAt(int rate) => Curve.MultiplierAt(Math.Clamp(rate, Min, Max));

    /// <summary>
    /// The rate to ask for at the app's reading-speed setting (<see cref="ReadingSpeed.Multiplier"/>),
    /// limited to the fastest the on-device voices go.
    /// </summary>
    public static int RateForSetting(float normalizedRate) =>
        RateFor(ReadingSpeed.Multiplier(normalizedRate, ReadingSpeed.FastestOnDevice));
}
