/*
 * One usage event as it is spooled and sent: a random id the upload is settled by, the event
 * name, when it happened, its token properties, and the account it was recorded under. The owner
 * stays on the machine; Wire is the part that travels.
 */
using System.Globalization;

namespace LorvoLix.Core.Telemetry;

/// <summary>One recorded event.</summary>
/// <param name="Id">Random, so the server and the spool agree on which rows an upload settled.</param>
/// <param name="Owner">The signed-in account it was recorded under; null when none was. Never sent.</param>
public sealed record TelemetryEvent(
    string Id,
    string Name,
    DateTimeOffset Timestamp,
    Dictionary<string, string> Properties,
    string? Owner = null)
{
    /// <summary>A new event with a fresh id; the properties are copied, so a later change to the
    /// caller's dictionary does not reach the spool.</summary>
    public static TelemetryEvent Create(
        string name, IReadOnlyDictionary<string, string>? properties, DateTimeOffset timestamp, string? owner = null) =>
        new(Guid.NewGuid().ToString("N"), name, timestamp,
            properties is null
                ? new Dictionary<string, string>(StringComparer.Ordinal)
                : new Dictionary<string, string>(properties, StringComparer.Ordinal),
            owner);

    /// <summary>The event as it is sent: id, name, UTC time and properties.</summary>
    public Dictionary<string, object?> Wire() => new(StringComparer.Ordinal)
    {
        ["id"] = Id,
        ["name"] = Name,
        ["timestamp"] = Timestamp.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
        ["properties"] = Properties ?? new Dictionary<string, string>(),
    };
}
