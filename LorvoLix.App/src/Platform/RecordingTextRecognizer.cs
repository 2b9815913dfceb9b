/*
 * Writes what each read recognized into the Last Read log: the captured picture, the engine, the
 * size of the capture, how many words came back and the text itself, or the failure. The
 * recognizer it wraps does the reading; the result and any exception pass through unchanged. The
 * log itself decides whether it keeps anything, from the user's setting.
 */
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Models;

namespace LorvoLix.App.Platform;

/// <summary>Notes every recognition in the Last Read log.</summary>
public sealed class RecordingTextRecognizer : ITextRecognizer
{
    private readonly ITextRecognizer _inner;

    public RecordingTextRecognizer(ITextRecognizer inner) => _inner = inner;

    public string EngineName => _inner.EngineName;

    public async Task<RecognizedText> RecognizeAsync(CaptureResult capture, CancellationToken ct = default)
    {
        var size = $"{capture.PixelSize.Width}x{capture.PixelSize.Height} px on display {capture.DisplayId}";
        ReadDiagnostics.Picture(capture.PngBytes);
        try
        {
            var recognized = await _inner.RecognizeAsync(capture, ct).ConfigureAwait(false);
            ReadDiagnostics.Note($"recognized by {_inner.EngineName} from {size}: "
                + $"{recognized.Words.Count} words, {recognized.Text.Length} characters\n{recognized.Text}");
            return recognized;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ReadDiagnostics.Note($"recognition by {_inner.EngineName} from {size} failed: {ex.GetType().Name}: {ex.Message}");
            throw;
        }
    }
}
