namespace LorvoLix.Core.Tts;

/// <summary>
/// How fast the on-device (SAPI) voices actually speak at each <c>SpeechSynthesizer.Rate</c>, as a
/// multiple of their pace at rate 0. Read through <see cref="SapiSpeechRate"/>; never directly.
///
/// <para><b>MEASURED</b> 2026-10-06 by <c>tools/LorvoLix.SpeechRateProbe</c>, which
/// rendered a fixed Hebrew and a fixed English sentence at every rate and timed the audio from the
/// first to the last audible sample (<see cref="SpeechRateCalibration"/>). Multiplier = length at
/// rate 0 divided by length at the rate; "used" is the mean of the voices.</para>
/// <code>
/// rate   used
/// -10   0.333
///  -9   0.376
///  -8   0.421
///  -7   0.470
///  -6   0.525
///  -5   0.588
///  -4   0.658
///  -3   0.736
///  -2   0.827
///  -1   0.924
///   0   1.000
///   1   1.159
///   2   1.284
///   3   1.450
///   4   1.617
///   5   1.812
///   6   2.015
///   7   2.232
///   8   2.438
///   9   2.674
///  10   2.870
/// </code>
/// <para>Closest geometric curve: multiplier = 3.00^(rate/10), at worst 4.6% off (rate +5). Microsoft documents 3^(rate/10). The table, not the curve, is what the app uses.</para>
/// <para>Measure again with:</para>
/// <code>
/// dotnet run --project tools/LorvoLix.SpeechRateProbe -- --write src/LorvoLix.Core/Tts/SapiSpeechRateTable.cs
/// </code>
/// </summary>
public static class SapiSpeechRateTable
{
    /// <summary>True until the probe has replaced this table with a measurement.</summary>
    public static readonly bool IsProvisional = false;

    /// <summary>Where these figures came from.</summary>
    public const string Source =
        "Measured by tools/LorvoLix.SpeechRateProbe on 2026-10-06, Windows 10.0.19045.0, 3 repetitions per rate; voices: Microsoft David Desktop, Microsoft Zira Desktop.";

    /// <summary>SAPI rate → multiplier of the voice's pace at rate 0.</summary>
    public static readonly IReadOnlyList<(int Rate, double Multiplier)> Points = new (int, double)[]
    {
        (-10, 0.333), (-9, 0.376), (-8, 0.421), (-7, 0.470), (-6, 0.525),
        (-5, 0.588), (-4, 0.658), (-3, 0.736), (-2, 0.827), (-1, 0.924),
        (0, 1.000), (1, 1.159), (2, 1.284), (3, 1.450), (4, 1.617),
        (5, 1.812), (6, 2.015), (7, 2.232), (8, 2.438), (9, 2.674),
        (10, 2.870),
    };
}
