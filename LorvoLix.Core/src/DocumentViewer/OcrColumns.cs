/*
 * Reorders OCR output for two-column pages. Reorder drops words without bounds and asks Gutter for
 * the x that divides the columns. It then splits each text line's words at that x and checks that
 * each side is one contiguous run. It copies every reading-first run, then the others, into new
 * text and shifts each word's range to match. Gutter sweeps the boxes by left edge to find the
 * widest uncovered span in the page's middle band. Any failed check returns the input unchanged.
 */
using LorvoLix.Core.Models;

namespace LorvoLix.Core.DocumentViewer;

/// <summary>Restore reading order on a two-column page whose columns the recognizer returned
/// row by row.
///
/// On a two-column page the columns come back interleaved, and a reader following
/// recognition order reads straight across the gutter. This puts one column's lines first
/// and the other's after them.
///
/// Both sides of the gutter must carry a real share of the page's words, and every line's
/// words on each side must form one unbroken run of that line; otherwise the recognition
/// stays in the order it arrived in.</summary>
public static class OcrColumns
{
    /// <summary>The smallest share of the page's word boxes that each side of a gutter must
    /// hold for the page to count as two columns.</summary>
    public const double MinimumSideShare = 0.2;

    /// <summary>Restate a recognition with its columns read one after the other rather than
    /// line by line, or return it unchanged where there is nothing to reorder.
    ///
    /// The result holds every line of the page's reading-first column, then every line of
    /// the other, each word with its range moved to match. A right-to-left page reads its
    /// right column first.</summary>
    public static RecognizedText Reorder(RecognizedText recognized)
    {
        var words = recognized.Words.Where(w => !w.Bounds.IsEmpty).ToList();
        // Pages with fewer than 20 boxed words are never reordered.
        if (words.Count < 20) return recognized;

        var gutter = Gutter(words.Select(w => w.Bounds).ToList());
        if (gutter is null) return recognized;

        var text = recognized.Text;
        // rightFirst decides which side goes into parts[0]. On a right-to-left page the words
        // right of the gutter come first, and on other pages the words left of it.
        var rightFirst = PdfPageBuilder.IsMostlyRightToLeft(text);

        // Every part must line up with its line exactly, or the order they came back in is
        // the truth after all and nothing is moved.
        var parts = new[] { new List<(TextRange, List<Word>)>(), new List<(TextRange, List<Word>)>() };

        // offset is each line's start in text. The +1 skips the '\n' that Split removed, so a line
        // "ab" at 0 spans 0 to 2 and the next line starts at 3.
        var offset = 0;
        foreach (var line in text.Split('\n'))
        {
            var lineRange = new TextRange(offset, line.Length);
            offset = lineRange.End + 1;

            // Words are matched by text range, not position, so this includes words that were set
            // aside above for empty bounds. Ordering by Location is what the contiguity check
            // compares against.
            var lineWords = recognized.Words
                .Where(w => w.Range.Intersects(lineRange))
                .OrderBy(w => w.Range.Location)
                .ToList();

            // A word whose middle lies exactly on the gutter counts as right of it.
            var readingFirst = lineWords.Where(w => (w.Bounds.MidX >= gutter) == rightFirst).ToList();
            var readingSecond = lineWords.Where(w => (w.Bounds.MidX >= gutter) != rightFirst).ToList();
            var split = new[] { readingFirst, readingSecond };
            for (var i = 0; i < 2; i++)
            {
                var part = split[i];
                if (part.Count == 0) continue;
                // One broken line cancels the whole reorder, because copying its range as text
                // would carry words from the other column along with it.
                if (!Contiguous(part, lineWords)) return recognized;

                // The span runs from the part's first word start to its last word end, so the
                // original spacing between those words is kept.
                var range = new TextRange(part[0].Range.Location,
                    part[^1].Range.End - part[0].Range.Location);
                parts[i].Add((range, part));
            }
        }

        // A page with one side wins nothing: the reading order is already the one order.
        if (parts[0].Count == 0 || parts[1].Count == 0) return recognized;

        // Each part becomes its own output line, so one input line can yield two lines, one in
        // each column's section.
        var builder = new System.Text.StringBuilder();
        var reordered = new List<Word>();
        foreach (var (range, lwords) in parts[0].Concat(parts[1]))
        {
            var start = builder.Length;
            builder.Append(text, range.Location, range.Length).Append('\n');
            // A word at 15 in a part whose range starts at 10, appended at builder position 40,
            // moves to 45 with its length unchanged.
            foreach (var word in lwords)
                reordered.Add(word with
                {
                    Range = new TextRange(start + word.Range.Location - range.Location, word.Range.Length)
                });
        }
        return new RecognizedText(builder.ToString(), reordered);
    }

    /// <summary>The x between a page's two columns, or null when the boxes do not form one.
    ///
    /// The gutter is the widest run of x that no box covers within the middle two fifths of
    /// the page. It must be at least 1.5% of the page's width, and each side of its middle
    /// must hold at least <see cref="MinimumSideShare"/> of the boxes.</summary>
    public static double? Gutter(IReadOnlyList<RectD> boxes)
    {
        if (boxes.Count == 0) return null;

        var left = boxes.Min(b => b.X);
        var right = boxes.Max(b => b.Right);
        var width = right - left;
        if (width <= 0) return null;

        // Only gaps inside the band from 30% to 70% of the box extent count, clipped to that band.
        // A gap from 10% to 50% is scored as 30% to 50%.
        var search = left + width * 0.3;
        var searchEnd = left + width * 0.7;

        (double Start, double End)? gap = null;
        // reach is the furthest right edge seen so far, so a gap exists only where a box starts
        // beyond every earlier box's right edge.
        var reach = left;
        foreach (var box in boxes.OrderBy(b => b.X))
        {
            if (box.X > reach)
            {
                var start = Math.Max(reach, search);
                var end = Math.Min(box.X, searchEnd);
                // Only a strictly wider gap replaces the current one, so among equal widths the
                // leftmost wins.
                if (end > start && end - start > (gap is { } g ? g.End - g.Start : 0))
                    gap = (start, end);
            }
            reach = Math.Max(reach, box.Right);
        }

        if (gap is not { } found) return null;

        // A gap this narrow is spacing between words, not a gutter.
        if (found.End - found.Start < width * 0.015) return null;

        // For boxes spanning 0 to 1000 with a gap from 480 to 520, the gap is 40 wide, above the
        // minimum of 15, and the gutter is at 500.
        var middle = (found.Start + found.End) / 2;

        // Boxes are counted by their midpoints. With 100 boxes, between 20 and 80 must lie left of
        // the middle.
        var leftOfGutter = boxes.Count(b => b.MidX < middle);
        var share = (double)leftOfGutter / boxes.Count;
        return share is >= MinimumSideShare and <= 1 - MinimumSideShare ? middle : null;
    }

    /// <summary>Whether a part is one unbroken run of its line's words, so that taking its
    /// range as text moves exactly those words and no others.</summary>
    private static bool Contiguous(List<Word> part, List<Word> line)
    {
        // IndexOf uses Word equality to find the part's first word in the line. The following run
        // is then compared element by element with the part.
        var first = line.IndexOf(part[0]);
        return first >= 0 && first + part.Count <= line.Count
            && line.Skip(first).Take(part.Count).SequenceEqual(part);
    }
}
