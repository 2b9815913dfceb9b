/*
 * Measures contrast the way WCAG 2 does: the relative luminance of a colour from its sRGB channels,
 * and the ratio (lighter + 0.05) / (darker + 0.05) between two colours. Flattened composites a
 * translucent colour onto the ground beneath it, so a ratio is always taken on the opaque colours
 * the eye actually sees.
 */
namespace LorvoLix.Core.Design;

/// <summary>
/// Contrast arithmetic for the palette: luminance, ratio, and flattening a layer onto its ground.
/// </summary>
public static class KrContrast
{
    /// <summary>
    /// The colour a translucent top layer shows once laid on the ground beneath it. The ground is
    /// taken as opaque; each channel is top × alpha + ground × (1 − alpha), rounded away from zero,
    /// and the result is fully opaque.
    /// </summary>
    public static KrRgba Flattened(KrRgba top, KrRgba ground)
    {
        var a = double.IsNaN(top.A) ? 0 : Math.Clamp(top.A, 0.0, 1.0);
        byte Mix(byte over, byte under) =>
            (byte)Math.Round(over * a + under * (1 - a), MidpointRounding.AwayFromZero);
        return new KrRgba(Mix(top.R, ground.R), Mix(top.G, ground.G), Mix(top.B, ground.B));
    }

    /// <summary>
    /// WCAG relative luminance, 0 for black to 1 for white. Alpha is ignored: flatten a translucent
    /// colour first.
    /// </summary>
    public static double RelativeLuminance(KrRgba color) =>
        0.2126 * Linear(color.R) + 0.7152 * Linear(color.G) + 0.0722 * Linear(color.B);

    /// <summary>
    /// The contrast ratio between two colours, from 1 (the same) to 21 (black on white). The order
    /// of the arguments does not matter.
    /// </summary>
    public static double Ratio(KrRgba a, KrRgba b)
    {
        var la = RelativeLuminance(a);
        var lb = RelativeLuminance(b);
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    /// <summary>An 8-bit sRGB channel as linear light.</summary>
    private static double Linear(byte channel)
    {
        var c = channel / 255.0;
        return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
    }
}
