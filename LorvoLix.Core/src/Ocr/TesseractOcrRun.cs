/*
 * Records how one tesseract read of a page was done, as mutable properties filled in while
 * reading. It renders them as a short path label and a one-line summary.
 */
using System.Collections.Generic;

namespace LorvoLix.Core.Ocr;

/// <summary>
/// What one tesseract read of a page did: the path that earned the result, the scale it was
/// read at, its strips and its timings, for diagnostics.
/// </summary>
public sealed class TesseractOcrRun
{
    /// <summary>Scale the page was read at.</summary>
    public double Scale { get; set; } = 1.0;

    /// <summary>Strips read including any whole-page fallback.</summary>
    public int Strips { get; set; } = 1;

    /// <summary>Row offsets of the interior strip cuts, empty when one run produced the result.</summary>
    public IReadOnlyList<int> Cuts { get; set; } = [];

    /// <summary>Why the path ended where it did, for diagnostics.</summary>
    public string Note { get; set; } = "";

    public TesseractOcrRun(TesseractOcrPath path) => Path = path;

    public TesseractOcrPath Path { get; set; }

    /// <summary>Median glyph height in image pixels at <see cref="Scale"/>.</summary>
    public double? GlyphHeight { get; set; }

    public double SampleSeconds { get; set; }
    public double ReadSeconds { get; set; }
    public double LayoutSeconds { get; set; }

    /// <summary>
    /// Unlisted paths fall back to the enum member's own name.
    /// </summary>
    public static string Name(TesseractOcrPath path) => path switch
    {
        TesseractOcrPath.Small => "small",
        TesseractOcrPath.Legacy => "legacy",
        TesseractOcrPath.SampledStrips => "sampled+strips",
        TesseractOcrPath.SampledSingle => "sampled+single",
        TesseractOcrPath.SampleMissed => "sample-miss->two-pass",
        TesseractOcrPath.StripsFailed => "strips-failed->single",
        _ => path.ToString(),
    };

    /// <summary>One-line human-readable summary, e.g. for the CLI's per-page result line.</summary>
    public string Summary
    {
        get
        {
            var parts = new List<string> { Name(Path) };
            // The glyph height appears only when set, rounded to whole pixels.
            if (GlyphHeight is { } glyph)
                parts.Add(Format("glyph~{0:0}px", glyph));

            parts.Add(Format("scale {0:0.00}x", Scale));

            // The small, legacy and sample-miss paths leave strips and timings out of the line.
            // Sampled strips at glyph 23.6, scale 1.5, three strips and timings of 0.42, 2.1 and
            // 0.3 seconds read "sampled+strips, glyph~24px, scale 1.50x, 3 strips, sample 0.42s,
            // read 2.10s (layout 0.30s)".
            if (Path is not (TesseractOcrPath.Small or TesseractOcrPath.Legacy
                or TesseractOcrPath.SampleMissed))
            {
                parts.Add($"{Strips} strip{(Strips == 1 ? "" : "s")}");
                parts.Add(Format("sample {0:0.00}s, read {1:0.00}s (layout {2:0.00}s)",
                    SampleSeconds, ReadSeconds, LayoutSeconds));
            }

            if (Note.Length > 0)
                parts.Add(Note);

            return string.Join(", ", parts);
        }
    }

    /// <summary>
    /// Invariant culture keeps the decimal separator a dot whatever the machine's locale, so the
    /// summary reads the same everywhere.
    /// </summary>
    private static string Format(string format, params object[] args)
        => string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args);
}
