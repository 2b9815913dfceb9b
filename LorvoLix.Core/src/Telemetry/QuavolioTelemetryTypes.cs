/*
 * Gives the coarse, content-free values that telemetry carries: why a read ended, which OCR engine
 * was chosen, whether a fallback was hit, and how an upload failed.
 */
namespace LorvoLix.Core.Telemetry;

/// <summary>
/// Why a read ended. Only coarse, content-free reasons.
/// </summary>
public enum ReadEndReason
{
    Stopped,
    Superseded,
    Permission,
    CaptureError,
    NoText,
    OcrError,
    TranslateError,
    SpeechError,
}

/// <summary>
/// Which OCR backend was resolved for a launch.
/// </summary>
public enum OcrEngineToken
{
    Tesseract,
    Cloud,
}

/// <summary>
/// Whether a launch hit a local or cloud OCR fallback.
/// </summary>
public enum OcrFallbackToken
{
    /// <summary>
    /// None is the zero value, so a launch with no fallback recorded reads as None.
    /// </summary>
    None,
    Local,
    Cloud,
}

/// <summary>
/// A failed telemetry upload: authentication, network, or any other HTTP status
/// (a server fault). Only these coarse buckets are returned, so no request or
/// response payload content is surfaced.
/// </summary>
public enum TelemetryUploadFailure
{
    Unauthorized,
    Network,
    Server,
}
