/*
 * Turns a book title into a generated cover. A stable FNV-1a hash of the title picks one of the
 * styles, and that style's palette entries are resolved for the light appearance and made opaque.
 * Layout measures, font sizes and wave bar heights sit alongside, plus a check for right-to-left
 * text.
 */
using LorvoLix.Core.Design;

namespace LorvoLix.Core.Library;

public readonly record struct CoverPlateColours(KrRgba Background, KrRgba Ink, KrRgba Accent);

public static class CoverPlate
{
    public const double Width = 240.0, Height = 340.0, Spine = 12.0, Margin = 26.0;
    public const double AccentTop = 62.0, AccentWidth = 40.0, AccentHeight = 5.0;
    public const double TitleTop = 84.0, TitleBottom = 66.0;
    public const int MaxLines = 6;
    public const double WaveBarWidth = 3.0, WaveGap = 3.0, WaveBottom = 34.0;
    public const double LineHeightMultiple = 1.05;

    /// <summary>
    /// Order matters here. StyleIndex takes the hash modulo the count, so reordering, adding or
    /// removing a style reassigns the covers of most existing titles.
    /// </summary>
    public static readonly IReadOnlyList<CoverPlateStyle> Styles =
    [
        new CoverPlateStyle(KrColor.Paper, KrColor.Ink, KrColor.Accent),
        new CoverPlateStyle(KrColor.Accent, KrColor.OnAccent, KrColor.Mark),
        new CoverPlateStyle(KrColor.Ink, KrColor.Canvas, KrColor.Paper),
        new CoverPlateStyle(KrColor.Surface, KrColor.Ink, KrColor.Accent),
        new CoverPlateStyle(KrColor.SurfaceSunk, KrColor.Ink, KrColor.InkSecondary),
        new CoverPlateStyle(KrColor.AccentSoft, KrColor.Ink, KrColor.Accent),
    ];
    public static readonly IReadOnlyList<double> FontSizes = [28.0, 26.0, 24.0, 22.0, 20.0, 18.0];
    public static readonly IReadOnlyList<double> WaveBars = [8.0, 16.0, 24.0, 12.0, 18.0, 10.0];

    /// <summary>FNV-1a over UTF-8, written out: <see cref="string"/>.<see cref="string.GetHashCode()"/> carries a per-process randomisation
    /// seed since .NET Core 3.0, and a cover that re-rolled its palette on every launch would be no cover at all.</summary>
    public static ulong Fnv1a(string text)
    {
        const ulong Offset = 14695981039346656037UL, Prime = 1099511628211UL;
        var hash = Offset;
        // A null title is treated as empty, and the multiply wraps modulo 2^64 in the default
        // unchecked context.
        foreach (var b in System.Text.Encoding.UTF8.GetBytes(text ?? string.Empty))
        {
            hash ^= b;
            hash *= Prime;
        }
        return hash;
    }

    public static CoverPlateStyle StyleFor(string title) => Styles[StyleIndex(title)];

    public static int StyleIndex(string title) => (int)(Fnv1a(title) % (ulong)Styles.Count);

    public static CoverPlateColours Colours(CoverPlateStyle style)
    {
        // The background is flattened onto white first, and ink and accent are then flattened
        // against that background, so all three come out opaque whatever the theme.
        var background = KrContrast.Flattened(KrPalette.Value(style.Background, KrAppearance.Light), KrRgba.White());
        return new CoverPlateColours(
            background,
            KrContrast.Flattened(KrPalette.Value(style.Text, KrAppearance.Light), background),
            KrContrast.Flattened(KrPalette.Value(style.Accent, KrAppearance.Light), background));
    }

    /// <summary>
    /// Only the style whose accent is Mark draws the mark at full opacity; every other style uses
    /// 0.7.
    /// </summary>
    public static double MarkOpacity(CoverPlateStyle style)
        => style.Accent == KrColor.Mark ? 1.0 : 0.7;

    /// <summary>The first letter decides, not the first character: quotation marks, numerals and opening brackets are all weak.</summary>
    public static bool StartsRightToLeft(string text)
    {
        foreach (var ch in text ?? string.Empty)
        {
            // The first letter returns at once, so a Latin opening wins over later Arabic text,
            // and text with no letters counts as left-to-right.
            if (char.IsLetter(ch))
                return ch is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFF';
        }
        return false;
    }
}
