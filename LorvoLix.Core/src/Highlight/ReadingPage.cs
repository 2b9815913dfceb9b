/*
 * Computes the reading pane's layout values and the geometry of the speech highlight. ReadingPage
 * turns the appearance into an opaque page colour and flattened ink. It also derives a text
 * measure and centred margins from a measured sample width, steps the font size through a size
 * list, and applies pane actions to settings. ScreenHighlightLayout groups words into visual lines
 * once, in its constructor, and records each word's line so WordRect, WordIndex and SentenceRects
 * can stretch boxes to line bands and merge a sentence per line. WalkShift.At picks the inset run
 * in effect for a word.
 */
namespace LorvoLix.Core.Highlight;

using LorvoLix.Core.Design;
using LorvoLix.Core.Models;

public static class ReadingPage
{
    /// <summary>
    /// Target line length in characters; MeasureWidth scales the sample's average character width
    /// up to this count.
    /// </summary>
    public const double MeasureCharacters = 68;
    public const string MeasureSample = "the quick brown fox jumps over a lazy dog קלי מקריא בקול את הטקסט";
    public const double MinimumMargin = 32;
    public const double VerticalInset = 16;
    /// <summary>
    /// Depth below the baseline, in em, that GlyphBand always reserves, even when the font's
    /// descent is smaller.
    /// </summary>
    public const double MarkDepthEm = 0.28;

    public static (KrRgba Paper, KrRgba Ink) Colors(bool paper, KrAppearance appearance)
    {
        // A true paper flag selects the PaperDark entry; false selects Paper.
        var paper_color = KrPalette.Value(paper ? KrColor.PaperDark : KrColor.Paper, appearance);
        // Forces the page fully opaque before it becomes the backdrop that the ink and the
        // highlight palette are computed against.
        paper_color = paper_color with { A = 1 };
        var ink = KrContrast.Flattened(KrPalette.Value(KrColor.Ink, appearance), paper_color);
        return (paper_color, ink);
    }

    public static HighlightPalette Palette(string highlightHex, bool paper, KrAppearance appearance)
    {
        var (paper_color, ink) = Colors(paper, appearance);
        return HighlightPolicy.Palette(
            HighlightPolicy.BaseColor(highlightHex, appearance),
            HighlightBackdrop.OnPage(paper_color, ink));
    }

    /// <summary>
    /// Average width per sample character times 68, rounded; a 6-point average gives 408, and a
    /// negative width gives 0.
    /// </summary>
    public static double MeasureWidth(double sampleWidth) =>
        Math.Round(Math.Max(0, sampleWidth) / MeasureSample.Length * MeasureCharacters);

    public static (double Top, double Bottom) GlyphBand(
        double lineTop,
        double lineBottom,
        double fontSize,
        double baselineEm,
        double lineSpacingEm,
        double ascentEm,
        double descentEm,
        bool blockLineHeight = false)
    {
        var lineHeight = Math.Max(0, lineBottom - lineTop);
        var size = Math.Max(0, fontSize);
        // With no height, size or spacing, the band is simply the line itself.
        if (lineHeight <= 0 || size <= 0 || lineSpacingEm <= 0)
        {
            return (lineTop, lineTop + lineHeight);
        }

        // Block-like when forced or when the line is over 5% taller than natural spacing: size 20
        // and spacing 1.2 give a 25.2 threshold, so a 30-point line qualifies.
        var blockLike = blockLineHeight || lineHeight > lineSpacingEm * size * 1.05;
        // A block-like line puts the baseline at the same fraction of its height as baselineEm is
        // of lineSpacingEm: 0.9/1.2 of a 30-point line is 22.5 below the top.
        var baseline = blockLike
            ? lineTop + lineHeight * Math.Clamp(baselineEm / lineSpacingEm, 0, 1)
            : lineTop + baselineEm * size;
        // Taking at least baselineEm keeps the band reaching the line top in the natural case.
        var top = baseline - Math.Max(ascentEm, baselineEm) * size;
        var bottom = baseline + Math.Max(descentEm, MarkDepthEm) * size;
        // Only block-like bands are clamped to the line; natural bands may spill above or below
        // it.
        return blockLike
            ? (Math.Clamp(top, lineTop, lineBottom), Math.Clamp(bottom, lineTop, lineBottom))
            : (top, bottom);
    }

    /// <summary>
    /// The font with id "dyslexic" is offered only to entitled users.
    /// </summary>
    public static IReadOnlyList<(string Id, string Name)> FontChoices(bool dyslexiaEntitled) =>
        [.. Settings.AppSettings.ReadingPaneFonts
            .Where(f => f.Id != "dyslexic" || dyslexiaEntitled)];

    public static bool LineFocusAvailable(bool dyslexiaEntitled, bool dyslexiaOn) =>
        dyslexiaEntitled && dyslexiaOn;

    /// <summary>
    /// Centres the measure but never below the minimum: width 800 and measure 600 give 100, while
    /// width 600 gives 32.
    /// </summary>
    public static double SideMargin(
        double width,
        double measureWidth,
        double minimumMargin = MinimumMargin) =>
        Math.Round(Math.Max(minimumMargin, (width - measureWidth) / 2));

    public static double StepSize(
        double current,
        bool larger,
        IReadOnlyList<double>? sizes = null)
    {
        var available = sizes ?? Settings.AppSettings.PaneSizes;
        // An empty size list leaves the size unchanged.
        if (available.Count == 0)
        {
            return current;
        }
        // Relies on ascending sizes. With 14, 16, 18 and current 16.3, growing gives 18 and
        // shrinking gives 14; past either end it stays at the last or first size. The 0.5
        // tolerance skips sizes within half a point.
        return larger
            ? (available.FirstOrDefault(s => s > current + 0.5, available[^1]))
            : (available.LastOrDefault(s => s < current - 0.5, available[0]));
    }

    /// <summary>
    /// Uses the same half-point tolerance as StepSize, so the button state matches whether a step
    /// would change the size.
    /// </summary>
    public static bool CanShrink(double current) =>
        current > Settings.AppSettings.PaneSizes[0] + 0.5;

    public static bool CanGrow(double current) =>
        current < Settings.AppSettings.PaneSizes[^1] - 0.5;

    public static void Apply(
        Settings.AppSettings settings,
        ReadingPaneAction action,
        string? font = null)
    {
        switch (action)
        {
            case ReadingPaneAction.Smaller:
                settings.ReadingPaneFontSize = StepSize(settings.ReadingPaneFontSize, false);
                break;
            case ReadingPaneAction.Larger:
                settings.ReadingPaneFontSize = StepSize(settings.ReadingPaneFontSize, true);
                break;
            // A blank font name matches no case, so the settings stay unchanged.
            case ReadingPaneAction.Font when !string.IsNullOrWhiteSpace(font):
                settings.ReadingPaneFontName = font!;
                break;
            case ReadingPaneAction.Dyslexia:
                settings.DyslexiaModeEnabled = !settings.DyslexiaModeEnabled;
                break;
            case ReadingPaneAction.LineFocus:
                settings.LineFocusEnabled = !settings.LineFocusEnabled;
                break;
        }
    }
}

/// <summary>
/// Screen-highlight line membership for one page. Words arrive with
/// vision-local boxes (Y grows downward); this maps the active range to
/// per-line rectangles that the UI places inside the reading pane.
/// </summary>
public sealed class ScreenHighlightLayout
{
    public const int MaxSentenceLines = 8;
    /// <summary>
    /// Index into Lines for each word, filled in by the constructor.
    /// </summary>
    private readonly int[] _lineOfWord;

    public IReadOnlyList<Word> Words { get; }
    public IReadOnlyList<Line> Lines { get; }

    public ScreenHighlightLayout(IReadOnlyList<Word> words)
    {
        Words = words;
        var lines = new List<Line>();
        _lineOfWord = new int[words.Count];

        int first = 0;
        (double Top, double Bottom)? band = null;
        RectD? previous = null;
        // A placed word joins the open line when it continues the band near the previous placed
        // box, widening the band, and a word with no bounds joins it as it stands. Otherwise the
        // open line is closed and a new run starts at this word.
        for (int i = 0; i < words.Count; i++)
        {
            var rect = words[i].Bounds;
            if (band is { } b && previous is { } p
                && (rect.IsEmpty || ContinuesLine(rect, b, p)))
            {
                band = rect.IsEmpty ? b : (Math.Min(b.Top, rect.Y), Math.Max(b.Bottom, rect.Bottom));
            }
            else
            {
                if (band is { } b2)
                {
                    lines.Add(new Line(first, i - first, b2.Top, b2.Bottom));
                }
                first = i;
                band = rect.IsEmpty ? null : (rect.Y, rect.Bottom);
            }
            if (!rect.IsEmpty)
            {
                // Tracks the last placed box, so gaps are measured across words that have no
                // bounds.
                previous = rect;
            }
            // lines.Count is the index the still-open line receives when it is closed.
            _lineOfWord[i] = lines.Count;
        }
        if (band is { } tail)
        {
            lines.Add(new Line(first, words.Count - first, tail.Top, tail.Bottom));
        }
        else if (first < words.Count)
        {
            // A trailing run with no band becomes a zero-height line.
            lines.Add(new Line(first, words.Count - first, 0, 0));
        }
        Lines = lines;
    }

    private static bool ContinuesLine(RectD box, (double Top, double Bottom) band, RectD previous)
    {
        var overlap = Math.Min(box.Bottom, band.Bottom) - Math.Max(box.Y, band.Top);
        var needed = Math.Min(box.Height, band.Bottom - band.Top);
        // Vertical overlap must cover half the shorter height: a box spanning 100 to 120 against a
        // band spanning 98 to 118 overlaps by 18, and 10 is needed.
        if (needed <= 0 || overlap < needed * 0.5)
        {
            return false;
        }
        // Measured in both directions, so a word to the left of the previous one is judged the
        // same way; a previous right edge of 200 and a box X of 230 give 30, within 3 × 20.
        var gap = Math.Max(box.X - previous.Right, previous.X - box.Right);
        return gap <= Math.Max(box.Height, previous.Height) * 3;
    }

    /// <summary>The word's rectangle stretched to its line band, or null when unplaced.</summary>
    public RectD? WordRect(int index)
    {
        if (index < 0 || index >= Words.Count || Words[index].Bounds.IsEmpty)
        {
            return null;
        }
        var box = Words[index].Bounds;
        var line = Lines[_lineOfWord[index]];
        // Keeps the word's X and width and takes the line's top and height, so all words on a line
        // share one band.
        return new RectD(box.X, line.Top, box.Width, line.Bottom - line.Top);
    }

    /// <summary>Word whose range best overlaps the given range, else the nearest start.</summary>
    public int? WordIndex(TextRange range)
    {
        if (Words.Count == 0)
        {
            return null;
        }
        var bestIndex = -1;
        var bestOverlap = 0;
        for (int i = 0; i < Words.Count; i++)
        {
            var overlap = Words[i].Range.IntersectionLength(range);
            // Strictly greater, so ties keep the earlier word.
            if (overlap > bestOverlap)
            {
                bestOverlap = overlap;
                bestIndex = i;
            }
        }
        if (bestIndex >= 0)
        {
            return bestIndex;
        }
        // No word overlaps, so fall back to the closest start location, with ties going to the
        // earliest word.
        var nearest = 0;
        var delta = int.MaxValue;
        for (int i = 0; i < Words.Count; i++)
        {
            var d = Math.Abs(Words[i].Range.Location - range.Location);
            if (d < delta)
            {
                delta = d;
                nearest = i;
            }
        }
        return nearest;
    }

    /// <summary>
    /// Placed rectangles spanning the sentence — one per visual line, words
    /// of a line unioned — or an empty list when more than
    /// <see cref="MaxSentenceLines"/>.
    /// </summary>
    public IReadOnlyList<RectD> SentenceRects(TextRange sentence)
    {
        var rects = new List<RectD>();
        var current = -1;
        var union = RectD.Zero;
        for (int i = 0; i < Words.Count; i++)
        {
            // Words outside the sentence or without a box are skipped.
            if (!Words[i].Range.Intersects(sentence) || WordRect(i) is not { } rect)
            {
                continue;
            }
            // Consecutive words on the same line merge. Returning to a line after another line
            // starts a separate rectangle.
            if (current == _lineOfWord[i])
            {
                union = Union(union, rect);
            }
            else
            {
                if (current >= 0)
                {
                    rects.Add(union);
                }
                current = _lineOfWord[i];
                union = rect;
            }
        }
        if (current >= 0)
        {
            rects.Add(union);
        }
        // More than eight lines yields an empty list, so such a sentence gets no screen highlight.
        return rects.Count <= MaxSentenceLines ? rects : Array.Empty<RectD>();
    }

    /// <summary>
    /// Bounding box of both rectangles.
    /// </summary>
    public static RectD Union(RectD a, RectD b)
    {
        var x = Math.Min(a.X, b.X);
        var y = Math.Min(a.Y, b.Y);
        return new(x, y, Math.Max(a.Right, b.Right) - x, Math.Max(a.Bottom, b.Bottom) - y);
    }

    /// <summary>
    /// First and Count index into Words; Top and Bottom are the line's band.
    /// </summary>
    public readonly record struct Line(int First, int Count, double Top, double Bottom);
}

public readonly record struct PageShift(double X, double Y, int Stamp);

/// <summary>
/// One accumulated inset step: from word <see cref="From"/> on, the pane's
/// text area starts at (X, Y) under the scroll. A displayed page holds one
/// run; a relaid document holds one per paragraph, since only the reading
/// paragraph is relaid on a word advance.
/// </summary>
/// <param name="From">First 0-based word this inset applies to (exclusive of earlier runs).</param>
/// <param name="X">Inset adjust of the scroll's vertical end, points rightward.</param>
/// <param name="Y">Inset adjust of the top margin, points downward.</param>
public readonly record struct WalkShift(int From, double X, double Y)
{
    /// <summary>Inset in effect for word <paramref name="index"/>: the run with the greatest From not after it.</summary>
    public static PointD At(IReadOnlyList<WalkShift> runs, int index)
    {
        // Scans from the end, so it relies on runs ordered by From. An index before every run gets
        // the default (0, 0).
        for (var i = runs.Count - 1; i >= 0; i--)
        {
            if (index >= runs[i].From)
            {
                return new(runs[i].X, runs[i].Y);
            }
        }
        return default;
    }
}
