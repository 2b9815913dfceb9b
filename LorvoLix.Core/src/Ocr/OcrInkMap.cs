/*
 * Says where a page's ink is, from its grayscale pixels. The pixels are split into background and
 * ink at an automatic (Otsu) threshold, the larger class being the background, so dark text on a
 * light page and light text on a dark one both give ink. A page with too little contrast holds no
 * ink at all. Horizontal ink runs at least the rule length long are rules (underlines, frames,
 * separators) rather than text and are left out. Each row then counts its ink pixels, and the
 * strip planner and the column gutter read rows, bands and columns off the result.
 */
namespace LorvoLix.Core.Ocr;

/// <summary>
/// Per-row and per-column ink of one grayscale page, the geometry the strip planner and the
/// column gutter measure.
/// </summary>
public sealed class OcrInkMap
{
    /// <summary>
    /// Between the darkest and the lightest pixel there must be at least this much to tell ink
    /// from background; a flatter page is blank.
    /// </summary>
    public const int MinContrast = 32;

    /// <summary>A horizontal run this many glyph heights long is a rule, not letters.</summary>
    public const double RuleGlyphs = 5.0;

    /// <summary>Without a measured glyph height, a rule is this share of the page height.</summary>
    public const double RulePageShare = 0.1;

    /// <summary>No rule is shorter than this many pixels.</summary>
    public const int MinRuleLength = 16;

    private readonly bool[] _ink;

    public int Width { get; }

    public int Height { get; }

    /// <summary>Ink pixels in each row, rules left out.</summary>
    public IReadOnlyList<int> RowInk { get; }

    /// <summary>From the first inked row to the last, or null when the page holds no ink.</summary>
    public RowRange? InkedRows { get; }

    /// <param name="gray">Row-major grayscale, <paramref name="width"/> bytes per row.</param>
    /// <param name="ruleLength">Horizontal ink runs at least this long are not counted.</param>
    public OcrInkMap(byte[] gray, int width, int height, int ruleLength)
    {
        ArgumentNullException.ThrowIfNull(gray);
        if (width < 0 || height < 0 || gray.Length < width * height)
            throw new ArgumentException($"{gray.Length} pixels do not fill {width}x{height}", nameof(gray));

        Width = width;
        Height = height;
        _ink = new bool[width * height];
        var rowInk = new int[height];
        var threshold = InkThreshold(gray, width * height);
        if (threshold is { } split)
        {
            for (var y = 0; y < height; y++)
            {
                var offset = y * width;
                var runStart = -1;
                // One step past the row closes a run that reaches the right edge.
                for (var x = 0; x <= width; x++)
                {
                    var isInk = x < width && split.DarkInk == (gray[offset + x] <= split.Level);
                    if (isInk)
                    {
                        if (runStart < 0) runStart = x;
                        continue;
                    }
                    // A run shorter than a rule is text: its pixels are ink, and the row counts them.
                    if (runStart >= 0 && x - runStart < ruleLength)
                    {
                        Array.Fill(_ink, true, offset + runStart, x - runStart);
                        rowInk[y] += x - runStart;
                    }
                    runStart = -1;
                }
            }
        }

        RowInk = rowInk;
        var first = Array.FindIndex(rowInk, count => count > 0);
        InkedRows = first < 0 ? null : new RowRange(first, Array.FindLastIndex(rowInk, count => count > 0) + 1);
    }

    /// <summary>
    /// The rule length for a page: <see cref="RuleGlyphs"/> glyph heights when the glyph height
    /// is known, otherwise <see cref="RulePageShare"/> of the page height; never below
    /// <see cref="MinRuleLength"/>. A 20 px glyph gives 100, and a 1080-row page with no glyph
    /// height gives 108.
    /// </summary>
    public static int RuleLength(int imageHeight, double? glyphHeight)
    {
        var length = glyphHeight is { } glyph
            ? Math.Ceiling(glyph * RuleGlyphs)
            : Math.Ceiling(imageHeight * RulePageShare);
        return Math.Max(MinRuleLength, (int)length);
    }

    /// <summary>The runs of consecutive inked rows, top to bottom: the page's lines of ink.</summary>
    public IReadOnlyList<RowRange> InkBands()
    {
        var bands = new List<RowRange>();
        var start = -1;
        for (var row = 0; row <= Height; row++)
        {
            var inked = row < Height && RowInk[row] > 0;
            if (inked && start < 0)
                start = row;
            else if (!inked && start >= 0)
            {
                bands.Add(new RowRange(start, row));
                start = -1;
            }
        }
        return bands;
    }

    /// <summary>Whether each column holds ink anywhere in <paramref name="rows"/>.</summary>
    public bool[] OccupiedColumns(RowRange rows)
    {
        var occupied = new bool[Width];
        var from = Math.Max(0, rows.Start);
        var to = Math.Min(Height, rows.End);
        for (var y = from; y < to; y++)
        {
            var offset = y * Width;
            for (var x = 0; x < Width; x++)
                occupied[x] |= _ink[offset + x];
        }
        return occupied;
    }

    /// <summary>
    /// The Otsu level that best separates the two tones, and whether the ink is the dark side of
    /// it (the background being the larger class); null when the page is too flat to hold ink.
    /// </summary>
    private static (int Level, bool DarkInk)? InkThreshold(byte[] gray, int count)
    {
        if (count == 0) return null;
        var histogram = new long[256];
        for (var i = 0; i < count; i++)
            histogram[gray[i]]++;

        var darkest = Array.FindIndex(histogram, n => n > 0);
        var lightest = Array.FindLastIndex(histogram, n => n > 0);
        if (lightest - darkest < MinContrast) return null;

        double total = 0;
        for (var level = 0; level < 256; level++)
            total += level * (double)histogram[level];

        // Pixels at or below the level are the dark class; the level maximising the variance
        // between the two classes is kept, the first on a tie.
        long darkCount = 0;
        double darkSum = 0;
        double best = -1;
        var bestLevel = darkest;
        long bestDark = 0;
        for (var level = darkest; level < lightest; level++)
        {
            darkCount += histogram[level];
            darkSum += level * (double)histogram[level];
            var lightCount = count - darkCount;
            if (darkCount == 0 || lightCount == 0) continue;
            var gap = darkSum / darkCount - (total - darkSum) / lightCount;
            var between = (double)darkCount * lightCount * gap * gap;
            if (between > best)
            {
                best = between;
                bestLevel = level;
                bestDark = darkCount;
            }
        }
        return (bestLevel, DarkInk: bestDark * 2 <= count);
    }
}
