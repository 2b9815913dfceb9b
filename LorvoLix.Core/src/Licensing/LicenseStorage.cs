/*
 * Names the secret-store accounts for licence data and keeps the highest server time seen, stored
 * as Unix seconds.
 */
using LorvoLix.Core.Abstractions;

namespace LorvoLix.Core.Licensing;

public static class LicenseStorage
{
    public const string TokenAccount = "LorvoLixPro.LicenseToken";
    public const string HighWaterAccount = "LorvoLixPro.LicenseHighWater";
    public const string OwnerAccount = "LorvoLixPro.LicenseOwner";

    public static void RecordServerTime(ISecretStore secrets, DateTimeOffset serverNow, bool resetting)
    {
        var serverSeconds = serverNow.ToUnixTimeSeconds();
        var recorded = long.TryParse(secrets.Get(HighWaterAccount), out var seconds);
        // Unless resetting, only a later server time replaces the stored one. A missing or
        // unparsable stored value is always overwritten.
        if (!resetting && recorded && serverSeconds <= seconds)
            return;
        secrets.Set(serverSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture), HighWaterAccount);
    }
}
