/*
 * Names the states a license can show. It declares the Pro gate, which is asked per feature, and
 * the verifier that turns a compact token into a LicenseToken.
 */
namespace LorvoLix.Core.Licensing;

public enum LicenseState
{
    // No displayable entitlement.
    Free,
    Active,
    // Within the grace window but past the displayable expiry.
    Grace,
    Expired,
}

/// <summary>
/// The one gate asked about Pro: "may this feature be used now".
/// </summary>
public interface ILicense
{
    bool IsPro { get; }

    bool IsEntitled(PremiumFeature feature);
    LicenseStatus Status { get; }
}

/// <summary>
/// Verifies a compact license token.
/// </summary>
public interface ILicenseVerifier
{
    LicenseToken Verify(string compactToken);
}
