/*
 * Runs a capture through the proxy client and turns the reply into a RecognizedText. A blank
 * transcript throws OcrException.NoText before the read probe records a cloud read, so only
 * non-empty reads are recorded. When words arrive, Locate rebuilds the transcript from them and
 * maps each word's pixel rectangle to screen coordinates. Otherwise, or when that result is empty,
 * the proxy's own transcript is returned without words.
 */
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Models;
using LorvoLix.Core.Telemetry;

namespace LorvoLix.Core.Ocr.Cloud;

/// <summary>
/// The cloud <see cref="ICloudTextRecognizer"/>: the proxy is the transport and its engine the
/// recognizer.
///
/// <para>An empty transcript from the proxy throws <see cref="OcrException"/> so "no text" is
/// unambiguous to the caller. Proxy failures propagate as their own <see cref="ProxyException"/>
/// (insufficient credits, provider error, auth) with their messages intact.</para>
/// </summary>
public sealed class ProxyOcrRecognizer : ICloudTextRecognizer
{
    private readonly ProxyOcrClient _client;

    public ProxyOcrRecognizer(ProxyOcrClient client) => _client = client;

    public string EngineName => "Premium OCR (cloud)";

    public async Task<RecognizedText> RecognizeAsync(CaptureResult capture, CancellationToken ct = default)
    {
        var result = await _client.RecognizeWithWordsAsync(capture.PngBytes, ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(result.Text)) throw OcrException.NoText;
        OcrReadProbe.Current?.Recorded(OcrEngineToken.Cloud, null);

        // The geometry, when the engine returned it: the reading order is then the page's,
        // built from the located words. No usable geometry → the transcript as a plain
        // word-less result.
        if (result.Words.Count > 0)
        {
            var located = Locate(result.Words, capture.PixelSize, capture.ScreenRect);
            // When Locate's result counts as empty, for instance because every word stripped down
            // to nothing, the proxy's transcript is used instead.
            if (located is not null && !located.IsEmpty) return located;
        }
        return new RecognizedText(result.Text, Array.Empty<Word>());
    }

    /// <summary>Builds the page's reading order out of the engine's words: the transcript is each
    /// word's text joined with a space inside its <b>line</b> and a newline between lines. Each
    /// word's character range is the span of its own text, its rectangle the engine's own, mapped
    /// through <see cref="CloudWordGeometry"/>.</summary>
    public static RecognizedText? Locate(IReadOnlyList<ProxyOcrWord> words, PixelSize pixelSize, RectD captureRect)
    {
        var sb = new System.Text.StringBuilder();
        var mapped = new List<Word>(words.Count);
        string? currentLine = null;
        foreach (var entry in words)
        {
            // The directional controls are removed before the transcript assembles and before
            // the words locate, so every consumer sees plain text.
            var word = TsvParser.StripBidiControls(entry.Text);
            if (word.Length == 0) continue;   // nothing to read, nothing to locate
            // The separator goes before every word except the first and is chosen by comparing
            // line ids: words on lines "1", "1", "2" give "a b\nc". A line change is detected only
            // between neighbours, so a line id that reappears later starts a new line again.
            if (currentLine is not null) sb.Append(currentLine == entry.Line ? ' ' : '\n');
            currentLine = entry.Line;
            // The location is taken after the separator, so the range covers only the word: in "a
            // b", b gets location 2 and length 1.
            var location = sb.Length;
            sb.Append(word);
            // Coordinates are rounded to whole pixels before mapping, using banker's rounding:
            // 10.5 becomes 10 and 11.5 becomes 12.
            var rect = CloudWordGeometry.ScreenRect(
                (int)Math.Round(entry.X), (int)Math.Round(entry.Y), (int)Math.Round(entry.Width), (int)Math.Round(entry.Height),
                pixelSize.Width, pixelSize.Height, captureRect);
            mapped.Add(new Word(word, new TextRange(location, word.Length), rect));
        }
        return new RecognizedText(sb.ToString(), mapped);
    }
}
