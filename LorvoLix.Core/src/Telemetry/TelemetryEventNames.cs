/*
 * The closed set of event names this client records, and the gate that holds an event back while
 * the server has not yet said it takes that name. Capture refuses any name outside the set; the
 * flush sends an event only when its name passes IsSendable against what the server advertised.
 */
namespace LorvoLix.Core.Telemetry;

/// <summary>The event names the client may record, and which of them may go out now.</summary>
public static class TelemetryEventNames
{
    /// <summary>Every event name this client records. A name outside this set is never spooled.</summary>
    public static readonly IReadOnlySet<string> Advertised = new HashSet<string>(StringComparer.Ordinal)
    {
        "app_launched",
        "read_started",
        "read_completed",
        "read_cancelled",
        "ocr_performed",
        "hotkey_refused",
        "permission_missing",
        "error_occurred",
        "engine_fallback_local",
        "engine_fallback_cloud",
        "credits_exhausted",
        "activation_succeeded",
        "activation_failed",
        "subscription_wall_shown",
        "audio_exported",
        "proofread_requested",
        "summary_requested",
    };

    /// <summary>True when <paramref name="name"/> is one of <see cref="Advertised"/>.</summary>
    public static bool IsAllowed(string? name) => name is not null && Advertised.Contains(name);

    /// <summary>
    /// Whether an event of this name may be sent now. Before the server has advertised anything
    /// every allowed name goes (the first upload is how the server's list is learnt); after that,
    /// only the names it said it accepts, and the rest wait in the spool until it does.
    /// </summary>
    public static bool IsSendable(string? name, IReadOnlySet<string> accepted) =>
        IsAllowed(name) && (accepted.Count == 0 || accepted.Contains(name!));
}
