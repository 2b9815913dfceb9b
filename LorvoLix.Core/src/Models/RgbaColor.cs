/*
 * Colour value with hex parsing and formatting.
 */
namespace LorvoLix.Core.Models;

/// <summary>Straight-alpha RGBA colour used to paint translation overlays.</summary>
public readonly record struct RgbaColor(byte R, byte G, byte B, double Alpha)
{
    public RgbaColor WithAlpha(double alpha) => this with { Alpha = alpha };

    /// <summary>
    /// Takes six or eight hex digits after optional '#' signs. A fourth pair becomes alpha over
    /// 255, so "80" gives about 0.502, and with seven digits the last one is ignored.
    /// </summary>
    public static RgbaColor FromHex(string hex)
    {
        hex = hex.TrimStart('#');
        try
        {
            var r = Convert.ToByte(hex.Substring(0, 2), 16);
            var g = Convert.ToByte(hex.Substring(2, 2), 16);
            var b = Convert.ToByte(hex.Substring(4, 2), 16);
            var a = hex.Length >= 8 ? Convert.ToByte(hex.Substring(6, 2), 16) / 255.0 : 1.0;
            return new RgbaColor(r, g, b, a);
        }
        catch
        {
            // A short or non-hex input lands on this fixed opaque colour.
            return new RgbaColor(255, 214, 10, 1.0);
        }
    }

    /// <summary>
    /// Alpha is not written, so a round trip through FromHex comes back opaque.
    /// </summary>
    public string ToHex() => $"#{R:X2}{G:X2}{B:X2}";
}
