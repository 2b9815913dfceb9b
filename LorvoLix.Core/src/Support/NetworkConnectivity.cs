/*
 * Tracks whether the machine has network access for callers polling IsOnline. The constructor
 * reads the current state once. After that, the static availability event overwrites the flag on
 * every change, possibly from another thread, which is why the field is volatile. Dispose only
 * unsubscribes and is idempotent, and IsOnline keeps returning the last value afterwards.
 */
using System.Net.NetworkInformation;
using LorvoLix.Core.Abstractions;

namespace LorvoLix.Core.Support;

// Quavolio's IConnectivity for desktop platforms. Subscribes to
// NetworkChange.NetworkAvailabilityChanged for real-time updates and exposes
// the current value through a volatile field. Dispose releases the static
// subscription — required in process-hosted scenarios (tests, MAUI re-launch)
// where the process outlives any single instance.
public sealed class NetworkConnectivity : IConnectivity, IDisposable
{
    private volatile bool _online;
    private bool _disposed;

    public NetworkConnectivity()
    {
        _online = SafeIsAvailable();
        NetworkChange.NetworkAvailabilityChanged += OnAvailabilityChanged;
    }

    public bool IsOnline => _online;

    private void OnAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
        => _online = e.IsAvailable;

    private static bool SafeIsAvailable()
    {
        try { return NetworkInterface.GetIsNetworkAvailable(); }
        catch { return true; } // fail-open
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        NetworkChange.NetworkAvailabilityChanged -= OnAvailabilityChanged;
    }
}
