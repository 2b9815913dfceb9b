/*
 * A licence that always reports Pro, active, and entitled to every feature.
 */
namespace LorvoLix.Core.Licensing;

public sealed class AllAccessLicense : ILicense
{
    public bool IsPro => true;

    public LicenseStatus Status => new(LicenseState.Active);

    public bool IsEntitled(PremiumFeature feature) => true;
}
