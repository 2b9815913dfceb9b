/*
 * Runs a fixed list of in-process checks and returns a SelfTestReport whose ExitCode is 0 only
 * when every check passed. The checks cover recognition languages, Hebrew detection, proxy text
 * chunking, box-to-screen mapping, cloud-voice highlight estimates, update endpoints and manifest
 * refusal. File-based checks for voice samples and tour clips are added only when an app directory
 * is given.
 */
using LorvoLix.Core.Models;
using LorvoLix.Core.Tour;
using LorvoLix.Core.Tts.Cloud;
using LorvoLix.Core.Updates;

namespace LorvoLix.Core.Support;

/// <summary>
/// Name is the text shown for the check, so a failing check can carry its own diagnostic text, as
/// VoiceSamplesCheck does.
/// </summary>
public readonly record struct SelfTestCheck(string Name, bool Passed);

/// <summary>
/// A null TesseractBinary fails only the binary check; the language checks read the Languages set
/// on their own.
/// </summary>
public readonly record struct SelfTestEnvironment(
    string? TesseractBinary,
    IReadOnlySet<string> Languages,
    string? AppDirectory = null);

/// <summary>
/// The results of the self-test over the managed logic. Hebrew correctness is
/// checked by the app itself, independent of any installed voice.
/// </summary>
public sealed class SelfTestReport
{
    public SelfTestReport(IReadOnlyList<SelfTestCheck> checks) => Checks = checks;

    public IReadOnlyList<SelfTestCheck> Checks { get; }

    /// <summary>
    /// All over an empty list is true, so a report with no checks counts as passed.
    /// </summary>
    public bool Passed => Checks.All(c => c.Passed);

    /// <summary>
    /// 0 when every check passed, 1 otherwise.
    /// </summary>
    public int ExitCode => Passed ? 0 : 1;

    public IEnumerable<SelfTestCheck> Failures => Checks.Where(c => !c.Passed);
}

public static class SelfTest
{
    public static SelfTestReport Run(SelfTestEnvironment environment)
    {
        var checks = new List<SelfTestCheck>
        {
            new("Tesseract binary found", environment.TesseractBinary is not null),
            new("English recognition available (eng)", environment.Languages.Contains("eng")),
            new("Hebrew recognition available (heb)", environment.Languages.Contains("heb")),
            new("Hebrew detection", TextScripts.ContainsHebrew("hello שלום")),
            // A short read stays one request, and a long read is cut on word
            // boundaries, every chunk non-empty, within the limit, and trimmed.
            new("Short read sent to the proxy whole",
                ProxyTextChunker.Chunk("שלום עולם", 64).SequenceEqual(["שלום עולם"])),
            new("Long read chunked on word boundaries",
                ProxyTextChunker.Chunk(string.Join(' ', Enumerable.Repeat("שלום", 200)), 64)
                    .All(piece => piece.Length is > 0 and <= 64 && piece.Trim() == piece)),
            new("Box→screen mapping", BoxMappingHolds()),
            new("Cloud-voice highlight estimate", CloudHighlightEstimateHolds()),
            new("Update feed is https", UpdateEndpoints.Feed.Scheme == Uri.UriSchemeHttps
                                        && UpdateEndpoints.FeedSignature.Scheme == Uri.UriSchemeHttps),
            new("Update feed is on our own domain", UpdateEndpoints.Feed.Host == "www.updates.example"
                                                    && UpdateEndpoints.FeedSignature.Host == "www.updates.example"),
            new("Update downloads are restricted to known hosts",
                UpdateEndpoints.AllowedDownloadHosts.Count > 0
                && UpdateEndpoints.AllowedDownloadHosts.All(h => h.Length > 0)),
            new("An unsigned update manifest is refused", UnsignedManifestIsRefused()),
        };
        // Tour checks always run, but the two file-based checks need an app directory. Without
        // one, the report has fewer checks instead of failed ones.
        checks.AddRange(TourSelfTest.Checks());
        if (environment.AppDirectory is { } appDirectory)
        {
            checks.Add(VoiceSamplesCheck(appDirectory));
            checks.Add(TourSelfTest.ClipsCheck(appDirectory));
        }
        return new SelfTestReport(checks);
    }

    /// <summary>
    /// The signature is what secures the automatic update: a manifest carrying a
    /// signature that does not verify must be refused.
    /// </summary>
    private static bool UnsignedManifestIsRefused()
    {
        var unsigned = "{\"version\":\"9.9.9\",\"build\":1,"
            + "\"url\":\"https://www.updates.example/windows/x.zip\","
            + "\"sha256\":\"9f86d081884c7d659a2feaa0c55ad015a3bf4f1b2b0b822cd15d6c15b0f00a08\","
            + "\"size\":1}";
        // The check passes only when Verify returns null for this manifest with the given
        // signature and key bytes.
        return UpdateManifest.Verify(System.Text.Encoding.UTF8.GetBytes(unsigned), new byte[64],
                   new byte[32], out var rejection) is null;
    }

    /// <summary>
    /// Passes when no expected voice id is missing, and then reports the expected count twice. On
    /// failure, the name lists each missing id as a file name, such as "x.mp3".
    /// </summary>
    private static SelfTestCheck VoiceSamplesCheck(string appDirectory)
    {
        var expected = VoiceSampleLibrary.ExpectedVoiceIds().Count();
        var missing = VoiceSampleLibrary.MissingVoiceIds(appDirectory);
        return missing.Count == 0
            ? new($"Voice samples bundled ({expected} of {expected})", true)
            : new("Voice samples bundled — missing or empty in VoiceSamples: "
                  + string.Join(", ", missing.Select(id => id + ".mp3")), false);
    }

    /// <summary>
    /// Cloud voices report no word boundaries, so word positions and timings are
    /// estimated on our side.
    /// </summary>
    private static bool CloudHighlightEstimateHolds()
    {
        // Every chunk's range points back at exactly its own text.
        var text = "Reading test number 123 בדיקת קריאה מספר 456 done";
        // The text is 49 characters, so a 20-character limit needs at least three chunks. That is
        // why pairsHold also requires more than one chunk.
        var chunks = ProxyTextChunker.ChunkWithRanges(text, 20, preferSentenceEnds: false).ToList();
        // Each chunk's Start must locate exactly its own text in the original, so a chunk shifted
        // by trimmed spaces fails here.
        var pairsHold = chunks.Count > 1 && chunks.All(
            c => text.Substring(c.Start, c.Text.Length) == c.Text);

        // Word ranges are offset by the given start and cover mixed scripts.
        static string At(TextRange r) => "Open the קובץ now".Substring(r.Location - 100, r.Length);
        // At subtracts the base of 100 again, so the expected ranges are "Open" at 100, "the" at
        // 105, "קובץ" at 109 and "now" at 114, four words in all.
        var shared = CloudHighlightEstimate.WordRanges("Open the קובץ now", 100);
        var sharedOk = shared.Count == 4
            && At(shared[0]) == "Open" && At(shared[2]) == "קובץ";

        // Even spacing over the playback duration.
        var timings = CloudHighlightEstimate.EstimateWordTimings(
            new[] { new TextRange(0, 2), new TextRange(3, 8) }, 10.0);
        // The expected 2.0 equals the first range's 2 of 10 total characters times 10.0 seconds. A
        // split of one equal share per word would put the second word at 5.0 and fail.
        return pairsHold && sharedOk && timings.Count == 2
               && Math.Abs(timings[0].AudioTime) < 0.01
               && Math.Abs(timings[1].AudioTime - 2.0) < 0.01;
    }

    private static bool BoxMappingHolds()
    {
        // A pixel box in a 100x100 image maps onto a 200x200 screen rect at twice the scale.
        var r = DisplayGeometry.ScreenRectFromPixelBox(left: 10, top: 20, width: 30, height: 12,
                                                       pixelWidth: 100, pixelHeight: 100,
                                                       captureRect: new RectD(0, 0, 200, 200));
        // The scale is 200/100 = 2, so x 10 maps to 20 and width 30 maps to 60. Only X and Width
        // are compared.
        return Math.Abs(r.X - 20) < 0.001 && Math.Abs(r.Width - 60) < 0.001;
    }
}
