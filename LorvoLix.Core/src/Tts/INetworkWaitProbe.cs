namespace LorvoLix.Core.Tts;

/// <summary>
/// Lets a read ask whether an engine is waiting on the network.
/// </summary>
public interface INetworkWaitProbe
{
    /// <summary>
    /// True when nothing is speaking and something is waiting on the network.
    /// </summary>
    bool WillWaitForNetwork { get; }
}
