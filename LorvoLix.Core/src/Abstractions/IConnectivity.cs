/*
 * Defines the network-state question the offline-first choices ask before they try a cloud
 * engine, and the stand-in answer used when no connectivity source is given: always online, so
 * every offline branch stays shut.
 */
namespace LorvoLix.Core.Abstractions;

/// <summary>Whether the machine has network access now.</summary>
public interface IConnectivity
{
    /// <summary>Read on every decision, so a change takes effect on the next one.</summary>
    bool IsOnline { get; }
}

/// <summary>
/// The connectivity used when a caller supplies none: the device always counts as online.
/// </summary>
public sealed class AlwaysOnlineConnectivity : IConnectivity
{
    public bool IsOnline => true;
}
