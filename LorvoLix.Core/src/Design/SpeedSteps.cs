/*
 * Moves a playback speed along a step grid inside a range, and answers the menu's questions: which
 * preset is selected, and whether slowing down or speeding up is still possible. Each comparison
 * allows half a step of tolerance, so grid values with floating-point error still match presets
 * and bounds.
 */
namespace LorvoLix.Core.Design;

/// <summary>Stepping playback speed between a preset list and its fixed increment.</summary>
public static class SpeedSteps
{
    /// <summary>
    /// This step also replaces any non-positive step passed to the methods below.
    /// </summary>
    public const double DefaultStep = 0.1;

    /// The sensible default presets, in ascending order.
    public static readonly double[] DefaultPresets = [0.8, 1.0, 1.2, 1.5, 2.0, 2.5];

    /// <paramref name="value"/> moved by <paramref name="delta"/>, rounded to the step grid and to two
    /// decimals, and kept within the range in either order.
    public static double Adjust(double value, double delta, double step, double minimum, double maximum)
    {
        // A zero step would divide by zero and a negative one would flip the grid, so both fall
        // back to the default.
        if (step <= 0) step = DefaultStep;
        // The value snaps to the grid, then to two decimals to remove binary error. For example,
        // 1.0 + 0.1 with step 0.1 gives 11 steps, which is 1.1. Value 1.3 with step 0.25 gives
        // 5.2, which rounds to 5, which is 1.25.
        var next = Math.Round(Math.Round((value + delta) / step, MidpointRounding.AwayFromZero) * step, 2, MidpointRounding.AwayFromZero);
        // Either bound may be the larger one, so a reversed range still clamps.
        return Math.Clamp(next, Math.Min(minimum, maximum), Math.Max(minimum, maximum));
    }

    /// True when <paramref name="value"/> is the preset within half a step.
    public static bool IsSelected(double value, double preset, double step = DefaultStep)
    {
        var tolerance = (step > 0 ? step : DefaultStep) / 2;
        // The comparison is strict, so a value exactly half a step from a preset selects nothing.
        return Math.Abs(value - preset) < tolerance;
    }

    /// True when <paramref name="value"/> is above the slowest speed by more than half a step.
    public static bool CanSlowDown(double value, double minimum, double step = DefaultStep)
    {
        var tolerance = (step > 0 ? step : DefaultStep) / 2;
        // With the default step, 0.84 against a minimum of 0.8 is within 0.05, so it counts as
        // already at the slowest speed.
        return value > minimum + tolerance;
    }

    /// True when <paramref name="value"/> is below the fastest speed by more than half a step.
    public static bool CanSpeedUp(double value, double maximum, double step = DefaultStep)
    {
        var tolerance = (step > 0 ? step : DefaultStep) / 2;
        return value < maximum - tolerance;
    }

    /// <paramref name="presets"/> within the range, ascending, ready for menu items.
    public static IReadOnlyList<double> PresetsWithin(IEnumerable<double> presets, double minimum, double maximum) =>
        presets.Where(p => p >= minimum - 1e-9 && p <= maximum + 1e-9).OrderBy(p => p).ToArray();
}
