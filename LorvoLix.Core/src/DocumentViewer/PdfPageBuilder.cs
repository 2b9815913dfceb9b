/*
 * Builds a page's text and its per-character boxes from positioned glyphs. Blank and boxless
 * glyphs are dropped, combining marks are fused onto their base glyph, and the resulting units are
 * grouped into baseline lines that are split into segments at wide gaps. The segments are then put
 * in reading order, using column order when a gutter is found. Each segment is split into words,
 * which are ordered by line direction and appended through Add. Add keeps the text and a flat list
 * of four floats per character index-aligned, and the newline and space separators get zero boxes.
 */
using System.Globalization;
using System.Text;
using LorvoLix.Core.Models;

namespace LorvoLix.Core.DocumentViewer;

/// <summary>
/// Builds a <see cref="PdfLayoutPage"/> from a PDF page's positioned glyphs. Glyphs are
/// clustered into lines by geometry, lines are put in reading order (column by column
/// on a two-column page), and the words of a right-to-left line are reversed. Each
/// character keeps its glyph box, so selection still paints exactly the words it covers.
/// </summary>
public static class PdfPageBuilder
{
    /// <summary>
    /// The direction of a unit's script: Hebrew for characters in the Hebrew block,
    /// LeftToRight for letters and digits outside it, and Neutral for everything else.
    /// </summary>
    public enum Script { Hebrew, LeftToRight, Neutral }

    /// <summary>
    /// One glyph cluster: its text (a base glyph plus any fused marks), the base glyph's box and
    /// its font size; Baseline is taken as the box's Bottom.
    /// </summary>
    private sealed record Unit(string Text, RectD Box, double Size)
    {
        public double MidX => Box.MidX;
        public double Baseline => Box.Bottom;
    }

    public static PdfLayoutPage Build(double width, double height, IReadOnlyList<PdfGlyph> glyphs)
    {
        // Whitespace glyphs are dropped here, so every space and newline in the output is rebuilt
        // from geometry rather than copied from the page.
        var units = Clusters(glyphs
            .Where(g => !string.IsNullOrWhiteSpace(g.Value) && !g.Box.IsEmpty)
            .ToList());
        if (units.Count == 0) return PdfLayoutPage.Blank(width, height);

        var segments = Segments(units);
        // The page direction comes from all units' text at once and only affects how ReadingOrder
        // breaks ties within a row and which column leads.
        var order = ReadingOrder(segments, IsMostlyRightToLeft(
            string.Concat(units.Select(u => u.Text))));

        var text = new StringBuilder();
        var boxes = new List<float>();
        var lines = new List<PdfTextLine>();
        foreach (var segment in order)
        {
            // No newline goes before the first segment; the separator's zero box keeps the box
            // list aligned with the text.
            if (text.Length > 0) Add(text, boxes, "\n", RectD.Zero);
            // Start is taken after the newline, so each line's range covers only its own
            // characters.
            var start = text.Length;

            var words = Words(segment);
            // A mostly right-to-left line reads its words from right to left, with runs
            // of left-to-right words kept in their own order; any other line reads its
            // words from left to right.
            var ordered = IsMostlyRightToLeft(string.Concat(segment.Units.Select(u => u.Text)))
                ? KeepingLeftToRightRuns(words.OrderByDescending(w => w.MidX).ToList(), w => w.Kind)
                : words.OrderBy(w => w.MidX).ToList();
            for (var i = 0; i < ordered.Count; i++)
            {
                if (i > 0) Add(text, boxes, " ", RectD.Zero);
                foreach (var u in ordered[i].Units) Add(text, boxes, u.Text, u.Box);
            }

            // The line's size is the segment's modal glyph size, already rounded to a tenth.
            lines.Add(new PdfTextLine(new TextRange(start, text.Length - start), segment.Size));
        }

        return new PdfLayoutPage(width, height, text.ToString(), boxes.ToArray(), lines);
    }

    /// <summary>
    /// Whether a span reads right to left: more Hebrew characters than ASCII letters.
    /// </summary>
    public static bool IsMostlyRightToLeft(string text)
    {
        // Digits, punctuation and non-ASCII Latin letters count for neither side, and a tie,
        // including an empty string, reads as left to right.
        int rtl = 0, ltr = 0;
        foreach (var c in text)
        {
            if (c is >= '\u0590' and <= '\u05FF') rtl++;
            else if (char.IsAsciiLetter(c)) ltr++;
        }
        return rtl > ltr;
    }

    /// <summary>
    /// Items given right to left, rearranged so that each run of
    /// <see cref="Script.LeftToRight"/> items is emitted in its own (ascending) order.
    /// <see cref="Script.Neutral"/> items between two left-to-right items join the run;
    /// all other items keep their place.
    /// </summary>
    public static List<T> KeepingLeftToRightRuns<T>(IReadOnlyList<T> items, Func<T, Script> kind)
    {
        // Trace, input right to left [H1, L1, N, L2, H2]: H1 is copied, then L1 starts a run that
        // absorbs N and L2 and stops at H2, and the run is emitted reversed as L2, N, L1, giving
        // [H1, L2, N, L1, H2].
        var ordered = new List<T>(items.Count);
        var i = 0;
        while (i < items.Count)
        {
            if (kind(items[i]) != Script.LeftToRight)
            {
                ordered.Add(items[i++]);
                continue;
            }

            // A LeftToRight run absorbs the neutrals beside it only when another
            // LeftToRight word follows them: "black, " is one run, a comma between two
            // Hebrew words is not.
            var end = i + 1;
            while (end < items.Count)
            {
                if (kind(items[end]) == Script.LeftToRight) { end++; continue; }
                var after = end;
                while (after < items.Count && kind(items[after]) == Script.Neutral) after++;
                // Neutrals after the last left-to-right item, or followed by Hebrew, stay outside
                // the run and keep their own place.
                if (after >= items.Count || kind(items[after]) != Script.LeftToRight) break;
                end = after + 1;
            }
            // The input is in descending x order, so reversing the run restores its left-to-right
            // order.
            for (var j = end - 1; j >= i; j--) ordered.Add(items[j]);
            i = end;
        }
        return ordered;
    }

    /// <summary>The script of a span: Hebrew first, then left-to-right, else neutral.</summary>
    public static Script ScriptOf(string text)
    {
        // Any Hebrew character wins, so a span mixing Hebrew and Latin counts as Hebrew.
        if (text.Any(c => c is >= '\u0590' and <= '\u05FF')) return Script.Hebrew;
        // Letters at or above U+0590 outside the Hebrew block, such as Arabic, fall through to
        // Neutral, while digits of any script count as left to right.
        if (text.Any(c => char.IsAsciiLetter(c) || char.IsDigit(c) || (char.IsLetter(c) && c < '\u0590')))
        {
            return Script.LeftToRight;
        }
        return Script.Neutral;
    }

    // Fuses combining/enclosing marks onto the glyph they sit over. A font drawing
    // diacritics as glyphs of their own would otherwise put several units on one
    // baseline, which sorts as several words.
    private static List<Unit> Clusters(List<PdfGlyph> glyphs)
    {
        var units = new List<Unit>(glyphs.Count);
        foreach (var g in glyphs)
        {
            // A glyph counts as a mark only if every character in it is a nonspacing or enclosing
            // mark.
            var mark = g.Value.All(c =>
                CharUnicodeInfo.GetUnicodeCategory(c) is UnicodeCategory.NonSpacingMark
                    or UnicodeCategory.EnclosingMark);
            // A mark is compared only with the unit just before it in glyph order, so a mark that
            // comes before its base, or first on the page, stays a unit of its own.
            if (mark && units.Count > 0 && Overlaps(units[^1].Box, g.Box))
            {
                // The fused unit keeps the base glyph's box and size, and the mark's own box is
                // discarded.
                units[^1] = units[^1] with { Text = units[^1].Text + g.Value };
                continue;
            }

            units.Add(new Unit(g.Value, g.Box, g.Size));
        }
        return units;
    }

    // Horizontal overlap, or a gap of less than half the wider box — what lets a
    // diacritic's small box join the glyph under it.
    private static bool Overlaps(RectD a, RectD b)
        => Math.Min(a.Right, b.Right) - Math.Max(a.X, b.X) > -Math.Max(a.Width, b.Width) * 0.5;

    /// <summary>
    /// Lines, clustered by baseline: a glyph joins a line whose baseline lies within 35%
    /// of the smaller of the two sizes (at least 1.5 pt), which splits a title's lines
    /// from its body. Each line is then split into segments at wide horizontal gaps.
    /// </summary>
    private static List<Segment> Segments(List<Unit> units)
    {
        // A line's baseline and size come from the unit that opened it and are never updated as
        // more units join.
        var lines = new List<(double baseline, double size, List<Unit> units)>();
        foreach (var unit in units.OrderBy(u => u.Baseline))
        {
            // The larger of font size and box height is used, so glyphs with a zero or too-small
            // reported size still get a usable tolerance.
            var size = Math.Max(unit.Size, unit.Box.Height);
            // Within a line: 35% of the smaller size, but never less than 1.5 pt.
            var line = lines.FindLastIndex(l =>
                Math.Abs(l.baseline - unit.Baseline) <= Math.Max(1.5, Math.Min(l.size, size) * 0.35));
            if (line < 0) lines.Add((unit.Baseline, size, [unit]));
            else lines[line].units.Add(unit);
        }

        var segments = new List<Segment>();
        foreach (var (baseline, _, units_) in lines)
        {
            // Lines are built in ascending baseline order because the units were sorted, and each
            // segment inherits its line's opening baseline.
            var ordered = units_.OrderBy(u => u.Box.X).ToList();
            var height = Median(ordered.Select(u => Math.Max(u.Size, u.Box.Height)));

            Segment? current = null;
            // prevEnd is a running maximum of right edges, so a glyph that overlaps a wider
            // neighbour does not open a false gap.
            var prevEnd = double.MinValue;
            foreach (var unit in ordered)
            {
                // Spaces are drawn, not encoded: a 2x-height x gap starts a new span,
                // so two neighbouring fragments stay two virtual-document lines.
                if (current is null || unit.Box.X - prevEnd > height * 2)
                {
                    current = new Segment { Baseline = baseline };
                    segments.Add(current);
                }

                current.Units.Add(unit);
                prevEnd = Math.Max(prevEnd, unit.Box.Right);
            }
        }

        // Mode groups sizes rounded to a tenth, and the outer rounding keeps the stored size at
        // that precision.
        foreach (var s in segments) s.Size = Math.Round(Mode(s.Units.Select(u => u.Size)), 1);
        return segments;
    }

    /// <summary>A line's words — glyph runs split at every 0.18-em gap.</summary>
    private static List<WordUnits> Words(Segment segment)
    {
        var ordered = segment.Units.OrderBy(u => u.Box.X).ToList();
        // Height is the segment's own median, so words in small print split at proportionally
        // smaller gaps.
        var height = Median(ordered.Select(u => Math.Max(u.Size, u.Box.Height)));

        var groups = new List<List<Unit>>();
        var prevEnd = double.MinValue;
        foreach (var unit in ordered)
        {
            // Example: a height of 10 splits words at gaps wider than 1.8.
            if (groups.Count == 0 || unit.Box.X - prevEnd > height * 0.18) groups.Add([]);
            groups[^1].Add(unit);
            prevEnd = Math.Max(prevEnd, unit.Box.Right);
        }

        return groups.Select(group =>
        {
            var kind = ScriptOf(string.Concat(group.Select(u => u.Text)));
            // A Hebrew word reads its glyphs right to left, keeping any embedded run of
            // left-to-right glyphs in its own order; other words keep their x order.
            var units = kind != Script.Hebrew
                ? group
                : KeepingLeftToRightRuns(group.OrderByDescending(u => u.MidX).ToList(), u => ScriptOf(u.Text));
            return new WordUnits(
                units,
                (group.Min(u => u.Box.X) + group.Max(u => u.Box.Right)) / 2,
                kind);
        }).ToList();
    }

    private sealed record WordUnits(List<Unit> Units, double MidX, Script Kind);

    private sealed class Segment
    {
        /// <summary>
        /// Left and Right are cached on first read, so no unit may be added after either is read;
        /// ReadingOrder reads them only after Segments has finished.
        /// </summary>
        private double? _left;
        private double? _right;

        public double Size { get; set; }

        public double Left => _left ??= Units.Min(u => u.Box.X);

        public double Right => _right ??= Units.Max(u => u.Box.Right);

        public double Baseline { get; set; }

        public List<Unit> Units { get; } = new();
    }

    // A gap between the columns of two-column text: the widest run of x, between 30%
    // and 70% of the text's extent, that at most one segment in twenty crosses. Pages
    // with fewer than eight segments, narrow gaps and lopsided sides yield none.
    private static double? Gutter(List<Segment> segments)
    {
        if (segments.Count < 8) return null;

        var left = segments.Min(s => s.Left);
        var extent = segments.Max(s => s.Right) - left;
        if (extent <= 0) return null;

        var start = left + extent * 0.3;
        var end = left + extent * 0.7;
        // Example: 40 segments allow 2 crossings, and any page with fewer than 40 allows 1.
        var minSegments = Math.Max(1, segments.Count / 20);

        // The widest uncovered run; the step past `end` closes a run still open there.
        double? runStart = null, best = null, bestEnd = null;
        // Example: an extent of 800 scans in steps of 2 from 240 to 560 past the left edge, and
        // narrow text steps no finer than 0.5.
        var step = Math.Max(0.5, extent / 400);
        for (double x = start; x <= end + step; x += step)
        {
            var uncovered = x <= end
                && segments.Count(s => s.Left < x && s.Right > x) <= minSegments;
            if (uncovered)
            {
                runStart ??= x;
            }
            else if (runStart is { } from)
            {
                // Only a strictly longer run replaces the best, so among equal runs the leftmost
                // is kept.
                if (best is null || x - from > bestEnd!.Value - best.Value)
                {
                    best = from;
                    bestEnd = x;
                }
                runStart = null;
            }
        }

        // Example: with an extent of 800 the gap must be at least 12 wide.
        if (best is null || bestEnd!.Value - best.Value < extent * 0.015) return null;

        // Both sides must carry a real column, not a stray line.
        var middle = (best.Value + bestEnd.Value) / 2;
        var leftCount = segments.Count(s => s.Right <= middle);
        var rightCount = segments.Count(s => s.Left >= middle);
        var balance = (double)leftCount / Math.Max(1, leftCount + rightCount);
        // Example: 30 segments left and 10 right of 45 gives 40 of at least 36 and a balance of
        // 0.75, so the gutter stands.
        return leftCount + rightCount >= segments.Count * 0.8 && balance is >= 0.2 and <= 0.8
            ? middle : null;
    }

    /// <summary>
    /// Reading-order arrangement of a page's lines. Normally top to bottom, left to right
    /// (right to left on a right-to-left page). When the page has a gutter, lines on
    /// either side of it are gathered into columns, and a line crossing the gutter first
    /// emits the columns gathered so far (for a right-to-left page the right column
    /// leads) and then itself.
    /// </summary>
    private static List<Segment> ReadingOrder(List<Segment> segments, bool pageRtl)
    {
        // Segments are ordered by baseline, then by left edge, which is negated on a right-to-left
        // page so the rightmost segment comes first.
        var top = segments.OrderBy(s => s.Baseline).ThenBy(s => pageRtl ? -s.Left : s.Left).ToList();

        if (Gutter(segments) is not { } gutter) return top;

        var result = new List<Segment>();
        var left = new List<Segment>();
        var right = new List<Segment>();
        void FlushColumns()
        {
            // Each column keeps the baseline order it was gathered in, and a right-to-left page
            // emits its right column first.
            result.AddRange(pageRtl ? right : left);
            result.AddRange(pageRtl ? left : right);
            left.Clear();
            right.Clear();
        }

        foreach (var segment in top)
        {
            if (segment.Right <= gutter) left.Add(segment);
            else if (segment.Left >= gutter) right.Add(segment);
            else
            {
                // A segment spanning the gutter, such as a full-width heading, closes the columns
                // above it, so their text stays ahead of it.
                FlushColumns();
                result.Add(segment);
            }
        }
        FlushColumns();
        return result;
    }

    private static void Add(StringBuilder text, List<float> boxes, string value, RectD box)
    {
        // One box per code unit of the value, so the box list stays index-aligned with
        // the text; fused combining marks share their base glyph's box.
        foreach (var c in value)
        {
            text.Append(c);
            // Four floats per character in X, Y, Width, Height order; each fused mark character
            // repeats its base's box.
            boxes.Add((float)box.X);
            boxes.Add((float)box.Y);
            boxes.Add((float)box.Width);
            boxes.Add((float)box.Height);
        }
    }

    private static double Median(IEnumerable<double> values)
    {
        var list = values.OrderBy(v => v).ToList();
        // An even count takes the upper middle, so [2, 4, 6, 8] gives 6, and an empty list gives
        // 10.
        return list.Count == 0 ? 10 : list[list.Count / 2];
    }

    private static double Mode(IEnumerable<double> values)
        => values.GroupBy(v => Math.Round(v, 1)).OrderByDescending(g => g.Count()).FirstOrDefault()?.Key ?? 0;
}
