/*
 * Builds one upload payload. The constructor normalises identity and version strings and caps the
 * batch at 100 events and 5 crashes. Wire maps the batch to an ordinal-keyed dictionary, and
 * ToJson serialises it compactly; those are the bytes that are sent. Fitting keeps rebuilding
 * batches with fewer items until the UTF-8 byte count fits the limit. EventIds and CrashIds let a
 * caller match what was sent against its queue.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorvoLix.Core.Telemetry;

/// <summary>One immutable upload: identity, device, and the batches it carries.</summary>
public sealed class TelemetryBatch {
    public TelemetryBatch(string installId, string appVersion, string osVersion, TelemetryDevice device, IEnumerable<TelemetryEvent> events, IEnumerable<TelemetryCrash> crashes) {
        // Lower-cased with invariant rules so the same install id always produces the same text.
        InstallId = installId.ToLowerInvariant();
        AppVersion = TelemetryContract.Version(appVersion);
        OsVersion = TelemetryContract.Version(osVersion);
        Device = device;
        // Take enforces the caps, so larger inputs from Fitting are cut here.
        Events = events.Take(100).ToArray();
        Crashes = crashes.Take(5).ToArray();
    }

    public string InstallId { get; }
    public string AppVersion { get; }
    public string OsVersion { get; }
    public TelemetryDevice Device { get; }
    public IReadOnlyList<TelemetryEvent> Events { get; }
    public IReadOnlyList<TelemetryCrash> Crashes { get; }
    public bool IsEmpty => Events.Count == 0 && Crashes.Count == 0;

    /// <summary>
    /// A new set is built on every access.
    /// </summary>
    public IReadOnlySet<string> EventIds =>
        Events.Select(e => e.Id).ToHashSet(StringComparer.Ordinal);

    public IReadOnlySet<string> CrashIds =>
        Crashes.Select(c => c.Id).ToHashSet(StringComparer.Ordinal);

    public Dictionary<string, object?> Wire() {
        return new Dictionary<string, object?>(StringComparer.Ordinal) {
            ["installId"] = InstallId,
            // The platform is part of the install boundary, never per-event.
            ["platform"] = "windows",
            ["appVersion"] = AppVersion,
            ["osVersion"] = OsVersion,
            ["device"] = Device.Wire(),
            ["events"] = Events.Select(e => e.Wire()).ToList(),
            ["crashes"] = Crashes.Select(c => c.Wire()).ToList()
        };
    }

    /// <summary>The exact bytes the uploader sends and the preview shows.</summary>
    public string ToJson() {
        return JsonSerializer.Serialize(Wire(), WireOptions);
    }

    /// <summary>A copy that fits the 65,536-byte body limit; crashes are trimmed first.</summary>
    public static TelemetryBatch? Fitting(
        string installId,
        string appVersion,
        string osVersion,
        TelemetryDevice device,
        IReadOnlyList<TelemetryEvent> events,
        IReadOnlyList<TelemetryCrash> crashes,
        int maxBytes = 65536) {
        int keepEvents = events.Count;
        int keepCrashes = crashes.Count;
        while (true) {
            TelemetryBatch batch = new(
                installId,
                appVersion,
                osVersion,
                device,
                events.Take(keepEvents),
                crashes.Take(keepCrashes));
            // Returns null when there is nothing to send, including empty inputs on the first
            // pass.
            if (batch.IsEmpty) {
                return null;
            }
            // Measured in UTF-8 bytes, not characters, since non-ASCII text takes more bytes.
            if (System.Text.Encoding.UTF8.GetByteCount(batch.ToJson()) <= maxBytes) {
                return batch;
            }

            // Halve so a pathological crash-only queue still converges in a small number of steps.
            if (keepCrashes > 0) {
                // For example, 5 crashes shrink to 2, then 1, then 0. Events then halve from
                // events.Count, which may be over 100: 400 goes to 200 and then 100, both of which
                // still build the same 100-event batch.
                keepCrashes /= 2;
            } else if (keepEvents > 1) {
                keepEvents /= 2;
            } else {
                // One event with no crashes is still too large, so no batch fits.
                return null;
            }
        }
    }

    // Non-indented so the body stays compact.
    private static readonly JsonSerializerOptions WireOptions = new() {
        WriteIndented = false
    };
}
