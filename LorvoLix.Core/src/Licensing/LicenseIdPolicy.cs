/*
 * Refuses licence ids that start with the development prefix, compared case-sensitively; null is
 * not refused.
 */
namespace LorvoLix.Core.Licensing;

public static class LicenseIdPolicy
{
    public const string DevelopmentPrefix = "dev_";

    public static bool IsRefused(string licenseId) =>
        licenseId != null && licenseId.StartsWith(DevelopmentPrefix, StringComparison.Ordinal);
}
