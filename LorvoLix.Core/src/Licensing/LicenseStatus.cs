/*
 * A licence state with optional paid-through and grace-end times, where Pro covers both the active
 * and grace states.
 */
namespace LorvoLix.Core.Licensing;

public sealed record LicenseStatus(
    LicenseState State,
    DateTimeOffset? PaidThroughUtc = null,
    DateTimeOffset? GraceUntilUtc = null)
{
    public bool IsPro => State is LicenseState.Active or LicenseState.Grace;

    public static readonly LicenseStatus FreeStatus = new(LicenseState.Free);
}
