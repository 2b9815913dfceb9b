namespace LorvoLix.Core.Abstractions;

/// <summary>
/// How OCR can fail, decided once where the recognizer is run. A language whose trained
/// data is missing is not the same as a blank image, and the caller's message depends on
/// which it is.
/// </summary>
public enum OcrFailure
{
    // Nothing came back and there is no reason to suppose otherwise.
    Failed,

    // The recognizer ran and read nothing.
    NoText,

    // The recognizer could not start at all.
    EngineUnavailable,

    // The recognizer ran, but has no trained-data file for Hebrew.
    HebrewUnavailable,

    // The names the telemetry and the reader's messages use for the same kinds: a bundle whose
    // Hebrew data is missing, or a reading that cannot be had, is HebrewUnavailable; a
    // recognizer that could not start is EngineUnavailable.
    BundleMissing = HebrewUnavailable,
    Unavailable = HebrewUnavailable,
    RecognizerUnavailable = EngineUnavailable,
    RecognitionFailed = EngineUnavailable,
}
