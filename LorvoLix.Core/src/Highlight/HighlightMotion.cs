/*
 * Works out where the reading highlight goes, how it moves there and what colours it is painted
 * in. HighlightMotion pads each word box and picks Place, Glide or CrossFade by comparing the
 * previous and next boxes. It eases a glide along a cubic Bézier and finds the sentence around a
 * text offset by binary search over sentence starts. HighlightPolicy turns a stored hex into a
 * base colour, then Palette fits the sentence opacity first and the word opacity against the tint
 * that sentence leaves, so the order of the two fits matters. Screen palettes must clear every
 * pair in ScreenBackdrops, while page palettes are checked against the given page and its text.
 */
using System;
using System.Collections.Generic;
using LorvoLix.Core.Design;
using LorvoLix.Core.Models;

namespace LorvoLix.Core.Highlight;

/// <summary>Pure placement and timing semantics for the highlight layer.</summary>
public static class HighlightMotion
{
    /// <summary>
    /// The horizontal reach of a glide, counted in multiples of the shorter box height.
    /// </summary>
    public const double MaxGlideHeights = 8;
    public const double PadX = 4;
    public const double PadY = 3;

    /// <summary>The x of the easing curve's second control point; the first is (0, 0).</summary>
    private const double ControlX2 = 0.58;

    /// <summary>
    /// An empty rect passes through unchanged, so Decide still sees it as empty; otherwise the box
    /// grows 4 on each side and 3 above and below, so (10, 20, 50, 16) becomes (6, 17, 58, 22).
    /// </summary>
    public static RectD Pad(RectD rect) =>
        rect.IsEmpty
            ? rect
            : new RectD(rect.X - PadX, rect.Y - PadY, rect.Width + PadX * 2, rect.Height + PadY * 2);

    public static bool ShouldGlide(RectD previous, RectD next)
    {
        // The vertical overlap of the two boxes, which is negative when they sit on separate
        // lines.
        var overlap = Math.Min(previous.Bottom, next.Bottom) - Math.Max(previous.Y, next.Y);
        var shortest = Math.Min(previous.Height, next.Height);
        // At least half the shorter height must overlap. With heights 16 and 20, an overlap of 6
        // is under 8, so the highlight cross-fades instead of gliding; a zero-height box never
        // glides.
        if (shortest <= 0 || overlap < shortest * 0.5)
            return false;
        // With a shortest height of 16, the centres may be up to 128 apart.
        return Math.Abs(next.MidX - previous.MidX) <= shortest * MaxGlideHeights;
    }

    public static HighlightMove Decide(RectD previous, bool wasVisible, RectD next, bool animationsEnabled)
    {
        // ShouldGlide is only consulted when animations are on, the highlight was showing and the
        // previous box is non-empty; otherwise the highlight is placed directly.
        if (!animationsEnabled || !wasVisible || previous.IsEmpty)
            return HighlightMove.Place;
        return ShouldGlide(previous, next) ? HighlightMove.Glide : HighlightMove.CrossFade;
    }

    /// <summary>The quick motion duration; zero when animations are off.</summary>
    public static TimeSpan Duration(bool animationsEnabled)
        => KrMotionTiming.Duration(KrMotionCurve.Quick, animationsEnabled);

    /// <summary>
    /// Evaluated on <c>cubic-bezier(0, 0, .58, 1)</c>.
    /// </summary>
    public static double EaseOut(double t)
    {
        // NaN and values at or below 0 give 0, and values at or above 1 give 1, so the output
        // stays within [0, 1].
        if (double.IsNaN(t) || t <= 0) return 0;
        if (t >= 1) return 1;
        // Bisection finds the curve parameter whose x equals t. BezierX rises steadily over [0, 1]
        // for these control points, so each halving keeps the answer inside the interval, and 32
        // rounds narrow it to about 2^-32.
        var lo = 0.0;
        var hi = 1.0;
        var s = t;
        for (var i = 0; i < 32; i++)
        {
            s = (lo + hi) / 2;
            if (BezierX(s) < t) lo = s; else hi = s;
        }
        // The curve's y at that parameter, with y control points 0 and 1, so the first term drops
        // out.
        return 3 * (1 - s) * s * s + s * s * s;
    }

    /// <summary>
    /// The first control x is 0, so only the second control and end terms remain.
    /// </summary>
    private static double BezierX(double s) => 3 * (1 - s) * s * s * ControlX2 + s * s * s;

    public static RectD Interpolate(RectD from, RectD to, double progress)
    {
        // Progress is clamped so an overshoot of elapsed time cannot carry the box past its
        // target.
        var p = Math.Clamp(progress, 0, 1);
        double Lerp(double a, double b) => a + (b - a) * p;
        return new RectD(Lerp(from.X, to.X), Lerp(from.Y, to.Y), Lerp(from.Width, to.Width), Lerp(from.Height, to.Height));
    }

    /// <summary>
    /// A zero or negative duration, which animations-off produces, jumps straight to the target and
    /// never divides by zero; otherwise 60 ms of a 120 ms glide feeds 0.5 into EaseOut.
    /// </summary>
    public static RectD GlideAt(RectD from, RectD to, TimeSpan elapsed, TimeSpan duration)
        => duration <= TimeSpan.Zero ? to : Interpolate(from, to, EaseOut(elapsed / duration));

    /// <summary>The whole sentence containing <paramref name="offset"/>, for Sentence mode.</summary>
    public static TextRange? SentenceContaining(IReadOnlyList<int> starts, string text, int offset)
    {
        // starts must be ascending for the search below; an empty list or an offset outside the
        // text gives null.
        if (starts.Count == 0 || offset < 0 || offset >= text.Length)
            return null;
        var lo = 0;
        var hi = starts.Count - 1;
        while (lo < hi)
        {
            // The upper middle keeps lo = mid moving forward, so the loop ends at the last start
            // not after offset, or at index 0.
            var mid = (lo + hi + 1) / 2;
            if (starts[mid] <= offset) lo = mid; else hi = mid - 1;
        }
        var start = starts[lo];
        // For "Hi. Yo." with starts [0, 4], offset 2 ends at 4, the trailing space trims it to 3,
        // and the result is (0, 3); offset 5 gives (4, 3). A sentence made only of whitespace
        // gives null.
        var end = lo + 1 < starts.Count ? starts[lo + 1] : text.Length;
        while (end > start && char.IsWhiteSpace(text[end - 1]))
            end--;
        return end > start ? new TextRange(start, end - start) : null;
    }
}

/// <summary>
/// The backdrop a highlight paints onto: a page with its text colour, or the screen,
/// which is checked against a fixed set of chrome pairs.
/// </summary>
public readonly record struct HighlightBackdrop
{
    /// <summary>
    /// Page is null only for Screen, because the private constructor leaves OnPage and Screen as
    /// the only ways in.
    /// </summary>
    public KrRgba? Page { get; }
    public KrRgba? Text { get; }

    private HighlightBackdrop(KrRgba? page, KrRgba? text)
    {
        Page = page;
        Text = text;
    }

    public bool IsScreen => Page is null;

    public static HighlightBackdrop Screen { get; } = new(null, null);

    public static HighlightBackdrop OnPage(KrRgba background, KrRgba text) => new(background, text);
}

/// <summary>
/// How one highlight is drawn: the sentence and word fills, plus the word's ink on a
/// page or its ring on the screen.
/// </summary>
public sealed record HighlightPalette(
    KrRgba Sentence,
    KrRgba Word,
    KrRgba? WordInk,
    KrRgba? WordRing);

/// <summary>
/// Turns the user's stored highlight — a hex string — into what gets painted and what
/// the typography toolbar shows selected, fitting each layer's opacity for contrast
/// against its backdrop.
/// </summary>
public static class HighlightPolicy
{
    public const double CornerRadius = 6;

    /// <summary>The stored hex that stands for the brand default.</summary>
    public const string LegacyDefaultHex = "#FFD60A";

    /// <summary>
    /// IsDark also uses this value as its luminance threshold of 0.18.
    /// </summary>
    public const double SentenceAlpha = 0.18;

    public const double ScreenSentenceAlpha = 0.12;

    public const double ScreenRingAlpha = 0.85;
    public const double ScreenRingWidth = 1.5;

    public const double WordAlpha = 0.55;

    /// <summary>The word opacity ceiling on dark pages.</summary>
    public const double WordAlphaOnDarkPage = 0.9;

    /// <summary>
    /// The lowest opacity FittedAlpha returns; it steps down by AlphaStep.
    /// </summary>
    public const double MinimumAlpha = 0.15;
    private const double AlphaStep = 0.05;

    public const double HighContrastRingWidth = 3;

    /// <summary>Brand by default; a user's choice outranks everything below it.</summary>
    public static KrRgba BaseColor(string? hex, KrAppearance appearance)
    {
        // Both the brand default and an unparsable string fall back to the library Mark colour for
        // the appearance, made opaque.
        if (!IsBrandDefault(hex) && TryParseHex(hex, out var color))
            return color;
        return KrPalette.Value(KrColor.Mark, appearance) with { A = 1 };
    }

    /// <summary>
    /// Whether a stored highlight is the swatch being considered for it. The brand
    /// swatch matches an unset value and its legacy hex.
    /// </summary>
    public static bool IsSameHighlight(string? stored, string swatch)
        => IsBrandDefault(swatch)
            ? IsBrandDefault(stored)
            : string.Equals(Normalize(stored), Normalize(swatch), StringComparison.Ordinal);

    /// <summary>
    /// Null, "ffd60a" and " #FFD60A " all count as the brand default, because of Normalize.
    /// </summary>
    public static bool IsBrandDefault(string? hex)
        => hex is null || string.Equals(Normalize(hex), LegacyDefaultHex, StringComparison.Ordinal);

    private static string Normalize(string? hex)
    {
        // Trimming, upper-casing and adding the '#' let the ordinal comparisons match stored
        // values regardless of case or prefix.
        var s = (hex ?? string.Empty).Trim().ToUpperInvariant();
        return s.StartsWith('#') ? s : "#" + s;
    }

    /// <summary>Accepts six or eight hex digits; an alpha pair is ignored.</summary>
    public static bool TryParseHex(string? hex, out KrRgba color)
    {
        color = default;
        var s = Normalize(hex).TrimStart('#');
        // Only the first six digits are parsed, so "#FFD60A80" reads as FFD60A.
        if (s.Length is not (6 or 8)) return false;
        if (!uint.TryParse(s.AsSpan(0, 6), System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture, out var rgb)) return false;
        color = KrRgba.Hex(rgb);
        return true;
    }

    /// <summary>The layers of one highlight, fitted so each clears AA as composited.</summary>
    public static HighlightPalette Palette(KrRgba baseColor, HighlightBackdrop backdrop)
    {
        // The base colour is made opaque, and each layer then sets its own alpha.
        var color = baseColor with { A = 1 };
        if (backdrop.IsScreen)
        {
            // The sentence tint must keep 4.5:1 on every backdrop pair, and the word is then
            // checked seen through that sentence tint.
            var sentenceA = FittedAlpha(ScreenSentenceAlpha,
                a => ScreenBackdrops.All(pair => OverlayContrast(color, a, null, pair.Text, pair.Page) >= 4.5));
            var wordA = FittedAlpha(WordAlpha,
                a => ScreenBackdrops.All(pair => OverlayContrast(color, a, sentenceA, pair.Text, pair.Page) >= 4.5));
            return new HighlightPalette(
                color with { A = sentenceA },
                color with { A = wordA },
                null,
                color with { A = ScreenRingAlpha });
        }
        // Text is flattened onto the opaque page so that translucent text is compared as it
        // actually appears.
        var page = backdrop.Page!.Value with { A = 1 };
        var pageText = KrContrast.Flattened(backdrop.Text!.Value, page);
        var sentence = FittedAlpha(SentenceAlpha,
            a => KrContrast.Ratio(pageText, Composite(color, a, page)) >= 4.5);
        // The word sits on the sentence tint, so it is fitted against that composite.
        var tint = Composite(color, sentence, page);
        // The ceiling is 0.9 on dark pages and 0.55 otherwise; the word is judged against the ink
        // Ink picks for it, not against the page text.
        var word = FittedAlpha(IsDark(page) ? WordAlphaOnDarkPage : WordAlpha, a =>
        {
            var over = Composite(color, a, tint);
            return KrContrast.Ratio(Ink(over), over) >= 4.5;
        });
        return new HighlightPalette(
            color with { A = sentence },
            color with { A = word },
            Ink(Composite(color, word, tint)),
            null);
    }

    public static HighlightPalette ScreenPalette(string? hex, KrAppearance appearance)
        => Palette(BaseColor(hex, appearance), HighlightBackdrop.Screen);

    /// <summary>
    /// Steps the opacity down from the ceiling until the check passes; the floor keeps
    /// the fit from returning an invisible wash.
    /// </summary>
    public static double FittedAlpha(double ceiling, Func<double, bool> passes)
    {
        // Values from the ceiling down to just above the floor are tried in steps of 0.05. Ceiling
        // 0.55 tries 0.55 through 0.2, and the floor of 0.15 is returned untested if none passes.
        // A ceiling of 0.15 or less, as ScreenSentenceAlpha is, skips the loop. Rounding removes
        // drift such as 0.55 − 3 × 0.05.
        var floor = Math.Min(MinimumAlpha, ceiling);
        for (var a = ceiling; a > floor + 0.001; a -= AlphaStep)
            if (passes(a)) return Math.Round(a, 4);
        return floor;
    }

    /// <summary>The page ink that reads best on the fill, or black or white when neither clears 4.5:1.</summary>
    public static KrRgba Ink(KrRgba fill)
    {
        var opaque = fill with { A = 1 };
        // Of the light and dark app inks, the one with more contrast on the opaque fill wins; if
        // it falls short of 4.5, pure black or white is chosen by the same test.
        var appInk = new[]
        {
            KrPalette.Opaque(KrColor.Ink, KrAppearance.Light),
            KrPalette.Opaque(KrColor.Ink, KrAppearance.Dark),
        }.MaxBy(ink => KrContrast.Ratio(ink, opaque));
        if (KrContrast.Ratio(appInk, opaque) >= 4.5) return appInk;
        return new[] { KrRgba.Hex(0x000000), KrRgba.Hex(0xFFFFFF) }
            .MaxBy(ink => KrContrast.Ratio(ink, opaque));
    }

    /// <summary>Contrast of text against page as seen through the highlight, counting the layer under it when given.</summary>
    public static double OverlayContrast(KrRgba color, double alpha, double? under, KrRgba text, KrRgba page)
    {
        // Any layer under the highlight is composited onto both text and page first, so both are
        // seen through the same stack.
        KrRgba Seen(KrRgba bottom)
        {
            var beneath = under is { } u ? Composite(color, u, bottom) : bottom;
            return Composite(color, alpha, beneath);
        }
        return KrContrast.Ratio(Seen(text), Seen(page));
    }

    public static KrRgba Composite(KrRgba color, double alpha, KrRgba under)
    {
        var a = Math.Clamp(alpha, 0, 1);
        // Each channel is top × a + bottom × (1 − a), rounded away from zero, so 255 over 0 at
        // 0.55 gives 140.25, which becomes 140.
        byte Mix(byte top, byte bottom) => (byte)Math.Round(top * a + bottom * (1 - a), MidpointRounding.AwayFromZero);
        return new KrRgba(Mix(color.R, under.R), Mix(color.G, under.G), Mix(color.B, under.B));
    }

    /// <summary>
    /// Whether this page reads as dark: relative luminance below 0.18.
    /// </summary>
    public static bool IsDark(KrRgba color) => KrContrast.RelativeLuminance(color) < SentenceAlpha;

    public static readonly IReadOnlyList<(string Id, string Hex)> Presets = new[]
    {
        ("brand", "#FFD60A"),
        ("green", "#8FD694"),
        ("pink", "#F6A6C8"),
        ("blue", "#8CC8FF"),
        ("orange", "#FFB26B"),
        ("lavender", "#C6B5FF"),
    };

    public static readonly IReadOnlyList<(string Name, string Hex)> Swatches = new[]
    {
        ("Yellow", "#FFD60A"),
        ("Green", "#7ED957"),
        ("Blue", "#5AC8FA"),
        ("Pink", "#FF8FB1"),
        ("Orange", "#FFA94D"),
        ("Purple", "#C3A6FF"),
    };

    /// <summary>
    /// The page and text pairs the screen palette has to clear contrast against.
    /// </summary>
    public static readonly IReadOnlyList<(KrRgba Page, KrRgba Text)> ScreenBackdrops = new[]
    {
        (KrRgba.Hex(0xFFFFFF), KrRgba.Hex(0x000000)),
        (KrRgba.Hex(0x1E1E1E), KrRgba.Hex(0xFFFFFF)),
    };

    public static readonly IReadOnlyList<string> StressColors = new[]
    {
        "#0A84FF", "#5E2CA5", "#000000", "#FF3B30", "#FFFFFF",
    };
}
