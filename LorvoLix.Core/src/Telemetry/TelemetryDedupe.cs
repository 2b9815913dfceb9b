/*
 * A thread-safe set of keys that each may be claimed once: the first TryClaim of a key wins and
 * every later one loses until Reset forgets them all. The telemetry bridges use it to send one
 * event per cause per reading, or per app run.
 */
namespace LorvoLix.Core.Telemetry;

/// <summary>Claims a key once; a repeat claim is refused until <see cref="Reset"/>.</summary>
public sealed class TelemetryDedupe<T> where T : notnull
{
    private readonly object _gate = new();
    private readonly HashSet<T> _claimed = new();

    /// <summary>True the first time <paramref name="key"/> is claimed, false after that.</summary>
    public bool TryClaim(T key)
    {
        lock (_gate) return _claimed.Add(key);
    }

    /// <summary>Forgets every claim, so each key may be claimed once more.</summary>
    public void Reset()
    {
        lock (_gate) _claimed.Clear();
    }
}
