/*
 * Turns kit colours into frozen WPF brushes. Brush resolves a KrColor through KrPalette for the
 * appearance of the current theme, or of the theme passed in, and keeps the current theme's
 * brushes in a cache per colour that ClearCache drops when the theme changes. Under High Contrast
 * each colour is read by its role instead: grounds take the Window colour, inks the WindowText,
 * the accent and the highlighter the Highlight pair and links the HotTrack colour. Tint scales a
 * colour's alpha, and Opaque flattens it over the canvas first.
 */
using System.Windows;
using System.Windows.Media;
using LorvoLix.Core.Design;
using MediaColor = System.Windows.Media.Color;

namespace LorvoLix.App.UI.Kit;

/// <summary>The palette as brushes, for the theme in force.</summary>
public static class KrColors
{
    private static readonly object Gate = new();

    /// <summary>Brushes of the current theme, one per colour; aliases share their role's entry.</summary>
    private static readonly Dictionary<KrColor, SolidColorBrush> Cache = new();

    /// <summary>
    /// The colour as a frozen brush. Without <paramref name="theme"/> the current theme is used
    /// and the brush is cached until <see cref="ClearCache"/>.
    /// </summary>
    public static SolidColorBrush Brush(KrColor color, KrThemeKind? theme = null)
    {
        if (theme is { } chosen && chosen != KrTheme.Current)
        {
            return Frozen(Color(color, chosen));
        }
        lock (Gate)
        {
            if (Cache.TryGetValue(color, out var cached))
            {
                return cached;
            }
        }
        // Resolved outside the lock: KrTheme.Current may read the registry.
        var brush = Frozen(Color(color, null));
        lock (Gate)
        {
            Cache[color] = brush;
        }
        return brush;
    }

    /// <summary>
    /// The colour with its alpha scaled by <paramref name="alpha"/>: 1 is the colour itself, 0.1 a
    /// faint wash of it.
    /// </summary>
    public static SolidColorBrush Tint(KrColor color, double alpha)
    {
        var value = Color(color, null);
        var scaled = Math.Clamp(value.A / 255.0 * alpha, 0, 1);
        return Frozen(MediaColor.FromArgb((byte)Math.Round(scaled * 255, MidpointRounding.AwayFromZero), value.R, value.G, value.B));
    }

    /// <summary>
    /// The colour as it shows once laid over the canvas, fully opaque, for a fill that must not
    /// let what is behind it through.
    /// </summary>
    public static SolidColorBrush Opaque(KrColor color)
    {
        var theme = KrTheme.Current;
        return theme == KrThemeKind.HighContrast
            ? Brush(color)
            : Frozen(ToColor(KrPalette.Opaque(color, KrTheme.AppearanceOf(theme))));
    }

    /// <summary>The colour itself, for the current theme or the one passed in.</summary>
    public static MediaColor Color(KrColor color, KrThemeKind? theme = null)
    {
        var kind = theme ?? KrTheme.Current;
        return kind == KrThemeKind.HighContrast
            ? SystemColorOf(color)
            : ToColor(KrPalette.Value(color, KrTheme.AppearanceOf(kind)));
    }

    public static MediaColor ToColor(KrRgba value) => MediaColor.FromArgb(value.AlphaByte, value.R, value.G, value.B);

    /// <summary>A frozen brush of one colour, safe to share across threads.</summary>
    public static SolidColorBrush Frozen(MediaColor color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>Drops the cached brushes, so the next read resolves against the theme now in force.</summary>
    public static void ClearCache()
    {
        lock (Gate)
        {
            Cache.Clear();
        }
    }

    /// <summary>The system colour that plays the same role under High Contrast.</summary>
    private static MediaColor SystemColorOf(KrColor color) => color switch
    {
        KrColor.Canvas or KrColor.Surface or KrColor.SurfaceSunk or KrColor.AccentSoft
            or KrColor.Paper or KrColor.PaperDark or KrColor.MarkSoft => SystemColors.WindowColor,
        KrColor.Accent or KrColor.Mark => SystemColors.HighlightColor,
        KrColor.OnAccent or KrColor.MarkInk => SystemColors.HighlightTextColor,
        KrColor.Link => SystemColors.HotTrackColor,
        _ => SystemColors.WindowTextColor,
    };
}
