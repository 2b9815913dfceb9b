/*
 * Runs the Tesseract command line on a capture's PNG and turns its TSV into spoken text with a
 * screen rectangle for each word. A page reader drives one or more engine passes, and an optional
 * Latin repair then reads a sheet of suspect crops once as Hebrew and once as English and rewrites
 * the TSV. TsvParser builds the final text, and an empty result is thrown as NoText. When a read
 * was divided into strips, TesseractTsvMerge rejoins the strips into one TSV, offsetting block
 * numbers and tops so lines from different strips never share a key.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Diagnostics;
using System.Globalization;
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Models;
using LorvoLix.Core.Telemetry;
using LorvoLix.Core.Support;

namespace LorvoLix.Core.Ocr;

/// <summary>
/// Local OCR with the Tesseract command-line engine.
///
/// The engine is one exe plus the trained data it was built against. <see cref="DetectAsync"/>
/// finds both, and returns nothing unless Hebrew and English trained data are available.
/// </summary>
public sealed class TesseractTextRecognizer : ITextRecognizer
{
    /// <summary>
    /// OpenMP's thread limit, which the child process inherits.
    /// </summary>
    private const string ThreadLimitVariable = "OMP_THREAD_LIMIT";

    /// <summary>
    /// What a part pass runs under: one OpenMP thread.
    /// One shared instance: the read-only dictionary cannot be changed through it, so two
    /// part passes cannot disagree about what they ran under.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> PartEnvironment =
        new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(
            new Dictionary<string, string> { [ThreadLimitVariable] = "1" });

    private readonly string _binary;
    private readonly string? _tessdataDir;
    private readonly string _languages;
    /// <summary>
    /// Built in the public constructor around RunTesseractAsync, so every page pass uses this
    /// instance's binary, trained data and language list.
    /// </summary>
    private readonly TesseractPageReader _pageReader;
    /// <summary>
    /// Called only for runs whose path is not Small, through Report, which swallows anything the
    /// callback throws.
    /// </summary>
    private readonly Action<TesseractOcrRun>? _onLargeRead;
    /// <summary>
    /// Null turns the Latin repair off entirely, and then no repair record is produced, not even an
    /// empty one.
    /// </summary>
    private readonly Func<byte[], string, CancellationToken, Task<string>>? _readSheet;

    public string EngineName => "Tesseract (heb+eng)";

    /// <summary>
    /// Hebrew and English in one pass by default.
    /// </summary>
    public TesseractTextRecognizer(
        string binary,
        string? tessdataDir,
        string languages = "heb+eng",
        Action<TesseractOcrRun>? onLargeRead = null,
        bool repairsLatinNoise = true)
    {
        _binary = binary;
        _tessdataDir = tessdataDir;
        _languages = languages;
        _onLargeRead = onLargeRead;
        // The page reader needs the pass kind so that RunAsync can choose each child's
        // environment.
        _pageReader = new TesseractPageReader(RunTesseractAsync);
        _readSheet = repairsLatinNoise ? ReadSheetAsync : null;
    }

    internal TesseractTextRecognizer(
        TesseractPageReader pageReader,
        Action<TesseractOcrRun>? onLargeRead,
        Func<byte[], string, CancellationToken, Task<string>>? readSheet = null)
    {
        // The engine is reached only through the supplied reader and sheet function, because
        // neither RunTesseractAsync nor ReadSheetAsync is wired in here, so the empty binary path
        // is never run.
        _binary = "";
        _tessdataDir = null;
        _languages = "heb+eng";
        _pageReader = pageReader;
        _onLargeRead = onLargeRead;
        _readSheet = readSheet;
    }

    /// <summary>
    /// The binary path and the matching trained data, or nothing. The language
    /// list comes from the binary itself, not a directory listing.
    /// </summary>
    public static async Task<TesseractTextRecognizer?> DetectAsync(
        string? appDir = null,
        Action<TesseractOcrRun>? onLargeRead = null,
        bool repairsLatinNoise = true)
    {
        var binary = TesseractLocator.BinaryPath(appDir);
        if (binary is null)
        {
            return null;
        }
        var tessdata = TesseractLocator.TessdataDir(binary, appDir);
        // The languages are asked of the binary together with the trained-data directory it will
        // actually be given, so the check matches what a real run can load.
        var langs = await TesseractLocator.AvailableLanguagesAsync(binary, tessdata)
            .ConfigureAwait(false);
        // Both scripts are required because the recognizer always reads heb+eng, and the Latin
        // repair reads each of them alone.
        if (!langs.Contains("heb") || !langs.Contains("eng"))
        {
            return null;
        }
        return new TesseractTextRecognizer(binary, tessdata,
            "heb+eng", onLargeRead, repairsLatinNoise);
    }

    public async Task<RecognizedText> RecognizeAsync(
        CaptureResult capture, CancellationToken ct = default) =>
        (await RecognizeReportingRunAsync(capture, forceLegacy: false, ct)
            .ConfigureAwait(false)).Recognized;

    /// <summary>
    /// Recognizes the capture and also returns how the read was run.
    /// </summary>
    public async Task<(RecognizedText Recognized, TesseractOcrRun Run)> RecognizeReportingRunAsync(
        CaptureResult capture, bool forceLegacy, CancellationToken ct = default)
    {
        var (recognized, run, _, _) = await PerformAsync(capture, forceLegacy, ct)
            .ConfigureAwait(false);
        return (recognized, run);
    }

    /// <summary>
    /// Recognizes the capture and also returns the Latin repair's record and the seconds
    /// the repair took.
    /// </summary>
    public async Task<(RecognizedText Recognized, OcrLatinRepairRecord? Repair, double RepairSeconds)>
        RecognizeReportingRepairAsync(CaptureResult capture, CancellationToken ct = default)
    {
        var (recognized, _, repair, seconds) = await PerformAsync(
            capture, forceLegacy: false, ct).ConfigureAwait(false);
        return (recognized, repair, seconds);
    }

    /// <param name="forceLegacy">
    /// Passed on to <see cref="TesseractPageReader.ReadAsync"/>.
    /// </param>
    private async Task<(RecognizedText Recognized, TesseractOcrRun Run,
        OcrLatinRepairRecord? Repair, double RepairSeconds)>
        PerformAsync(CaptureResult capture, bool forceLegacy, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(capture);
        // The read is disposed when this method returns, after the repair has cut its crops from
        // read.Image.
        using var read = await _pageReader.ReadAsync(
            capture.PngBytes, forceLegacy, ct).ConfigureAwait(false);

        // The clock also runs when the repair is off, and then it reports close to zero seconds.
        var clock = Stopwatch.StartNew();
        var repaired = _readSheet is null
            ? null
            : await RepairLatinNoiseAsync(read, capture, ct).ConfigureAwait(false);
        var repairSeconds = clock.Elapsed.TotalSeconds;

        // The repaired TSV wins whenever the repair returned one, including the Hebrew-page case
        // where nothing was changed.
        var tsv = repaired?.Tsv ?? read.Tsv;
        var recognized = TsvParser.Parse(
            tsv, capture.ScreenRect, read.PixelWidth, read.PixelHeight);
        if (recognized.IsEmpty)
        {
            // Thrown before the probe and Report run, so a page with no speakable words records
            // nothing.
            throw OcrException.NoText;
        }
        // Measured off the engine's own TSV, before any repair. Only reported when the
        // parse succeeded: NoText is not a measurement of the engine.
        OcrReadProbe.Current?.Recorded(OcrEngineToken.Tesseract,
            TsvParser.KeptMeanConfidence(read.Tsv), repaired?.Record);
        // A small capture's read is not reported; only the large-capture paths and a forced
        // legacy read are.
        if (read.Run.Path is not TesseractOcrPath.Small)
        {
            Report(read.Run);
        }
        return (recognized, read.Run, repaired?.Record, repairSeconds);
    }

    /// <summary>
    /// The page was read as Hebrew and something Latin still came out.
    /// One sheet of crops is read once per language, and each candidate is decided from
    /// both readings.
    /// </summary>
    private async Task<(string Tsv, OcrLatinRepairRecord? Record)?> RepairLatinNoiseAsync(
        TesseractPageRead read, CaptureResult capture, CancellationToken ct)
    {
        try
        {
            var layout = read.Image;
            var engine = _readSheet;
            if (layout is null || engine is null)
            {
                return null;
            }

            // The plan is built in the page's pixel space, so each candidate's crop can be cut
            // directly from the read image.
            var plan = OcrLatinNoiseRepair.PlanRepair(read.Tsv, read.PixelWidth, read.PixelHeight);
            if (plan.Candidates.Count == 0)
            {
                // Nothing to repair: a Hebrew page still gets a record, with nothing repaired.
                return OcrLatinNoiseRepair.IsHebrewMajority(read.Tsv)
                    ? (read.Tsv, new OcrLatinRepairRecord(null, 0)) : null;
            }

            // The pieces are kept in candidate order, and the per-candidate readings below are
            // matched to them by that same index.
            var pieces = plan.Candidates.Select(candidate => GrayCrop.Cut(layout, candidate.Crop))
                .ToList();
            var sheet = OcrCropSheet.Build(pieces);
            if (sheet is null)
            {
                return null;
            }

            // One subprocess per script, in parallel.
            var png = sheet.EncodePng();
            // Index 0 holds the Hebrew reading and index 1 the English one, in the order of this
            // array.
            var read2 = await TesseractPageReader.RunAllAsync(new Func<CancellationToken, Task<string>>[]
            {
                token => engine(png, "heb", token),
                token => engine(png, "eng", token),
            }, ct).ConfigureAwait(false);

            var hebrew = sheet.Readings(read2[0]);
            var english = sheet.Readings(read2[1]);
            // Candidate i is decided from hebrew[i] and english[i], so the sheet must give back
            // exactly one reading per piece, in the order the pieces were given.
            var decisions = plan.Candidates.Select((candidate, i) =>
                OcrLatinNoiseRepair.Decide(candidate, hebrew[i], english[i])).ToList();

            var (tsv, report) = OcrLatinNoiseRepair.Rewrite(read.Tsv, plan, decisions);
            // The text statistics come from parsing the unrepaired TSV, and they are only computed
            // when at least one candidate was actually rewritten.
            OcrTextStats? stats = report.Repaired > 0
                ? OcrNoiseClassifier.Stats(TsvParser.Parse(
                    read.Tsv, capture.ScreenRect, read.PixelWidth, read.PixelHeight).Text)
                : null;
            return (tsv, new OcrLatinRepairRecord(stats, report.RepairedNoise));
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>
    /// The record is a measurement, and a measurement that throws must not change
    /// whether the user hears the text.
    /// </summary>
    private void Report(TesseractOcrRun run)
    {
        try
        {
            _onLargeRead?.Invoke(run);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The environment a pass runs under — null unless it is a part pass and no thread
    /// limit is inherited, which keeps the machine's own concurrency.
    /// </summary>
    public static IReadOnlyDictionary<string, string>? EnvironmentFor(TesseractPass pass)
        => EnvironmentFor(pass, Environment.GetEnvironmentVariable(ThreadLimitVariable));

    /// <summary>
    /// The same, with the inherited limit given directly.
    /// </summary>
    internal static IReadOnlyDictionary<string, string>? EnvironmentFor(
        TesseractPass pass, string? inheritedLimit)
        => pass is TesseractPass.Part && string.IsNullOrEmpty(inheritedLimit)
            ? PartEnvironment : null;

    /// <summary>
    /// The LSTM engine only (<c>--oem 1</c>).
    /// </summary>
    private static readonly string[] OemLstmOnly = ["--oem", "1"];

    /// <param name="psm">
    /// Page segmentation mode: 3 for a whole page, 6 for a uniform block of text.
    /// </param>
    public static IReadOnlyList<string> BuildArguments(
        string? tessdataDir, string languages, int psm = 3)
    {
        var args = new List<string>
        {
            "stdin",
            "stdout",
        };
        // With no directory given, the --tessdata-dir flag is left out entirely.
        if (tessdataDir is not null)
        {
            args.Add("--tessdata-dir");
            args.Add(tessdataDir);
        }

        args.Add("-l");
        args.Add(languages);
        args.AddRange(OemLstmOnly);
        args.Add("--psm");
        // The psm is formatted with the invariant culture, so the argument is always plain ASCII
        // digits.
        args.Add(psm.ToString(CultureInfo.InvariantCulture));
        args.Add("tsv");
        return args;
    }

    /// <summary>
    /// Page passes use this instance's full language list at psm 3.
    /// </summary>
    private Task<string> RunTesseractAsync(
        byte[] png, TesseractPass pass, CancellationToken ct) =>
        RunAsync(BuildArguments(_tessdataDir, _languages), png, pass, ct);

    /// <summary>
    /// PSM 6, a uniform block of text, and one language.
    /// </summary>
    private Task<string> ReadSheetAsync(byte[] png, string language, CancellationToken ct) =>
        RunAsync(BuildArguments(_tessdataDir, language, psm: 6), png, TesseractPass.Part, ct);

    /// <summary>
    /// A non-zero exit becomes an OcrException of kind Failed, whose message is the engine's stderr
    /// or, when stderr is empty, "exit N". On success only stdout is returned.
    /// </summary>
    private async Task<string> RunAsync(
        IReadOnlyList<string> args, byte[] png, TesseractPass pass, CancellationToken ct)
    {
        var result = await ProcessRunner.RunAsync(
            _binary, args, png, ct, EnvironmentFor(pass)).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            var err = result.StdErrText;
            throw new OcrException(
                $"tesseract: {(err.Length > 0 ? err : $"exit {result.ExitCode}")}",
                OcrFailure.Failed);
        }
        return result.StdOutText;
    }
}

/// <summary>
/// Merging the TSV blocks of a divided read back into one document, as though Tesseract
/// had seen the page whole.
///
/// A pass numbers its blocks from one, so after a merge one strip's blocks would collide
/// with another strip's — and <see cref="TsvParser.Parse"/> keys lines by block, paragraph
/// and line number, so colliding numbers would join words from different strips. Each
/// strip's block numbers are offset by a multiple of <see cref="BlockStride"/>.
/// </summary>
public static class TesseractTsvMerge
{
    /// <summary>
    /// One strip's block numbers all fall below this. If a layout ever needed
    /// more, blocks in different strips would compare equal.
    /// </summary>
    public const int BlockStride = 10_000;

    /// <param name="strips">
    /// Each pass's TSV, with the strip's distance from the top of the whole page.
    /// </param>
    /// <remarks>
    /// Only the block number and the top coordinate change: the confidences, the text, and
    /// every other column are kept as they are.
    /// </remarks>
    public static string Merge(IEnumerable<(string Tsv, int OffsetY)> strips)
    {
        ArgumentNullException.ThrowIfNull(strips);

        var rows = new List<string>();
        var wroteHeading = false;
        var block = 0;
        foreach (var (tsv, offsetY) in strips)
        {
            // Empty lines are dropped here, so the merged output never contains blank rows.
            foreach (var line in tsv.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                var fields = line.Split('\t');
                // Rows that are not word data pass through as they are; of the column-name
                // headings, only the first is kept.
                if (fields.Length < 12 ||
                    !int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var nativeBlock) ||
                    !int.TryParse(fields[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out var top))
                {
                    // A column-name row is any row whose first field is "level". Repeats after the
                    // first are dropped, but every other row that is not word data is kept, in
                    // strip order.
                    var heading = fields.Length > 0 && fields[0] == "level";
                    if (!heading || !wroteHeading)
                    {
                        rows.Add(line);
                    }
                    wroteHeading |= heading;
                    continue;
                }

                // Fields 2 and 7 are rewritten only after both have parsed, so a row is either
                // fully shifted or passed through untouched.
                fields[2] = ((block * BlockStride) + nativeBlock).ToString(CultureInfo.InvariantCulture);
                fields[7] = (top + offsetY).ToString(CultureInfo.InvariantCulture);
                rows.Add(string.Join('\t', fields));
            }
            block++;
        }
        return string.Join('\n', rows);
    }
}

/// <summary>
/// Tesseract's TSV output (page → … → word rows with a confidence column), assembled into
/// document text and per-word screen rectangles. Pure, so it tests without the binary;
/// <see cref="TesseractTextRecognizer.RecognizeAsync"/> supplies the real page.
/// </summary>
public static class TsvParser
{
    /// <summary>
    /// Words are appended in TSV order, and each word's TextRange points into the final string. For
    /// example, words with keys 1.1.1, 1.1.1 and 1.1.2 produce "a b\nc".
    /// </summary>
    public static RecognizedText Parse(
        string tsv, RectD captureRect, int pixelWidth, int pixelHeight)
    {
        var buffer = new System.Text.StringBuilder();
        var words = new List<Word>();
        string? lastLine = null;
        // Blank lines are skipped without splitting, because a trailing newline leaves an empty
        // last element.
        foreach (var line in tsv.Split('\n'))
        {
            if (line.Length == 0)
            {
                continue;
            }
            var fields = line.Split('\t');
            // Columns: 0 level, 2 block, 3 paragraph, 4 line, 6 left, 7 top, 8 width,
            // 9 height, 10 conf, 11 text. Level 5 is a word; anything below the confidence
            // floor or showing no character that speaks is not a word at all.
            // Bidi controls are stripped per word.
            if (fields.Length < 12 ||
                fields[0] != "5" ||
                !TryDouble(fields[10], out var conf) ||
                conf < MinConfidence)
            {
                continue;
            }
            // Bidi controls are removed before the emptiness and speakability tests, so a token
            // made only of direction marks is dropped.
            var text = StripBidiControls(fields[11]).Trim();
            if (text.Length == 0 || !IsWorthSpeaking(text))
            {
                continue;
            }
            // A word whose box does not parse is dropped whole, and it takes no part in the
            // line-break decision.
            if (!(int.TryParse(fields[6], out var left) && int.TryParse(fields[7], out var top) &&
                  int.TryParse(fields[8], out var width) && int.TryParse(fields[9], out var height)))
            {
                continue;
            }

            // A newline at each line change, a space between words of one line.
            var lineKey = $"{fields[2]}.{fields[3]}.{fields[4]}";
            if (lastLine is not null)
            {
                buffer.Append(lineKey == lastLine ? ' ' : '\n');
            }
            lastLine = lineKey;

            var start = buffer.Length;
            buffer.Append(text);

            var range = new TextRange(start, text.Length);
            // The box is given in TSV pixels of a pixelWidth × pixelHeight image and mapped into
            // captureRect.
            var rect = DisplayGeometry.ScreenRectFromPixelBox(
                left, top, width, height, pixelWidth, pixelHeight, captureRect);
            words.Add(new Word(text, range, rect));
        }
        return new RecognizedText(buffer.ToString(), words);
    }

    /// <summary>
    /// Mean word confidence (0–100) over the words a selection reports, or null when it
    /// reports none. <paramref name="includeBox"/> receives a word's top and height in TSV
    /// pixel coordinates, so a caller can restrict the mean to part of the page.
    /// </summary>
    /// <remarks>
    /// The word floor is not applied: every word with a non-negative confidence counts.
    /// </remarks>
    public static double? MeanConfidence(
        string tsv, Func<int, int, bool>? includeBox = null)
    {
        double total = 0;
        var count = 0;
        foreach (var line in tsv.Split('\n'))
        {
            var fields = line.Split('\t');
            if (fields.Length < 12 || fields[0] != "5")
            {
                continue;
            }
            // Unlike KeptMeanConfidence, the text is not stripped of bidi controls, so a word that
            // is only a direction mark still counts here.
            if (!TryDouble(fields[10], out var conf) || conf < 0 ||
                fields[11].Trim().Length == 0)
            {
                continue;
            }
            if (includeBox is not null &&
                (!int.TryParse(fields[7], out var top) ||
                 !int.TryParse(fields[9], out var height) ||
                 !includeBox(top, height)))
            {
                continue;
            }
            total += conf;
            count++;
        }
        return count == 0 ? null : total / count;
    }

    /// <summary>
    /// Word confidence floor (0–100) below which a word is not kept.
    /// </summary>
    private const double MinConfidence = 30;

    /// <summary>
    /// The mean confidence of the words that clear the floor and carry text once bidi
    /// controls are removed, or null when there are none.
    /// </summary>
    public static double? KeptMeanConfidence(string tsv)
    {
        double total = 0;
        var count = 0;
        foreach (var line in tsv.Split('\n'))
        {
            var fields = line.Split('\t');
            if (fields.Length < 12 || fields[0] != "5" ||
                StripBidiControls(fields[11]).Trim().Length == 0 ||
                !TryDouble(fields[10], out var conf) ||
                conf < MinConfidence)
            {
                continue;
            }
            total += conf;
            count++;
        }
        return count == 0 ? null : total / count;
    }

    /// <summary>
    /// The median height, in pixels, of this page's words.
    /// </summary>
    /// <remarks>
    /// Read off the words the page actually has rather than a constant. Words below the
    /// confidence floor or without text are not counted.
    /// </remarks>
    public static double? MedianGlyphHeight(string tsv)
    {
        var heights = new List<double>();
        foreach (var line in tsv.Split('\n'))
        {
            var fields = line.Split('\t');
            if (fields.Length < 12 || fields[0] != "5")
            {
                continue;
            }
            // A height that does not parse drops the word rather than counting it as zero.
            if (!TryDouble(fields[10], out var conf) || conf < MinConfidence ||
                fields[11].Trim().Length == 0 ||
                !TryDouble(fields[9], out var height))
            {
                continue;
            }
            heights.Add(height);
        }
        if (heights.Count == 0)
        {
            return null;
        }
        heights.Sort();
        return heights[heights.Count / 2];
    }

    /// <summary>True when the token carries at least one character that speaks.</summary>
    public static bool IsWorthSpeaking(string token)
    {
        var letters = 0;
        var digits = 0;
        foreach (var ch in token)
        {
            if (char.IsLetter(ch))
            {
                letters++;
            }
            else if (char.IsDigit(ch))
            {
                digits++;
            }
        }
        return letters > 0 || digits > 0;
    }

    /// <summary>
    /// Removes the bidirectional control characters: LRM, RLM, and the directional
    /// embeddings, overrides and isolates.
    /// </summary>
    public static string StripBidiControls(string text)
    {
        var buffer = new System.Text.StringBuilder(text.Length);
        foreach (var ch in text)
        {
            // U+200E and U+200F are LRM and RLM, U+202A to U+202E are the embeddings, pop and
            // overrides, and U+2066 to U+2069 are the isolates. Every other character is kept in
            // order.
            var isControl = ch is '\u200E' or '\u200F' or
                (>= '\u202A' and <= '\u202E') or
                (>= '\u2066' and <= '\u2069');
            if (!isControl)
            {
                buffer.Append(ch);
            }
        }
        return buffer.ToString();
    }

    /// <summary>
    /// The invariant culture makes "87.5" parse the same whatever the machine's locale is.
    /// </summary>
    private static bool TryDouble(string s, out double d) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
}
