/*
 * Reads a screen capture's text as Tesseract TSV, calling an injected runner for every OCR
 * request. A normal capture is read whole at native size and read again upscaled when its glyphs
 * are small, and the upscaled read is kept only on strictly higher mean confidence. A large
 * capture first reads a few sampled bands to measure glyph height. It then plans strips cut at
 * blank rows, or a single whole-page pass when a column gutter splits the page or no cut fits, and
 * reads that plan natively or upscaled. Each returned read carries the image it used, and the
 * timing, scale, path and notes are recorded on one shared run object.
 */
using System.Diagnostics;
using System.Globalization;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace LorvoLix.Core.Ocr;

/// <summary>Reads a capture as Tesseract TSV through the injected runner, in up to
/// two passes.
///
/// A capture is read at its native size first and read again upscaled when the
/// median glyph height of the native read is below <see cref="SmallGlyphThreshold"/>.
/// The upscaled read wins only when its mean word confidence is strictly higher.
///
/// A large capture samples a few bands at native size first. Without a measurable
/// glyph height in the sample it falls back to the two-pass read. Otherwise it is cut
/// into strips at blank rows and read strip by strip, or read whole when a column
/// gutter splits the page or no blank row can take a cut. When the sampled glyphs call
/// for an upscale, the upscaled plan is kept only when its confidence over the sampled
/// rows strictly beats the native sample; otherwise the native plan is read.
///
/// Notes written to the run are formatted with the invariant culture.</summary>
public sealed class TesseractPageReader
{
    /// <summary>Below this median word height the capture is read again
    /// upscaled.</summary>
    public const double SmallGlyphThreshold = 26.0;

    /// <summary>The upscale aims at this median glyph height.</summary>
    public const double TargetGlyphHeight = 38.0;

    /// <summary>The upscale never exceeds this factor regardless of glyph size.</summary>
    public const double MaxUpscale = 3.0;

    /// <summary>The upscale never lets the longer axis grow past this many
    /// pixels.</summary>
    public const double MaxUpscaledDimension = 6000.0;

    /// <summary>A capture of at least this many pixels takes the large-capture
    /// path.</summary>
    public const int LargeCaptureMinPixels = 1_500_000;

    /// <summary>Bands sampled at native size on a large capture.</summary>
    public const int SampleBandCount = 3;

    /// <summary>Each sample band as a fraction of the page height.</summary>
    public const double SampleBandHeightFraction = 0.12;

    /// <summary>
    /// Receives PNG bytes and a whole-or-part pass kind, and returns TSV text; every OCR request in
    /// this class goes through it.
    /// </summary>
    private readonly Func<byte[], TesseractPass, CancellationToken, Task<string>> _runTesseract;
    /// <summary>
    /// Used only to size the strip count; the processor count is never used to limit how many jobs
    /// run at once.
    /// </summary>
    private readonly int _processorCount;

    /// <exception cref="ArgumentNullException"><paramref name="runTesseract"/> is
    /// null.</exception>
    public TesseractPageReader(
        Func<byte[], TesseractPass, CancellationToken, Task<string>> runTesseract,
        int? processorCount = null)
    {
        _runTesseract = runTesseract ?? throw new ArgumentNullException(nameof(runTesseract));
        // When no count is given, the machine's processor count is used, so strip counts differ
        // between machines unless a count is passed.
        _processorCount = processorCount ?? Environment.ProcessorCount;
    }

    /// <summary>Whether a capture is large enough for the strip decision: at least
    /// 1,500,000 pixels.</summary>
    public static bool IsLargeCapture(int width, int height)
    {
        // The cast to long keeps the product from overflowing int; for example, 1920x1080 is
        // 2,073,600 pixels and is large, while 1280x1024 is 1,310,720 pixels and is not.
        return (long)width * height >= LargeCaptureMinPixels;
    }

    /// <summary>Strips a large capture is cut into: half the processors, at least
    /// two and at most six.</summary>
    public static int StripCount(int processorCount)
    {
        // For example, 16 processors give 8, capped to 6; 8 processors give 4; 2 processors give
        // 1, raised to 2.
        return Math.Min(6, Math.Max(2, processorCount / 2));
    }

    /// <summary>
    /// The minimum blank-row run a cut may land inside: a quarter of a caption line.
    /// </summary>
    public static int MinBlankRun(double glyphHeight)
    {
        // For example, a 13 px glyph gives ceil(3.25) = 4 rows, and a 5 px glyph gives ceil(1.25)
        // = 2, which is also the floor.
        return Math.Max(2, (int)Math.Ceiling(0.25 * glyphHeight));
    }

    /// <summary>
    /// The upscale factor for a pass read at <paramref name="medianGlyphHeight"/>:
    /// the factor that brings the glyphs to <see cref="TargetGlyphHeight"/>, at most
    /// <see cref="MaxUpscale"/>, and no more than keeps the longer axis within
    /// <see cref="MaxUpscaledDimension"/> (never below 1). <b>Null</b> = the glyphs
    /// are at least <see cref="SmallGlyphThreshold"/> and the capture is read at
    /// native size.
    /// </summary>
    public static double? UpscaleFactor(double medianGlyphHeight, int width, int height)
    {
        // A glyph at or above 26 px is read only at native size, so no upscaled pass is made.
        if (medianGlyphHeight >= SmallGlyphThreshold)
        {
            return null;
        }

        var longer = Math.Max(width, height);
        // For example, a 1920 px longer axis allows 6000/1920 = 3.125, while an 8000 px axis gives
        // 0.75, which is clamped to 1.
        var byDimension = Math.Max(1.0, MaxUpscaledDimension / longer);
        // The smallest of the three limits wins, and glyph heights below 1 are treated as 1 to
        // avoid dividing by zero. For example, a 13 px glyph on 1920x1080 gives min(3, 38/13 ≈
        // 2.92, 3.125) ≈ 2.92, and a 10 px glyph gives 3.8, capped to 3.0.
        return Math.Min(Math.Min(MaxUpscale, TargetGlyphHeight / Math.Max(medianGlyphHeight, 1.0)),
            byDimension);
    }

    /// <summary>
    /// Whether the upscaled read is kept: it needs a confidence, and it must score
    /// <b>strictly</b> higher than a native confidence when there is one. A tie
    /// leaves the native reading in place.
    /// </summary>
    public static bool KeepBetterPass(double? nativeConfidence, double? upscaledConfidence)
    {
        // An upscaled read with no measurable confidence never replaces the native read, even when
        // the native read has no confidence either.
        if (upscaledConfidence is null)
        {
            return false;
        }

        // For example, native 80 against upscaled 80 keeps native, and native null against
        // upscaled 50 keeps the upscaled read.
        return nativeConfidence is null || upscaledConfidence.Value > nativeConfidence.Value;
    }

    /// <summary>
    /// How the strip plan cuts the capture, and - when it cannot use strips -
    /// the specific reason it did not. The reason is written to
    /// <see cref="TesseractOcrRun.Note"/>.
    /// </summary>
    private sealed record StripPlan(
        IReadOnlyList<RowRange> Strips,
        IReadOnlyList<int> Cuts,
        string? SinglePassReason);

    /// <summary>
    /// Reads <paramref name="capturePng"/> with the strategy above.
    /// The returned read owns <see cref="TesseractPageRead.Image"/>: the
    /// enhanced base, or - when it won - the enhanced upscale.
    /// </summary>
    /// <param name="forceLegacy">Skips the large-capture path and reads in two
    /// passes under the forced-legacy path.</param>
    public async Task<TesseractPageRead> ReadAsync(
        byte[] capturePng,
        bool forceLegacy,
        CancellationToken ct = default)
    {
        // The base image is built from the original PNG at factor 1.0 and is shared by every path
        // below; its ownership is settled in the finally block.
        var baseImage = ImagePreprocessor.EnhanceImage(capturePng, 1.0);
        TesseractPageRead? read = null;
        try
        {
            // The forced-legacy flag bypasses the large-capture path even for a big page.
            read = IsLargeCapture(baseImage.Width, baseImage.Height) && !forceLegacy
                ? await ReadLargeCaptureAsync(capturePng, baseImage, ct).ConfigureAwait(false)
                : await ReadTwoPassAsync(
                    capturePng,
                    baseImage,
                    new TesseractOcrRun(forceLegacy ? TesseractOcrPath.ForcedLegacy : TesseractOcrPath.SmallCompact),
                    ct).ConfigureAwait(false);
            return read;
        }
        finally
        {
            // The base image is disposed unless the returned read holds it. When a read throws,
            // read is still null, so the base image is disposed then as well.
            if (!ReferenceEquals(read?.Image, baseImage))
            {
                baseImage.Dispose();
            }
        }
    }

    /// <summary>
    /// Native whole-page read first; the enhanced upscale buys one more read only
    /// when the measured native median glyph height is below
    /// <see cref="SmallGlyphThreshold"/>.
    /// </summary>
    private async Task<TesseractPageRead> ReadTwoPassAsync(
        byte[] capturePng,
        Image<Rgba32> baseImage,
        TesseractOcrRun run,
        CancellationToken ct)
    {
        var baseTsv = await _runTesseract(
            ImagePreprocessor.EncodePng(baseImage), TesseractPass.Whole, ct).ConfigureAwait(false);
        // The native result is built before the glyph height is measured, so every early return
        // below already has a complete read.
        var chosen = new TesseractPageRead(baseTsv, baseImage.Width, baseImage.Height, run) { Image = baseImage };

        var glyphHeight = TsvParser.MedianGlyphHeight(baseTsv);
        run.GlyphHeight = glyphHeight;
        // An unmeasurable glyph height, or glyphs of 26 px or more, ends the method here after one
        // pass.
        if (glyphHeight is not { } measuredGlyphHeight
            || UpscaleFactor(measuredGlyphHeight, baseImage.Width, baseImage.Height) is not { } factor)
        {
            return chosen;
        }

        // The upscale is enhanced again from the original PNG at the computed factor, not resized
        // from the base image.
        Image<Rgba32>? upscaled = ImagePreprocessor.EnhanceImage(capturePng, factor);
        try
        {
            var upscaledTsv = await _runTesseract(
                ImagePreprocessor.EncodePng(upscaled), TesseractPass.Whole, ct).ConfigureAwait(false);
            // Both confidences are means over the whole page, with no row filter.
            if (!KeepBetterPass(TsvParser.MeanConfidence(baseTsv, null), TsvParser.MeanConfidence(upscaledTsv, null)))
            {
                AddNote(run, Format("native kept over {0:0.00}x", factor));
                return chosen;
            }

            run.Scale = factor;
            var kept = upscaled;
            // Clearing the local variable hands the upscaled image to the returned read, so the
            // finally block does not dispose it.
            upscaled = null;
            return new TesseractPageRead(upscaledTsv, kept.Width, kept.Height, run) { Image = kept };
        }
        finally
        {
            upscaled?.Dispose();
        }
    }

    /// <summary>
    /// The large-page path: sample bands of the native page first. Without a
    /// measurable glyph height in the sample, the page takes the two-pass read.
    /// Otherwise the strip plan is read at native size when no upscale is called for;
    /// when one is, the upscaled plan is read and kept only when its confidence over
    /// the sampled rows strictly beats the native sample, and the native plan is read
    /// instead. A single-pass upscaled plan reads both whole pages and compares them.
    /// </summary>
    private async Task<TesseractPageRead> ReadLargeCaptureAsync(
        byte[] capturePng,
        Image<Rgba32> baseImage,
        CancellationToken ct)
    {
        // The stopwatch runs from the start, so SampleSeconds below includes the time spent
        // building the ink map as well as the band reads.
        var clock = Stopwatch.StartNew();
        var baseGray = ImagePreprocessor.GrayPixels(baseImage);
        // The ink map built with the default rule length is kept, so a later plan that asks for
        // the same length reuses it instead of building it again.
        var baseRuleLength = OcrInkMap.RuleLength(baseImage.Height, null);
        var baseInk = new OcrInkMap(baseGray, baseImage.Width, baseImage.Height, baseRuleLength);
        var baseLayoutSeconds = clock.Elapsed.TotalSeconds;

        var bands = OcrStripPlanner.SampleBands(baseInk, SampleBandCount, SampleBandHeightFraction);
        var (bandTsv, bandFailure) = await ReadSampleBandsAsync(baseImage, bands, ct).ConfigureAwait(false);
        // A band read that failed because of cancellation is rethrown by the band reader; this
        // check also stops the method before any planning when cancellation arrived after the
        // bands were read.
        ct.ThrowIfCancellationRequested();
        var glyphHeight = bandTsv is not null ? TsvParser.MedianGlyphHeight(bandTsv) : null;

        if (!(bandTsv is not null && glyphHeight is { } glyph))
        {
            // The note records which of three cases sent the page to the two-pass read: a band
            // read failed, there were no bands, or the bands held no measurable words.
            var fallbackRun = new TesseractOcrRun(TesseractOcrPath.SampleMissed)
            {
                Note = bandFailure is not null
                    ? $"sample band failed: {bandFailure}"
                    : bands.Count == 0
                        ? "no sample bands"
                        : "no confident words in the sample bands",
            };
            return await ReadTwoPassAsync(capturePng, baseImage, fallbackRun, ct).ConfigureAwait(false);
        }

        var run = new TesseractOcrRun(TesseractOcrPath.SampledStrips)
        {
            GlyphHeight = glyph,
            SampleSeconds = clock.Elapsed.TotalSeconds,
            LayoutSeconds = baseLayoutSeconds,
        };
        // Without a real upscale the native plan is read directly.
        var factor = UpscaleFactor(glyph, baseImage.Width, baseImage.Height) ?? 1.0;
        // The 1.01 margin treats a factor such as 1.005, or the clamped 1.0 of a very long page,
        // as a native read.
        if (factor <= 1.01)
        {
            // The native ink map is reused only when the plan's rule length matches the one built
            // earlier.
            var plan = PlanStrips(
                baseImage,
                glyph,
                ruleLength => ruleLength == baseRuleLength
                    ? baseInk
                    : new OcrInkMap(baseGray, baseImage.Width, baseImage.Height, ruleLength),
                run);
            var read = await ReadPlannedAsync(baseImage, plan, run, ct).ConfigureAwait(false);
            return new TesseractPageRead(read, baseImage.Width, baseImage.Height, run) { Image = baseImage };
        }

        ct.ThrowIfCancellationRequested();

        // Every return from here on goes through the finally block, which disposes the upscale
        // unless a returned read holds it.
        var upscaled = ImagePreprocessor.EnhanceImage(capturePng, factor);
        bool upscaledKept = false;
        string keptNativeNote;
        try
        {
            run.Scale = factor;
            // The glyph height is scaled by the same factor so the blank-row runs and gutter
            // measurements match the upscaled pixels.
            var plan = PlanStrips(
                upscaled,
                glyph * factor,
                ruleLength => new OcrInkMap(ImagePreprocessor.GrayPixels(upscaled), upscaled.Width, upscaled.Height, ruleLength),
                run);
            // A single-pass plan has no strips to compare against the sample rows, so both whole
            // pages are read and compared instead.
            if (plan.SinglePassReason is { } singlePassReason)
            {
                var control = await ReadBothWholeAsync(
                    baseImage, upscaled, factor, singlePassReason, run, ct).ConfigureAwait(false);
                // ReadBothWholeAsync may return either image, so ownership is decided by reference
                // comparison.
                upscaledKept = ReferenceEquals(control.Image, upscaled);
                return control;
            }

            var candidate = await ReadPlannedAsync(
                upscaled, plan, run, ct).ConfigureAwait(false);
            var nativeConfidence = TsvParser.MeanConfidence(bandTsv, null);
            // Only upscaled words whose vertical centre, divided by the factor, falls inside a
            // sample band are counted, so both scores cover the same source rows. For example, a
            // word at top 300 and height 40 at factor 2 maps to (300 + 20) / 2 = 160.
            var upscaledConfidence = TsvParser.MeanConfidence(
                candidate,
                (top, height) => InAnyBand((top + height / 2.0) / factor, bands));
            if (KeepBetterPass(nativeConfidence, upscaledConfidence))
            {
                upscaledKept = true;
                return new TesseractPageRead(candidate, upscaled.Width, upscaled.Height, run)
                {
                    Image = upscaled
                };
            }

            // The comparison is recorded now because the native plan read below replaces the run
            // note.
            keptNativeNote = Format(
                "native kept: sampled rows scored {0:0.0} upscaled {1:0.00}x vs {2:0.0} native",
                upscaledConfidence ?? 0,
                factor,
                nativeConfidence ?? 0);
        }
        finally
        {
            // The upscaled image is disposed only when it lost the comparison or an exception
            // occurred.
            if (!upscaledKept)
            {
                upscaled.Dispose();
            }
        }

        // The native plan is drawn again on the base image at scale 1.0.
        run.Scale = 1.0;
        // The plan is drawn again because the upscaled plan was measured in scaled pixels; the
        // layout time for this plan is added to the run's total.
        StripPlan nativePlan = PlanStrips(
            baseImage,
            glyph,
            ruleLength => ruleLength == baseRuleLength
                ? baseInk
                : new OcrInkMap(baseGray, baseImage.Width, baseImage.Height, ruleLength),
            run);

        var keptNative = await ReadPlannedAsync(baseImage, nativePlan, run, ct).ConfigureAwait(false);
        // The native read rewrites the run note, so the comparison note is put in front of
        // whatever that read left.
        run.Note = run.Note.Length > 0 ? $"{keptNativeNote}; {run.Note}" : keptNativeNote;
        return new TesseractPageRead(keptNative, baseImage.Width, baseImage.Height, run) { Image = baseImage };
    }

    /// <summary>
    /// Whether a row lies inside any band's half-open source range - the convention
    /// the sample bands are written in.
    /// </summary>
    internal static bool InAnyBand(double row, IReadOnlyList<RowRange> bands)
    {
        foreach (var band in bands)
        {
            // Band ranges are half-open; for example, in [100, 200), row 199.9 is inside and row
            // 200 is not.
            if (row >= band.Start && row < band.End)
            {
                return true;
            }
        }

        return false;
    }

    private static void AddNote(TesseractOcrRun run, string note)
    {
        // Notes are joined with "; " and the first note is written without a separator.
        run.Note = run.Note.Length > 0 ? $"{run.Note}; {note}" : note;
    }

    private static string Format(string format, params object[] args)
    {
        // The invariant culture keeps the decimal separator the same on every machine's locale.
        return string.Format(CultureInfo.InvariantCulture, format, args);
    }

    private StripPlan PlanStrips(
        Image<Rgba32> image,
        double glyphHeight,
        Func<int, OcrInkMap> inkMap,
        TesseractOcrRun run)
    {
        var layoutClock = Stopwatch.StartNew();
        try
        {
            // The rule length is computed from the glyph height, so a plan on the native page and
            // one on the upscaled page can ask for different ink maps.
            var ruleLength = OcrInkMap.RuleLength(image.Height, glyphHeight);
            var ink = inkMap(ruleLength);
            // The gutter is measured in whole pixels, with the glyph height rounded half away from
            // zero; for example, 12.5 becomes 13.
            var gutter = new OcrColumnGutter(ink, (int)Math.Round(glyphHeight, MidpointRounding.AwayFromZero));
            if (gutter.SplitsPage)
            {
                // A page split into columns is read whole, because horizontal strips would cut
                // across both columns; the note records the gutter's coverage as a percentage.
                return new StripPlan(
                    Array.Empty<RowRange>(),
                    Array.Empty<int>(),
                    Format("columns (gutter over {0:0}% of the text)", gutter.Coverage * 100.0));
            }

            var minRun = MinBlankRun(glyphHeight);
            // The gutter's protected rows go to the cut search, and a cut may fall only in a blank
            // run of at least minRun rows.
            var cuts = OcrStripPlanner.StripCuts(ink, StripCount(_processorCount), gutter.ProtectedRows, minRun);
            if (cuts.Count == 0)
            {
                return new StripPlan(Array.Empty<RowRange>(), cuts, "no blank row to cut at");
            }

            // The strips span the full image height, split at the chosen cuts.
            var strips = OcrStripPlanner.Strips(image.Height, cuts);
            return new StripPlan(strips, cuts, null);
        }
        finally
        {
            // Layout time is added in the finally block, so it is counted even when planning
            // throws.
            run.LayoutSeconds += layoutClock.Elapsed.TotalSeconds;
        }
    }

    private async Task<string> ReadPlannedAsync(
        Image<Rgba32> image,
        StripPlan plan,
        TesseractOcrRun run,
        CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        // The strip count and cuts are reset first, so a single-pass read or a fallback whole-page
        // read reports one strip and no cuts.
        run.Strips = 1;
        run.Cuts = Array.Empty<int>();
        try
        {
            ct.ThrowIfCancellationRequested();
            // A single-pass plan reads the whole page once; a failure of that read surfaces to the
            // caller.
            if (plan.SinglePassReason is { } singlePassReason)
            {
                run.Path = TesseractOcrPath.SampledSingle;
                run.Note = singlePassReason;
                return await _runTesseract(
                    ImagePreprocessor.EncodePng(image), TesseractPass.Whole, ct).ConfigureAwait(false);
            }

            run.Path = TesseractOcrPath.SampledStrips;
            run.Note = "";
            try
            {
                // The strip counts are recorded only after every strip has been read successfully.
                var stripTsvs = await RunAllAsync(CropJobs(image, plan.Strips), ct).ConfigureAwait(false);
                run.Strips = plan.Strips.Count;
                run.Cuts = plan.Cuts;
                // Each strip's TSV is paired with its start row, in plan order, for the merge.
                return TesseractTsvMerge.Merge(stripTsvs.Zip(plan.Strips, (tsv, strip) => (tsv, strip.Start)));
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // A reading problem buys a different READ, never a caller failure:
                // Tesseract reads the whole page, and a failure of that surfaces.
                run.Path = TesseractOcrPath.StripsFailed;
                // The fallback whole-page read is not caught here, so its failure reaches the
                // caller.
                run.Note = $"strip failed: {ex.Message}";
                return await _runTesseract(
                    ImagePreprocessor.EncodePng(image), TesseractPass.Whole, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            // Read time is added rather than assigned, because a native plan read after a losing
            // upscale adds to the time already spent.
            run.ReadSeconds += clock.Elapsed.TotalSeconds;
        }
    }

    /// <summary>
    /// Reads the native and the upscaled whole page side by side. The native page is
    /// the control; upscaled confidence must strictly beat it, ties stay at native.
    /// </summary>
    private async Task<TesseractPageRead> ReadBothWholeAsync(
        Image<Rgba32> baseImage,
        Image<Rgba32> upscaled,
        double factor,
        string reason,
        TesseractOcrRun run,
        CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        run.Path = TesseractOcrPath.SampledSingle;
        run.Note = reason;
        try
        {
            ct.ThrowIfCancellationRequested();
            // The two pages are read concurrently, and the results keep job order: index 0 is
            // native and index 1 is upscaled.
            var whole = await RunAllAsync(new Func<CancellationToken, Task<string>>[]
            {
                token => _runTesseract(ImagePreprocessor.EncodePng(baseImage), TesseractPass.Whole, token),
                token => _runTesseract(ImagePreprocessor.EncodePng(upscaled), TesseractPass.Whole, token),
            }, ct).ConfigureAwait(false);
            if (KeepBetterPass(
                TsvParser.MeanConfidence(whole[0], null),
                TsvParser.MeanConfidence(whole[1], null)))
            {
                return new TesseractPageRead(whole[1], upscaled.Width, upscaled.Height, run) { Image = upscaled };
            }

            // The scale is reset because the caller set it to the factor before planning.
            run.Scale = 1.0;
            AddNote(run, Format("native kept over {0:0.00}x", factor));
            return new TesseractPageRead(whole[0], baseImage.Width, baseImage.Height, run) { Image = baseImage };
        }
        finally
        {
            run.ReadSeconds += clock.Elapsed.TotalSeconds;
        }
    }

    /// <summary>The merged sample TSV and, for a failed sample read, its failure
    /// reason.</summary>
    private async Task<(string? Tsv, string? Failure)> ReadSampleBandsAsync(
        Image<Rgba32> baseImage,
        IReadOnlyList<RowRange> bands,
        CancellationToken ct)
    {
        // Returning no TSV and no failure lets the caller's note read "no sample bands".
        if (bands.Count == 0)
        {
            return (null, null);
        }

        try
        {
            // The bands are read concurrently as parts and merged with their start rows, so the
            // sample TSV uses page rows, which the band filter on upscaled words relies on.
            var tsvs = await RunAllAsync(CropJobs(baseImage, bands), ct).ConfigureAwait(false);
            return (TesseractTsvMerge.Merge(tsvs.Zip(bands, (tsv, band) => (tsv, band.Start))), null);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Any band failure except cancellation becomes a reason string, so the caller falls
            // back to the two-pass read instead of failing.
            return (null, ex.Message);
        }
    }

    /// <summary>
    /// Crops every row range up front; each job encodes its own crop on whatever
    /// thread its request runs on, disposes it, and reads it as a part.
    /// </summary>
    private List<Func<CancellationToken, Task<string>>> CropJobs(
        Image<Rgba32> image, IReadOnlyList<RowRange> rows)
    {
        // All crops are made before any job runs; the crop of each range is made while the source
        // image is still certainly alive.
        var crops = new List<Image<Rgba32>>(rows.Count);
        try
        {
            foreach (var row in rows)
            {
                crops.Add(ImagePreprocessor.CropRows(image, row));
            }
        }
        catch
        {
            // When a crop fails partway, the crops already made are disposed before the exception
            // is rethrown.
            crops.ForEach(crop => crop.Dispose());
            throw;
        }

        // Each job owns its crop and disposes it right after encoding, before the OCR request, so
        // each strip holds only its PNG bytes while it is read.
        return crops.Select(crop => new Func<CancellationToken, Task<string>>(async token =>
        {
            byte[] strip;
            using (crop)
            {
                token.ThrowIfCancellationRequested();
                strip = ImagePreprocessor.EncodePng(crop);
            }

            // This second check skips the OCR request when a sibling job failed while this crop
            // was being encoded.
            token.ThrowIfCancellationRequested();
            return await _runTesseract(strip, TesseractPass.Part, token).ConfigureAwait(false);
        })).ToList();
    }

    internal static async Task<string[]> RunAllAsync(
        IReadOnlyList<Func<CancellationToken, Task<string>>> jobs,
        CancellationToken ct)
    {
        // The linked source lets any failing job stop the others, while still following the
        // caller's token; it is disposed only after every job has finished.
        using var stopOthers = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The jobs start on the thread pool with no token, so each one starts and observes
        // cancellation itself, and the results come back in job order.
        return await Task.WhenAll(jobs.Select(job => Task.Run(async () =>
            {
                try
                {
                    return await job(stopOthers.Token).ConfigureAwait(false);
                }
                catch
                {
                    // The first failure cancels the shared token, so the remaining jobs stop early
                    // instead of finishing reads whose results would be thrown away.
                    stopOthers.Cancel();
                    throw;
                }
            }, CancellationToken.None)))
        .ConfigureAwait(false);
    }
}
