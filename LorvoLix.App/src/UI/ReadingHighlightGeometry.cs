/*
 * Works out where the spoken text sits on the rendered page and which brushes paint it.
 * ReadingFaceMetrics gathers the em metrics of the faces on the page, and ReadingPageLook picks
 * frozen page, ink and highlight brushes for a theme. ReadingHighlightGeometry walks the
 * TextPointers of a stretch, merges the caret rects it measures into one horizontal extent per
 * line, and hands each line's measured top and bottom with the face metrics to
 * ReadingPage.GlyphBand for the vertical band. PointerAt turns a flat character offset back into a
 * TextPointer, so a caller can bound the stretch that LineBoxes measures.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Highlight;

namespace LorvoLix.App.UI;

/// <summary>
/// The metrics of the faces in force on the page. Beneath a mixed line the ink rides the taller
/// of them, so the pill has to ride it too; with a single face this changes nothing.
/// </summary>
internal readonly record struct ReadingFaceMetrics(
    double FontSize, double BaselineEm, double LineSpacingEm, double AscentEm, double DescentEm)
{
    /// <summary>
    /// Used when a face reports no usable baseline or line spacing.
    /// </summary>
    private const double FallbackBaseline = 1.079, FallbackSpacing = 1.33;

    /// <summary>The paragraph's face, widened by the ascent and descent of any other face given.</summary>
    public static ReadingFaceMetrics For(FontFamily paragraphFace, double fontSize, params FontFamily[] otherFaces)
    {
        // Ascent and descent start from the paragraph face and only grow. For example, a paragraph
        // with baseline 1.0 and spacing 1.3 gives ascent 1.0 and descent 0.3. Another face with
        // baseline 1.1 and spacing 1.35 raises ascent to 1.1 and keeps descent at max(0.3, 0.25) =
        // 0.3. BaselineEm and LineSpacingEm stay the paragraph's own.
        var (baseline, spacing) = Of(paragraphFace);
        double ascent = baseline, descent = spacing - baseline;
        foreach (var face in otherFaces)
        {
            // Null entries in the params array are skipped, and an empty array leaves the
            // paragraph face's own metrics.
            if (face is null) continue;
            var (b, s) = Of(face);
            ascent = System.Math.Max(ascent, b);
            descent = System.Math.Max(descent, s - b);
        }
        return new(fontSize, baseline, spacing, ascent, descent);
    }

    private static (double Baseline, double Spacing) Of(FontFamily face)
    {
        double baseline = face.Baseline, spacing = face.LineSpacing;
        // A baseline or spacing that is not finite, a baseline that is not positive, or a spacing
        // that is not above the baseline replaces both values together. This keeps the pair
        // consistent and the derived descent positive.
        return double.IsFinite(baseline) && double.IsFinite(spacing) && baseline > 0 && spacing > baseline
            ? (baseline, spacing)
            : (FallbackBaseline, FallbackSpacing);
    }
}

/// <summary>
/// The reader's reading-pane ink, chosen in one place for the paragraph, the throughline and the
/// speaking highlight, which must all read as the same page.
/// </summary>
/// <remarks>
/// The page colour the ink was measured against travels along rather than being rebuilt at the
/// call site. Every brush it carries is frozen.
/// </remarks>
internal sealed record ReadingPageLook(
    Brush Page, Brush Ink, ScreenHighlightLook Highlight, Brush? WordInk)
{
    /// <summary>The page's colour, for the pill's halo to fade out into.</summary>
    public Color PageColor => Page is SolidColorBrush brush ? brush.Color : KrColors.Color(KrColor.Panel);

    /// <summary>
    /// The look for a theme's reading page under an admitted highlight. Takes the theme
    /// explicitly — the pane reads the one that built the page's resources, which under
    /// high-contrast is not the saved theme.
    /// </summary>
    /// <remarks>
    /// The ink is the Core's <see cref="ReadingPage.Colors"/>. At high contrast the theme's own
    /// resource pair is used and there is no word ink.
    /// </remarks>
    public static ReadingPageLook For(bool paper, string highlightHex, KrThemeKind theme)
    {
        // Under high contrast the brushes come straight from the theme's resources, and the
        // highlight is built from the same theme.
        if (theme == KrThemeKind.HighContrast)
            return new(KrColors.Brush(KrColor.PanelActive, theme), KrColors.Brush(KrColor.OnPanel, theme),
                ScreenHighlightLook.For(highlightHex, theme), null);
        var appearance = KrTheme.AppearanceOf(theme);
        // Every other theme is reduced to its appearance before the Core chooses the page and ink
        // colours.
        var (page, ink) = ReadingPage.Colors(paper, appearance);
        var palette = ReadingPage.Palette(highlightHex, paper, appearance);
        // Each KrRgba from the palette becomes a frozen brush; WordInk stays null unless the
        // palette supplies one.
        return new(Frozen(page), Frozen(ink), new(Frozen(palette.Sentence), Frozen(palette.Word), null, 0),
            palette.WordInk is { } wordInk ? Frozen(wordInk) : null);
    }

    public static ReadingPageLook Current(bool paper, string highlightHex)
        => For(paper, highlightHex, KrTheme.Current);

    private static SolidColorBrush Frozen(KrRgba value) => KrColors.Frozen(KrColors.ToColor(value));
}

/// <summary>
/// The screen-space geometry of a reading highlight: where a stretch of text's lines actually
/// run, and which character is at a flat offset into the text. Measured from the rendered page,
/// so the boxes are the page's own.
/// </summary>
internal static class ReadingHighlightGeometry
{
    /// <summary>Two tops closer than this are one line.</summary>
    private const double SameLine = 1;

    /// <summary>
    /// One box per line the stretch <c>[start, end)</c> runs across, vertically set to the glyph
    /// band of the face metrics.
    /// </summary>
    /// <remarks>
    /// Walks every insertion position in the range, skipping whitespace-only steps: the lead of
    /// each step reads the box it starts on and the trail the box it extends to, and the boxes
    /// on one line are merged into a single extent.
    /// </remarks>
    public static IReadOnlyList<Rect> LineBoxes(
        TextPointer start, TextPointer end, ReadingFaceMetrics face, bool blockLineHeight)
    {
        // An empty or reversed range returns no boxes before any pointer is walked.
        var lines = new List<LineExtent>();
        if (start.CompareTo(end) >= 0) return [];
        // The start is snapped forward to an insertion position, so each step runs between two
        // caret stops.
        var position = start.GetInsertionPosition(LogicalDirection.Forward);
        try
        {
            while (position is not null && position.CompareTo(end) < 0)
            {
                // A missing next position is replaced by end and an overshoot is clamped to end.
                // The break stops the loop if a step would fail to advance.
                var next = position.GetNextInsertionPosition(LogicalDirection.Forward) ?? end;
                if (next.CompareTo(end) > 0) next = end;
                if (next.CompareTo(position) <= 0) break;
                // Whitespace-only steps, such as a space or a paragraph break, add no box and
                // widen none.
                if (!string.IsNullOrWhiteSpace(new TextRange(position, next).Text))
                {
                    // The lead rect sits on the character after position. Only the left edge of
                    // each rect is used later, and an empty lead skips the step.
                    var lead = position.GetCharacterRect(LogicalDirection.Forward);
                    // The trail rect is the caret just before next, so the step spans from the
                    // lead's left edge to the trail's.
                    if (!lead.IsEmpty) Add(lines, lead, next.GetCharacterRect(LogicalDirection.Backward));
                }
                position = next;
            }
        }
        catch (System.InvalidOperationException)
        {
            // Geometry is best effort: a stretch that cannot be measured draws no boxes.
            return [];
        }

        var boxes = new List<Rect>(lines.Count);
        // Lines are sorted by top so the boxes come out from the top of the page down.
        foreach (var line in lines.OrderBy(l => l.Top))
        {
            // Only the horizontal extent comes from measured rects. The vertical band is
            // recomputed from the measured line edges, the face metrics and the blockLineHeight
            // flag.
            var (top, bottom) = ReadingPage.GlyphBand(line.Top, line.Bottom, face.FontSize, face.BaselineEm, face.LineSpacingEm, face.AscentEm, face.DescentEm, blockLineHeight);
            // Lines with no width, or with a band that collapses, are dropped.
            if (line.Right > line.Left && bottom > top)
                boxes.Add(new(line.Left, top, line.Right - line.Left, bottom - top));
        }
        return boxes;
    }

    /// <summary>
    /// The caret boundary at <paramref name="offset"/> characters into <c>[start, end)</c>, or
    /// null when the text holds fewer. Counts only the text runs between the two pointers.
    /// </summary>
    public static TextPointer? PointerAt(TextPointer start, TextPointer end, int offset)
    {
        // A negative offset has no position.
        if (offset < 0) return null;
        int counted = 0;
        // Steps context by context, counting characters only in Text contexts, so element edges
        // and embedded objects add nothing to the offset.
        for (TextPointer at = start; at is not null && at.CompareTo(end) < 0;
             at = at.GetNextContextPosition(LogicalDirection.Forward))
        {
            if (at.GetPointerContext(LogicalDirection.Forward) != TextPointerContext.Text) continue;
            int run = at.GetTextRunLength(LogicalDirection.Forward);
            // The >= test resolves an offset at a run's end inside that run. With runs "abc" then
            // "de", offset 3 gives the end of "abc", and offset 4 skips 3 characters to land 1
            // into "de".
            if (counted + run >= offset)
                return at.GetPositionAtOffset(offset - counted, LogicalDirection.Forward);
            counted += run;
        }
        // An offset equal to the total text length maps to end, and any larger offset gives null.
        return offset == counted ? end : null;
    }

    private static void Add(List<LineExtent> lines, Rect lead, Rect trail)
    {
        // The trail counts only when it sits on the same line as the lead, within SameLine. Taking
        // min and max of the two left edges covers right-to-left text, where the trail lies left
        // of the lead. A trail that wrapped to the next line leaves just the lead's x.
        bool sameLine = !trail.IsEmpty && System.Math.Abs(trail.Top - lead.Top) <= SameLine;
        double left = sameLine ? System.Math.Min(lead.Left, trail.Left) : lead.Left;
        double right = sameLine ? System.Math.Max(lead.Left, trail.Left) : lead.Left;
        // Steps on an already-known line widen it to the union. For example, [10,18] merged with a
        // later step covering [18,25] becomes [10,25].
        int at = lines.FindIndex(l => System.Math.Abs(l.Top - lead.Top) <= SameLine);
        if (at < 0)
        {
            lines.Add(new(lead.Top, lead.Bottom, left, right));
            return;
        }
        var line = lines[at];
        lines[at] = new(System.Math.Min(line.Top, lead.Top), System.Math.Max(line.Bottom, lead.Bottom),
            System.Math.Min(line.Left, left), System.Math.Max(line.Right, right));
    }

    /// <summary>
    /// The running union of one visual line's measured rects.
    /// </summary>
    private readonly record struct LineExtent(double Top, double Bottom, double Left, double Right);
}
