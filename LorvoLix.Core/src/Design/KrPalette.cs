/*
 * Resolves each kit colour to a concrete RGBA value for one of four appearances, and to the opaque
 * colour it shows once layered. Spec holds four entries per colour and Value picks one of them for
 * an appearance. Opaque and AsDrawn pass those entries to KrContrast.Flattened, with the Canvas
 * value of the same appearance as the bottom layer.
 */
namespace LorvoLix.Core.Design;

public static class KrPalette
{
    public static KrRgba Value(KrColor color, KrAppearance appearance)
    {
        var values = Spec(color);
        // Any appearance not named here, including an undefined enum value, falls to the
        // DarkIncreased entry.
        return appearance switch
        {
            KrAppearance.Light => values.Light,
            KrAppearance.Dark => values.Dark,
            KrAppearance.LightIncreasedContrast => values.LightIncreased,
            _ => values.DarkIncreased
        };
    }

    /// <summary>
    /// The Canvas of the same appearance is always the bottom layer, so the result varies by
    /// appearance even when the colour's own entry does not.
    /// </summary>
    public static KrRgba Opaque(KrColor color, KrAppearance appearance) =>
        KrContrast.Flattened(Value(color, appearance), Value(KrColor.Canvas, appearance));

    public static (KrRgba Content, KrRgba Fill) AsDrawn(KrColor foreground, KrColor background, KrAppearance appearance)
    {
        // The background is resolved over Canvas first, and the foreground is then flattened over
        // that fill rather than over Canvas. The content colour therefore reflects both
        // translucent layers, such as an ink on AccentSoft.
        var fill = Opaque(background, appearance);
        return (KrContrast.Flattened(Value(foreground, appearance), fill), fill);
    }

    private readonly record struct Values(KrRgba Light, KrRgba Dark, KrRgba LightIncreased, KrRgba DarkIncreased)
    {
        /// <summary>
        /// All four entries come out fully opaque, because KrRgba.Hex defaults its alpha to 1.
        /// </summary>
        public static Values Hex(uint light, uint dark, uint lightIncreased, uint darkIncreased) =>
            new(KrRgba.Hex(light), KrRgba.Hex(dark), KrRgba.Hex(lightIncreased), KrRgba.Hex(darkIncreased));
    }

    /// <summary>
    /// The ink, separator and AccentSoft entries carry alpha below 1, so what they look like
    /// depends on what they are flattened over. A value outside the listed colours throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static Values Spec(KrColor color) => color switch
    {
        KrColor.Canvas => Values.Hex(0xF3F3F3, 0x202020, 0xF3F3F3, 0x191919),
        KrColor.Surface => Values.Hex(0xFFFFFF, 0x272727, 0xFFFFFF, 0x202020),
        KrColor.SurfaceSunk => Values.Hex(0xE6E6E6, 0x363636, 0xDADADA, 0x333333),
        KrColor.Ink => new Values(KrRgba.Black(0.8956), KrRgba.White(1.0), KrRgba.Black(1.0), KrRgba.White(1.0)),
        KrColor.InkSecondary => new Values(KrRgba.Black(0.6196), KrRgba.White(0.7725), KrRgba.Black(0.78), KrRgba.White(0.80)),
        KrColor.InkTertiary => new Values(KrRgba.Black(0.5700), KrRgba.White(0.5451), KrRgba.Black(0.70), KrRgba.White(0.70)),
        KrColor.Separator => new Values(KrRgba.Black(0.08), KrRgba.White(0.0824), KrRgba.Black(0.20), KrRgba.White(0.20)),
        KrColor.Accent => Values.Hex(0x3550B5, 0x5068D8, 0x27408F, 0x4D66D4),
        KrColor.OnAccent => Values.Hex(0xFFFFFF, 0xFFFFFF, 0xFFFFFF, 0xFFFFFF),
        KrColor.AccentSoft => new Values(
            KrRgba.Hex(0x3550B5, 0.12), KrRgba.Hex(0x5068D8, 0.24),
            KrRgba.Hex(0x27408F, 0.18), KrRgba.Hex(0x4D66D4, 0.40)),
        KrColor.Link => Values.Hex(0x3550B5, 0x869BF0, 0x27408F, 0xA3B3F6),
        KrColor.Paper => Values.Hex(0xFBF6EA, 0x14110B, 0xFFFCF4, 0x000000),
        KrColor.PaperDark => Values.Hex(0xF3E8CF, 0x1E1910, 0xF7EED9, 0x0D0B07),
        KrColor.Mark => Values.Hex(0xF8C63C, 0xE3B23C, 0xF8C63C, 0xF2C24A),
        KrColor.MarkSoft => Values.Hex(0xFBE7C6, 0x3A2E14, 0xF7DDAE, 0x4A3A18),
        KrColor.MarkInk => Values.Hex(0x3E2C08, 0x2A1B02, 0x2A1B02, 0x1A1000),
        KrColor.Success => Values.Hex(0x2F7A4B, 0x6BC28F, 0x1D5A34, 0x8FD9AE),
        KrColor.Warning => Values.Hex(0xA34A00, 0xFF9E33, 0x7A3700, 0xFFB55C),
        KrColor.Danger => Values.Hex(0xB4372C, 0xE7877C, 0x8C2018, 0xF5A49B),
        _ => throw new ArgumentOutOfRangeException(nameof(color), color, "not a kit colour")
    };
}
