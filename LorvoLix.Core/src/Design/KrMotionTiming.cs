/*
 * Maps each motion curve to a duration, and returns zero when animations are off. Spring supplies
 * a normalised easing function over time 0 to 1. Gentle and Spring share 320 ms, and any unlisted
 * curve falls back to 200 ms.
 */
namespace LorvoLix.Core.Design;

/// <summary>
/// Motion grammar: which curve a property uses, as named data.
///
/// A surface that animates picks a curve from here and runs it through
/// <see cref="KrMotionTiming"/>.
/// </summary>
public static class KrMotionTiming
{
    /// <summary>The duration of each curve, in milliseconds.</summary>
    public static int Milliseconds(KrMotionCurve curve) => curve switch
    {
        KrMotionCurve.Quick => 120,
        KrMotionCurve.Standard => 200,
        KrMotionCurve.Gentle or KrMotionCurve.Spring => 320,
        KrMotionCurve.Travel => 640,
        _ => 200,
    };

    /// <summary>
    /// <see cref="TimeSpan.Zero"/> when animations are off, so a caller can assign a value
    /// under Reduce Motion without branching on the setting itself.
    /// </summary>
    public static TimeSpan Duration(KrMotionCurve curve, bool animationsEnabled) =>
        animationsEnabled ? TimeSpan.FromMilliseconds(Milliseconds(curve)) : TimeSpan.Zero;

    /// <summary>
    /// The damping ratio of the underdamped spring that <see cref="Spring"/> samples.
    /// </summary>
    public const double SpringDamping = 0.82;

    /// <summary>
    /// Position at <paramref name="time"/> of an underdamped second-order curve, normalised
    /// so that it rests exactly at <paramref name="time"/> = 1. Zero motion needs no timer
    /// at all, which is why <see cref="Duration"/> takes the animations flag instead.
    /// </summary>
    public static double Spring(double time)
    {
        // Times outside 0 to 1 are clamped, so a caller can pass an elapsed fraction that
        // overshoots its ends.
        if (time <= 0) return 0;
        if (time >= 1) return 1;

        const double wave = 2 * Math.PI; // one bounce per unit of normalised time
        var decay = SpringDamping;
        // This is the damped frequency: 2π·√(1 − 0.82²), about 3.60 radians per unit of time.
        var ringing = wave * Math.Sqrt(1 - decay * decay);
        var envelope = Math.Exp(-decay * wave * time);
        var raw = 1 - envelope * (Math.Cos(ringing * time) + decay * wave / ringing * Math.Sin(ringing * time));

        // Anchored to land on 1 at the end rather than a few percent short of it.
        var closingAt1 = 1 - Math.Exp(-decay * wave) * (Math.Cos(ringing) + decay * wave / ringing * Math.Sin(ringing));
        // Dividing by the curve's own value at time 1 makes the sample just below 1 meet the clamp
        // at 1 without a jump. With damping 0.82 that divisor is close to 1, so the shape barely
        // changes.
        return raw / closingAt1;
    }
}
