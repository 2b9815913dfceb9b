/*
 * Maps an engine's speech-rate control to how fast its speech actually comes out, and back again.
 * The mapping is linear interpolation over points that the constructor checks for strict increase
 * in both coordinates. Because both coordinates strictly increase, MultiplierAt and ControlFor can
 * each find the bracketing segment with a forward scan. Both clamp outside the measured range.
 * NearestPoint instead snaps a requested speed to one measured point.
 */
namespace LorvoLix.Core.Tts;

/// <summary>
/// One measured point on a speech-rate curve: how fast the voice goes (<see cref="Multiplier"/>) at a given
/// control setting (<see cref="Control"/>, e.g. the integer <c>SpeechSynthesizer.Rate</c>, −10…10).
/// </summary>
public readonly record struct SpeedPoint(double Control, double Multiplier);

/// <summary>
/// A piecewise-linear mapping between an engine's speech-rate control and the <b>measured</b> speed of
/// its audio, built from the engine's own output lengths rather than from the engine's documented
/// parameters.
///
/// <para>This type holds the measured points and the interpolation over them only. The points
/// themselves come from <see cref="SapiSpeechRateTable"/>.</para>
/// </summary>
public sealed class SpeedCurve
{
    /// <summary>
    /// This array is a copy taken once in the constructor. It is never changed afterwards and is
    /// exposed read-only through Points.
    /// </summary>
    private readonly SpeedPoint[] _points;

    /// <param name="points">2+ points, ordered AND strictly increasing in both coordinates.</param>
    public SpeedCurve(IEnumerable<SpeedPoint> points)
    {
        _points = points.ToArray();
        if (_points.Length < 2)
            throw new ArgumentException("A speed curve needs at least two points.", nameof(points));
        for (int i = 0; i < _points.Length; i++)
        {
            var p = _points[i];
            // A zero or negative multiplier is rejected here. That also keeps Math.Log in
            // NearestPoint defined for every point.
            if (!double.IsFinite(p.Control) || !double.IsFinite(p.Multiplier) || p.Multiplier <= 0)
                throw new ArgumentException($"Point {i} is not a usable measurement: {p}.", nameof(points));
            // The strict increase in both coordinates is what lets the forward scans below stop at
            // the right segment and makes the curve invertible.
            if (i > 0 && (p.Control <= _points[i - 1].Control || p.Multiplier <= _points[i - 1].Multiplier))
                throw new ArgumentException($"Points must strictly increase in both control and speed; point {i} ({p}) does not.", nameof(points));
        }
    }

    /// <summary>The measured points, lowest control first.</summary>
    public IReadOnlyList<SpeedPoint> Points => _points;

    /// <summary>The lowest control setting measured.</summary>
    public double MinControl => _points[0].Control;

    /// <summary>The highest control setting measured.</summary>
    public double MaxControl => _points[^1].Control;

    /// <summary>The multiplier at <see cref="MinControl"/> — the slowest the engine goes.</summary>
    public double Slowest => _points[0].Multiplier;

    /// <summary>The multiplier at <see cref="MaxControl"/> — the fastest.</summary>
    public double Fastest => _points[^1].Multiplier;

    /// <summary>
    /// The multiplier at any control value, by linear interpolation between the two measured points that
    /// bracket it; CLAMPED outside <c>[MinControl, MaxControl]</c> — there is no measurement to
    /// extrapolate from.
    /// </summary>
    public double MultiplierAt(double control)
    {
        // NaN fails every comparison below, so without this check it would reach the scan and
        // produce a meaningless value. It is mapped to the slowest point instead.
        if (double.IsNaN(control)) return Slowest;
        if (control <= MinControl) return Slowest;
        if (control >= MaxControl) return Fastest;

        // control lies strictly inside the curve, so segment i-1..i brackets it exactly.
        int i = 1;
        while (_points[i].Control < control) i++;
        // The scan stops at the first point whose control is not below the input. Because control
        // < MaxControl, it never runs past the last point.
        var lo = _points[i - 1];
        var hi = _points[i];
        double t = (control - lo.Control) / (hi.Control - lo.Control);
        // For example, control 0.5 between (0, 1.000) and (1, 1.159) gives t = 0.5 and a
        // multiplier of 1.0795.
        return lo.Multiplier + t * (hi.Multiplier - lo.Multiplier);
    }

    /// <summary>
    /// The control value that produces <paramref name="multiplier"/> — <see cref="MultiplierAt"/>'s
    /// inverse, which IS monotone; clamped outside the measured range for the same reason.
    /// </summary>
    public double ControlFor(double multiplier)
    {
        if (double.IsNaN(multiplier)) return MinControl;
        if (multiplier <= Slowest) return MinControl;
        if (multiplier >= Fastest) return MaxControl;

        // multiplier lies strictly inside [Slowest, Fastest], so segment i-1..i brackets it exactly.
        int i = 1;
        while (_points[i].Multiplier < multiplier) i++;
        var lo = _points[i - 1];
        var hi = _points[i];
        // For example, multiplier 1.5 between (3, 1.450) and (4, 1.617) gives t ≈ 0.299 and a
        // control of about 3.30.
        double t = (multiplier - lo.Multiplier) / (hi.Multiplier - lo.Multiplier);
        return lo.Control + t * (hi.Control - lo.Control);
    }

    /// <summary>
    /// The measured point whose multiplier is closest to <paramref name="multiplier"/>, compared in log
    /// space, because speed ratios rather than differences are what a listener hears.
    /// </summary>
    public SpeedPoint NearestPoint(double multiplier)
    {
        // Zero, negative and NaN requests have no logarithm, so they are given the slowest point.
        if (double.IsNaN(multiplier) || multiplier <= 0) return _points[0];
        double target = Math.Log(multiplier);
        var best = _points[0];
        double bestDistance = double.MaxValue;
        foreach (var p in _points)
        {
            // Distance is measured between logarithms. For 1.2 the gaps are 0.035 to 1.159 and
            // 0.068 to 1.284, so the rate-1 point wins.
            double distance = Math.Abs(Math.Log(p.Multiplier) - target);
            // The comparison is strict, so on an exact tie the earlier, slower point is kept.
            if (distance < bestDistance) { best = p; bestDistance = distance; }
        }
        return best;
    }
}
