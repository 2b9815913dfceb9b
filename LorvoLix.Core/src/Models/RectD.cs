/*
 * Double-precision rectangle value with derived edges, centre and emptiness.
 */
namespace LorvoLix.Core.Models;

/// <summary>Axis-aligned rectangle in double precision (device independent pixels).</summary>
public readonly record struct RectD(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public double MidX => X + Width / 2;
    public double MidY => Y + Height / 2;
    /// <summary>
    /// Zero or negative extent counts as empty, so Zero itself is empty.
    /// </summary>
    public bool IsEmpty => Width <= 0 || Height <= 0;

    public static RectD Zero => new(0, 0, 0, 0);
}
