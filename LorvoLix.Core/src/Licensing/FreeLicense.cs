/*
 * The free-tier licence: not Pro, free status, and only baseline features granted.
 */
namespace LorvoLix.Core.Licensing;

public sealed class FreeLicense : ILicense
{
    public bool IsPro => false;

    public LicenseStatus Status => LicenseStatus.FreeStatus;

    public bool IsEntitled(PremiumFeature feature) => LicenseBaseline.Grants(feature);
}
