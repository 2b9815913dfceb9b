/*
 * Names the telemetry consent states, the read and crash buckets that reports use, and the
 * switches for what gets recorded.
 */
namespace LorvoLix.Core.Telemetry;

/// <summary>
/// A consent status of undecided / granted / declined.
/// </summary>
public enum TelemetryConsent
{
    Undecided,
    Granted,
    Declined,
}

/// <summary>
/// The read buckets a finished read lands in.
/// </summary>
public enum TelemetryReadKind
{
    FullScreen,
    Region,
    Translate,
    Selection,
    Document,
}

/// <summary>
/// The crash report kinds.
/// </summary>
public enum TelemetryCrashKind
{
    Crash,
    Hang,
    FatalError,
    /// <summary>An error the app caught and carried on from, or a fault it handled itself.</summary>
    Recovered,

    // The same kinds under the names the app's error paths give them.
    Fatal = FatalError,
    Handled = Recovered,
}

/// <summary>Switches for what telemetry records.</summary>
public static class TelemetrySwitches
{
    /// <summary>
    /// Because this is a const, its value is compiled into every place that reads it.
    /// </summary>
    public const bool FrontmostApp = false;
}
