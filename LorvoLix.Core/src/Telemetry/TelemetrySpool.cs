/*
 * Serializable container for the telemetry spool: pending events, pending crash reports and the
 * server's advertised event names, plus two computed counts that stay out of the JSON.
 */
namespace LorvoLix.Core.Telemetry;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// The spool's on-disk shape, and nothing else. A missing file and a
/// hand-mangled file both load as an empty spool, with no crashes: telemetry
/// must never be the reason the app won't start.
/// </summary>
public sealed class TelemetrySpool
{
    public List<TelemetryEvent> Events { get; set; } = [];

    public List<TelemetryCrash> Crashes { get; set; } = [];

    /// <summary>
    /// The server's advertised event names, remembered so an event held back
    /// earlier can be sent once the server accepts its name. Empty until
    /// the first flush; read back cold-start from the same file.
    /// </summary>
    public List<string> ServerEventNames { get; set; } = [];

    /// <summary>
    /// JsonIgnore keeps both computed properties out of the file, so only the three lists
    /// round-trip.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty => Events.Count == 0 && Crashes.Count == 0;

    [JsonIgnore]
    public int Count => Events.Count + Crashes.Count;
}
