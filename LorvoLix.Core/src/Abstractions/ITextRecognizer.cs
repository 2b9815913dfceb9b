/*
 * Defines the contract every text recognizer meets: a display name, and one call that turns a
 * captured image into text with a screen rectangle for each word. A recognizer that reads nothing
 * throws OcrException with kind NoText rather than returning empty text, and any other failure
 * surfaces as its own exception for the caller to describe.
 */
using LorvoLix.Core.Models;

namespace LorvoLix.Core.Abstractions;

/// <summary>
/// Recognizes the text of a captured screen region: Tesseract on the device, the cloud engine
/// through the proxy, or a chain of them.
/// </summary>
public interface ITextRecognizer
{
    /// <summary>The engine's name as the diagnostics and the settings show it.</summary>
    string EngineName { get; }

    /// <summary>
    /// Reads the capture's text. The words' rectangles are in the capture's screen DIPs.
    /// </summary>
    Task<RecognizedText> RecognizeAsync(CaptureResult capture, CancellationToken ct = default);
}
