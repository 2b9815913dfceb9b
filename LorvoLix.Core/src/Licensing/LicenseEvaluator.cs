/*
 * Classifies a licence token as active, in grace, or expired.
 */
namespace LorvoLix.Core.Licensing;

public static class LicenseEvaluator
{
    public static LicenseStatus Evaluate(LicenseToken token, DateTimeOffset now, DateTimeOffset highWater)
    {
        // Taking the later of now and the high-water time keeps a clock set backwards from
        // reviving an expired token.
        var effectiveNow = now > highWater ? now : highWater;
        // Negative grace days count as zero, and both boundary instants are inclusive.
        var graceUntil = token.PaidThroughUtc.AddDays(Math.Max(0, token.GraceDays));

        if (effectiveNow <= token.PaidThroughUtc)
            return new LicenseStatus(LicenseState.Active, token.PaidThroughUtc, graceUntil);
        if (effectiveNow <= graceUntil)
            return new LicenseStatus(LicenseState.Grace, token.PaidThroughUtc, graceUntil);
        return new LicenseStatus(LicenseState.Expired, token.PaidThroughUtc, graceUntil);
    }
}
