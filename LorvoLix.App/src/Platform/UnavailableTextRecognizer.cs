/*
 * The text recognizer that cannot read: the one the app holds before the real one is composed at
 * start-up, and the on-device engine's place when Tesseract with Hebrew and English is not
 * installed. Every read fails with OcrException of kind EngineUnavailable, so a chain around it
 * moves on to its next engine and a read on its own gets the reinstall advice.
 */
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Models;

namespace LorvoLix.App.Platform;

/// <summary>A recognizer with no engine behind it.</summary>
public sealed class UnavailableTextRecognizer : ITextRecognizer
{
    public string EngineName => "none";

    public Task<RecognizedText> RecognizeAsync(CaptureResult capture, CancellationToken ct = default) =>
        Task.FromException<RecognizedText>(
            new OcrException("No text recognition engine is available.", OcrFailure.EngineUnavailable));
}
