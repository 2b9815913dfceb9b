/*
 * Plans horizontal cut rows for a page from its per-row ink counts, treating row ranges as
 * start-inclusive and end-exclusive. SampleBands picks a few short bands spread over the inked
 * rows for trial reads, grows each outward to blank rows and merges overlaps. StripCuts places
 * cuts in the middle of blank runs outside protected rows, splitting the page's ink as evenly as
 * the gaps allow. Strips turns those cuts into contiguous ranges from row 0 to the height.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorvoLix.Core.Ocr;

/// <summary>
/// Turns a page's ink map into cut rows: sampled bands for the worth-it test, and noticeably
/// blank cut rows for strip reads.
/// </summary>
/// <remarks>
/// Pure geometry over an <see cref="OcrInkMap"/>.
/// </remarks>
public static class OcrStripPlanner
{
    /// <summary>
    /// Up to <paramref name="count"/> bands around evenly spaced points of the inked rows,
    /// widened out to blank rows, merged and in reading order.
    /// </summary>
    /// <remarks>
    /// A band that grows past three times the sample height is dropped.
    /// </remarks>
    public static IReadOnlyList<RowRange> SampleBands(OcrInkMap ink, int count, double heightFraction)
    {
        ArgumentNullException.ThrowIfNull(ink);

        if (count <= 0 || ink.InkedRows is not { } text)
            return Array.Empty<RowRange>();

        // The band is first sized half the sample height either side of its centre.
        int sampleHeight = Math.Max(1, (int)(ink.Height * heightFraction));
        var bands = new List<RowRange>();
        for (int i = 0; i < count; i++)
        {
            // Centres sit at the midpoints of count equal slices of the inked rows; with inked
            // rows 100..1099 and count 2, they fall at 350 and 850.
            int center = text.Start + text.Count * (2 * i + 1) / (2 * count);
            // With no blank row above, the band runs from the top; with none below, to the last
            // row.
            int start = BlankRow(ink, center - sampleHeight / 2, -1) ?? 0;
            int end = BlankRow(ink, center + sampleHeight / 2, +1) ?? ink.Height - 1;
            // A band is kept only if it is non-empty and the blank search did not stretch it
            // beyond three sample heights. end is inclusive here, hence end + 1.
            if (end > start && end - start <= 3 * sampleHeight)
                bands.Add(new RowRange(start, end + 1));
        }
        return Merged(bands);
    }

    /// <summary>The cut rows for <paramref name="count"/> strips, or none when the page holds together in one read.</summary>
    /// <remarks>
    /// Each cut is the middle of a blank run, chosen so that the ink above it comes closest to
    /// <c>i / count</c> of the page's ink. A cut is kept only if it adds ink over the previous
    /// kept cut and leaves some ink below it; a page with no usable gap cuts nowhere, and
    /// <see cref="Strips"/> then gives the one strip a single read already is.
    /// </remarks>
    /// <param name="ink">The chosen scale's map.</param>
    /// <param name="count">At most this many strips.</param>
    /// <param name="protectedRows">Rows a cut must not cross.</param>
    /// <param name="minBlankRun">Rows of blankness a cut needs around it.</param>
    public static IReadOnlyList<int> StripCuts(
        OcrInkMap ink, int count, IReadOnlyList<RowRange> protectedRows, int minBlankRun = 1)
    {
        ArgumentNullException.ThrowIfNull(ink);
        ArgumentNullException.ThrowIfNull(protectedRows);

        if (count <= 1 || ink.InkedRows is not { } text)
            return Array.Empty<int>();

        // Only gaps between inked rows are candidates, so a cut never falls in the margins above
        // or below the text.
        var candidates = BlankRunMiddles(ink, text, Math.Max(1, minBlankRun))
            .Where(row => !protectedRows.Any(range => range.Contains(row)))
            .ToList();

        // No blank run outside the protected rows: nothing to cut on.
        if (candidates.Count == 0)
            return Array.Empty<int>();

        var inkAbove = CumulativeInk(ink);
        long total = inkAbove[ink.Height];

        var chosen = new List<int>();
        for (int strip = 1; strip < count; strip++)
        {
            // Each cut aims at an even share of the ink: with 900 units and count 3 the targets
            // are 300 and 600. The nearest eligible candidate wins, and the upper one wins a tie.
            long target = total * strip / count;
            int previous = chosen.Count > 0 ? chosen[^1] : -1;
            // Candidates must lie below the last chosen cut, so chosen rows strictly increase.
            var eligible = candidates.Where(row => row > previous).ToList();
            if (eligible.Count == 0)
                break;
            chosen.Add(eligible.MinBy(row => Math.Abs(inkAbove[row] - target)));
        }

        // Keep only cuts that add ink over the previous kept cut and leave some ink below.
        var cuts = new List<int>();
        foreach (int row in chosen)
        {
            // inkAbove[0] is 0, so the first cut needs some ink above it. A cut with no more ink
            // than the last kept one, or with all the ink above it, would leave an inkless strip
            // and is dropped.
            long above = inkAbove[cuts.Count > 0 ? cuts[^1] : 0];
            if (inkAbove[row] > above && inkAbove[row] < total)
                cuts.Add(row);
        }
        return cuts;
    }

    /// <summary>The strip row ranges the cuts define: contiguous, covering the page, in order.</summary>
    public static IReadOnlyList<RowRange> Strips(int height, IReadOnlyList<int> cuts)
    {
        ArgumentNullException.ThrowIfNull(cuts);

        // Empty cuts give the single range 0..height; cuts 400 and 700 on height 1000 give 0–400,
        // 400–700 and 700–1000.
        var edges = new List<int>(cuts.Count + 2) { 0 };
        edges.AddRange(cuts);
        edges.Add(height);
        return edges
            .Zip(edges.Skip(1), (start, end) => new RowRange(start, end))
            .ToList();
    }

    /// <summary>The first row at or after <paramref name="start"/>, stepping by <paramref name="step"/>, with no ink.</summary>
    static int? BlankRow(OcrInkMap ink, int start, int step)
    {
        // The start is clamped onto the page, so an out-of-range start still searches from the
        // nearest edge row.
        for (int row = Math.Clamp(start, 0, ink.Height - 1); row >= 0 && row < ink.Height; row += step)
            if (ink.RowInk[row] == 0)
                return row;
        return null;
    }

    /// <summary>Middle rows of blank runs at least <paramref name="minLength"/> long, within the text rows.</summary>
    static List<int> BlankRunMiddles(OcrInkMap ink, RowRange textRows, int minLength)
    {
        var middles = new List<int>();
        int runStart = -1;
        for (int row = textRows.Start; row < textRows.End; row++)
        {
            if (ink.RowInk[row] == 0)
            {
                if (runStart < 0)
                    runStart = row;
            }
            else if (runStart >= 0)
            {
                // A run is recorded only when an inked row closes it; a run from 40 to 45 closed
                // at row 46 is 6 long and its middle is 42.
                if (row - runStart >= minLength)
                    middles.Add((runStart + row - 1) / 2);
                runStart = -1;
            }
        }
        return middles;
    }

    /// <summary>Ink above each row boundary, indexed 0..height.</summary>
    static long[] CumulativeInk(OcrInkMap ink)
    {
        // above[r] is the ink in the rows before r, so a cut at row r puts exactly that much ink
        // in the strips above it.
        var above = new long[ink.Height + 1];
        for (int row = 0; row < ink.Height; row++)
            above[row + 1] = above[row] + ink.RowInk[row];
        return above;
    }

    static IReadOnlyList<RowRange> Merged(List<RowRange> bands)
    {
        var merged = new List<RowRange>();
        foreach (var band in bands.OrderBy(b => b.Start))
        {
            // Start <= End joins touching ranges as well as overlapping ones, since ends are
            // exclusive.
            if (merged.Count > 0 && band.Start <= merged[^1].End)
            {
                var last = merged[^1];
                merged[^1] = new RowRange(last.Start, Math.Max(last.End, band.End));
            }
            else
                merged.Add(band);
        }
        return merged;
    }
}
