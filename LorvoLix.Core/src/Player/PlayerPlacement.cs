/*
 * Keeps the mini player's anchor per monitor in a plain string map suitable for settings.
 * MonitorKey builds the keys, PreferredMonitor picks which connected key to open on, and AnchorOn
 * reads that key's anchor. After a move, Remember returns a new map with that monitor last,
 * trimmed so the oldest entries fall away once there are MaxRemembered.
 */
using LorvoLix.Core.Settings;

namespace LorvoLix.Core.Player;

/// <summary>
/// Which monitor the mini player remembers, and where on it. The choice survives a
/// restart, falls back to the primary when the remembered monitor is unplugged, is
/// kept per monitor, and the map stays bounded rather than growing with every
/// monitor the user has ever used.
/// </summary>
public static class PlayerPlacement
{
    /// <summary>How many per-monitor remembrances survive. Generous past any real desk.</summary>
    public const int MaxRemembered = 16;

    /// <summary>
    /// The prefixes keep a device path and a device name with the same text from mapping to one
    /// key.
    /// </summary>
    private const string DevicePathPrefix = "path:";
    private const string DeviceNamePrefix = "name:";

    /// <summary>
    /// The anchor remembered on <paramref name="monitorId"/>, or
    /// <see cref="PlayerAnchors.Default"/> when that monitor was never used or the
    /// stored value is unrecognised.
    /// </summary>
    public static PlayerAnchor AnchorOn(IReadOnlyDictionary<string, string>? anchors, string? monitorId)
    {
        if (anchors is null || string.IsNullOrEmpty(monitorId)) return PlayerAnchors.Default;
        return anchors.TryGetValue(monitorId, out var stored) ? PlayerAnchors.Parse(stored) : PlayerAnchors.Default;
    }

    /// <summary>
    /// A copy of <paramref name="anchors"/> that remembers <paramref name="monitorId"/>
    /// at <paramref name="anchor"/>. The remembered monitor is moved to the back, so
    /// trimming to <see cref="MaxRemembered"/> drops the least recently used first.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Remember(
        IReadOnlyDictionary<string, string>? anchors, string? monitorId, PlayerAnchor anchor)
    {
        // Returns the input map itself, not a copy, when there is nothing to remember. A null map
        // with an empty id gives a new empty map.
        var current = anchors ?? new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(monitorId)) return current;

        // Enumeration order is treated as oldest first. With 16 entries and a new monitor, others
        // holds 16, keep is 15, and the first entry is skipped, leaving 16. If the monitor was
        // already present, others holds 15, nothing is skipped, and it simply moves to the end.
        var others = current.Where(pair => !string.Equals(pair.Key, monitorId, StringComparison.Ordinal)).ToList();
        var keep = Math.Max(0, MaxRemembered - 1);
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in others.Skip(Math.Max(0, others.Count - keep))) result[pair.Key] = pair.Value;
        // Stored by enum name, which PlayerAnchors.Parse reads back.
        result[monitorId] = anchor.ToString();
        return result;
    }

    /// <summary>
    /// Where the player opens: the last monitor used while it is still connected, the
    /// primary next, then whatever is there. Null when nothing is connected.
    /// </summary>
    public static string? PreferredMonitor(string? lastMonitor, IReadOnlyList<string> connected, string? primary)
    {
        ArgumentNullException.ThrowIfNull(connected);
        // Matching is ordinal, so ids must be exactly the keys MonitorKey produced.
        if (!string.IsNullOrEmpty(lastMonitor) && connected.Contains(lastMonitor, StringComparer.Ordinal)) return lastMonitor;
        if (!string.IsNullOrEmpty(primary) && connected.Contains(primary, StringComparer.Ordinal)) return primary;
        return connected.Count > 0 ? connected[0] : null;
    }

    /// <summary>
    /// The durable key for a monitor — its device path when there is one, its device
    /// name otherwise — or empty when neither is known.
    /// </summary>
    public static string MonitorKey(string? devicePath, string? deviceName)
    {
        // Trimming and invariant upper-casing make one device reported with different case or
        // spacing share a key: "dev1 " becomes "path:DEV1".
        if (!string.IsNullOrWhiteSpace(devicePath)) return DevicePathPrefix + devicePath.Trim().ToUpperInvariant();
        if (!string.IsNullOrWhiteSpace(deviceName)) return DeviceNamePrefix + deviceName.Trim().ToUpperInvariant();
        // An empty key makes AnchorOn return the default and Remember leave the map unchanged.
        return string.Empty;
    }
}
