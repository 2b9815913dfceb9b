/*
 * Holds a colour with 8-bit channels and a fractional alpha, built from a packed integer or as
 * black or white at an alpha, and prints it as hex. The factories and Fade clamp alpha to 0–1; the
 * primary constructor does not.
 */
namespace LorvoLix.Core.Design;

public readonly record struct KrRgba(byte R, byte G, byte B, double A = 1.0)
{
    /// <summary>
    /// Bits above the low 24 are ignored: 0x3550B5 gives R=0x35, G=0x50, B=0xB5.
    /// </summary>
    public static KrRgba Hex(uint rgb, double alpha = 1.0) =>
        new((byte)((rgb >> 16) & 0xFF), (byte)((rgb >> 8) & 0xFF), (byte)(rgb & 0xFF), Clamp(alpha));

    public static KrRgba Black(double alpha) => new(0, 0, 0, Clamp(alpha));

    public static KrRgba White(double alpha = 1.0) => new(255, 255, 255, Clamp(alpha));

    /// True when nothing is composited.
    public bool IsOpaque => A >= 1.0;

    /// The alpha as a byte from 0 to 255, rounded half away from zero.
    public byte AlphaByte => (byte)Math.Round(Clamp(A) * 255, MidpointRounding.AwayFromZero);

    /// Fades the colour by a factor applied to its alpha.
    public KrRgba Fade(double factor) => this with { A = Clamp(A * factor) };

    /// The colour as a hexadecimal string: six digits (`#RRGGBB`), or eight with the alpha
    /// first (`#AARRGGBB`) once the colour composites over what lies beneath it.
    public string ToHex() => IsOpaque
        ? $"#{R:X2}{G:X2}{B:X2}"
        : $"#{AlphaByte:X2}{R:X2}{G:X2}{B:X2}";

    public override string ToString() => ToHex();

    /// <summary>
    /// NaN becomes 0, fully transparent, instead of passing through the comparisons.
    /// </summary>
    private static double Clamp(double alpha) => double.IsNaN(alpha) ? 0 : Math.Clamp(alpha, 0.0, 1.0);
}
