/*
 * Answers whether the internet connection is charged by use. A fixed or variable cost type counts
 * as metered, as does any profile over its data limit or roaming. Unrestricted or unknown cost
 * without those flags, no profile, or an error reading the cost all answer false.
 */
using Windows.Networking.Connectivity;

namespace LorvoLix.App.Platform;

/// <summary>
/// Whether the current connection is one Windows itself prices as metered, roaming, or over its
/// data limit, which are the networks the setting exists for.
/// </summary>
internal static class MeteredConnection
{
    public static bool IsMetered()
    {
        try
        {
            // Null covers the connection profile being absent, which is true of a device with no
            // network at all.
            var cost = NetworkInformation.GetInternetConnectionProfile()?.GetConnectionCost();
            return cost is not null
                && cost.NetworkCostType is NetworkCostType.Fixed or NetworkCostType.Variable
                || cost?.OverDataLimit == true
                || cost?.Roaming == true;
        }
        catch (Exception)
        {
            return false; // the connection cost could not be read
        }
    }
}
