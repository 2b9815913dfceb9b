/*
 * Measures how much of an ink map is split by a vertical blank channel. The constructor asks
 * OcrInkMap for its ink bands and classifies every band's columns once as ink, blank margin or
 * gutter. It then walks image columns, joining gutter bands into row spans per column. All spans
 * become ProtectedRows after merging, and the tallest per-column total over the inked row count
 * becomes Coverage, which SplitsPage compares with one half. GrayCrop is the grayscale crop built
 * from a screenshot rectangle through ImagePreprocessor.GrayPixels.
 */
using LorvoLix.Core.Models;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace LorvoLix.Core.Ocr;

/// <summary>
/// A grayscale crop: one byte per pixel, row-major, <see cref="Width"/> bytes per row.
/// </summary>
public sealed record GrayCrop(byte[] Pixels, int Width, int Height)
{
    /// <summary>
    /// Cut a rectangle straight out of a detection-resolution screenshot,
    /// without re-decoding the PNG it was prepared from.
    ///
    /// Geometrically identical to Prepare followed by Crop(x, y, w, h): a
    /// decoded rectangle of the screenshot is the same rectangle of its
    /// nearest-neighbour rescale, and grayscale-then-resize equals
    /// resize-then-grayscale, because the grayscale weights sum to 1. Both
    /// alpha-merge against the same white background before rescaling, so
    /// even semi-transparent pixels agree.
    /// </summary>
    public static GrayCrop Cut(Image<Rgba32> image, RectD rect)
    {
        // The casts truncate, so fractional edges are dropped, not rounded: X 10.9 with Width 20.9
        // gives a crop starting at column 10, 20 pixels wide.
        var area = new Rectangle((int)rect.X, (int)rect.Y, (int)rect.Width, (int)rect.Height);
        using var cropped = image.Clone(ctx => ctx.Crop(area));
        // Width and Height come from the cropped clone, matching the row-major length GrayPixels
        // returns.
        return new GrayCrop(ImagePreprocessor.GrayPixels(cropped), cropped.Width, cropped.Height);
    }
}

/// <summary>
/// Finds the full-height whitespace channel between two columns of caption.
///
/// OcrInkMap knows whether text sits side by side, but not where the gutter is or
/// how complete it is. Spotting that text sits inside some bands' gutter is the
/// wrong inference - a caption frame wider than the text leaves side by side in
/// every band - so the test has to look across the full height: one column of
/// spans from top ink to bottom ink, every band blank in it.
///
/// Switching layouts on detection is likewise wrong, because a wrongly detected
/// layout rewrites the left read too, and only for whole pages. So instead of a
/// boolean the gutter is measured: ProtectedRows is the text lying over it - the
/// part of a split band that really is one read - and Coverage says how much of
/// the image is really a gutter at all. Rows are seams (detection shifts whole
/// images, so a single pixel is no certainty) and a minimum extent filters out
/// the near-degenerate columns auto-threshold binarisation produces occasionally.
///
/// Kept above WinRT: it is geometry, and directly testable.
/// </summary>
public sealed class OcrColumnGutter
{
    /// <summary>What each image column within one band is classified as.</summary>
    public enum ColumnState : byte
    {
        /// <summary>No ink, and not part of a gutter.</summary>
        Blank,

        /// <summary>Text.</summary>
        Ink,

        /// <summary>A blank gap, at least the minimum width, between two runs of ink.</summary>
        Gutter,
    }

    /// <summary>Below this share of the image, whitespace is a margin, not a gutter.</summary>
    public const double PageCoverage = 0.5;

    /// <summary>
    /// Rows where a gutter column runs through ink: both sides of a split band.
    /// Always whole bands at present - a gutter column is blank in every band, so
    /// an ink-spanning one is nothing but ink - but the shape is kept, and pinned
    /// by the tests, as the contract a row-local detector would still honour.
    /// </summary>
    public IReadOnlyList<RowRange> ProtectedRows { get; }

    /// <summary>The largest gutter's share of the image height.</summary>
    public double Coverage { get; }

    /// <summary>Whether the whitespace really is a page's column gap.</summary>
    public bool SplitsPage => Coverage >= PageCoverage;

    public OcrColumnGutter(OcrInkMap ink, int minGapWidth)
    {
        ArgumentNullException.ThrowIfNull(ink);

        var bands = ink.InkBands();
        // With no inked rows or no bands there is nothing to measure: no protected rows, zero
        // coverage, and so SplitsPage is false.
        if (ink.InkedRows is not { } film || bands.Count == 0)
        {
            ProtectedRows = Array.Empty<RowRange>();
            Coverage = 0;
            return;
        }

        // Classify once per band, then answer per column. Walking the ink
        // bitmap one pixel at a time is far too slow at detection resolution.
        var states = bands.Select(band => ColumnStates(ink.OccupiedColumns(band), Math.Max(1, minGapWidth))).ToArray();

        var protectedRows = new List<RowRange>();
        int largest = 0;
        // Each band's state array must cover at least ink.Width columns; minGapWidth was raised to
        // at least 1, so a zero or negative value still needs one blank column between ink runs.
        for (int x = 0; x < ink.Width; x++)
        {
            var spans = GutterSpans(x, bands, states);
            protectedRows.AddRange(spans);
            // largest is the most gutter rows any single column holds; 60 such rows against 100
            // inked rows gives Coverage 0.6, which splits the page.
            largest = Math.Max(largest, spans.Sum(span => span.Count));
        }

        ProtectedRows = Merged(protectedRows);
        Coverage = (double)largest / film.Count;
    }

    /// <summary>
    /// Classify each column of one band's ink presence. A blank gap at least as
    /// wide as the threshold between two ink runs is a gutter.
    /// </summary>
    public static ColumnState[] ColumnStates(bool[] occupied, int minGapWidth)
    {
        // Every column starts as ink or blank; blank runs before the first and after the last ink
        // stay Blank as margins, and only interior runs can become Gutter.
        var states = occupied.Select(isInk => isInk ? ColumnState.Ink : ColumnState.Blank).ToArray();
        int first = Array.IndexOf(occupied, true);
        if (first < 0)
            return states;

        int last = Array.LastIndexOf(occupied, true);
        int blankStart = -1;
        for (int x = first; x <= last; x++)
        {
            if (!occupied[x])
            {
                if (blankStart < 0)
                    blankStart = x;
                continue;
            }
            if (blankStart >= 0)
            {
                // With minGapWidth 2, occupied F,T,F,F,T,T,F,T,F yields Blank, Ink, Gutter,
                // Gutter, Ink, Ink, Blank, Ink, Blank: the one-column gap at index 6 is too
                // narrow.
                if (x - blankStart >= minGapWidth)
                    for (int g = blankStart; g < x; g++)
                        states[g] = ColumnState.Gutter;
                blankStart = -1;
            }
        }
        return states;
    }

    private static List<RowRange> GutterSpans(int x, IReadOnlyList<RowRange> bands, ColumnState[][] states)
    {
        var spans = new List<RowRange>();
        int start = -1;
        int end = 0;
        for (int b = 0; b < bands.Count; b++)
        {
            // Blank bands neither open nor close a span, so gutter bands join across them: gutter,
            // blank, gutter over bands [0,10), [20,30), [40,50) gives [0,50), while an ink middle
            // band gives [0,10) and [40,50).
            switch (states[b][x])
            {
                case ColumnState.Blank:
                    continue;
                case ColumnState.Ink:
                    if (start >= 0)
                        spans.Add(new RowRange(start, end + 1));
                    start = -1;
                    continue;
                default:
                    if (start < 0)
                        start = bands[b].Start;
                    // end holds the latest gutter band's last row inclusively, hence the end + 1
                    // when a span is built.
                    end = bands[b].End - 1;
                    break;
            }
        }
        if (start >= 0)
            spans.Add(new RowRange(start, end + 1));
        return spans;
    }

    private static IReadOnlyList<RowRange> Merged(List<RowRange> spans)
    {
        var merged = new List<RowRange>();
        foreach (var span in spans.OrderBy(s => s.Start))
        {
            // End is exclusive, so touching spans like [0,10) and [10,20) merge into [0,20);
            // sorting by Start lets one pass collapse the copies neighbouring columns produce.
            if (merged.Count > 0 && span.Start <= merged[^1].End)
            {
                var last = merged[^1];
                merged[^1] = new RowRange(last.Start, Math.Max(last.End, span.End));
            }
            else
            {
                merged.Add(span);
            }
        }
        return merged;
    }
}
