/*
 * The licence gate as the app builds it: LicenseService over the stored token, with the default
 * verifier, behind the SubscriptionGate. No test makes a key that passes; a token with a forged
 * signature, or one whose paid time and grace have run out, leaves the install Free.
 */
using LorvoLix.Core.Licensing;

namespace LorvoLix.Core.Tests.Licensing;

public sealed class LicenseTests
{
    static readonly DateTimeOffset PaidThrough = new(2030, 1, 31, 0, 0, 0, TimeSpan.Zero);

    static readonly LicenseToken Extended = new(1, "lic_1", "pro-tier3",
        [PremiumFeature.Summary, PremiumFeature.Proofread], PaidThrough.AddDays(-30), PaidThrough, GraceDays: 3);

    [Fact]
    public void AForgedSignatureIsRefusedAndTheGateAnswersFree()
    {
        var secrets = new MemorySecrets();
        secrets.Set(LicenseTokenCodec.Sign(Extended, _ => new byte[64]), LicenseStorage.TokenAccount);

        var license = new LicenseService(secrets, Ed25519LicenseVerifier.Default, new FixedClock(PaidThrough.AddDays(-1)));

        Assert.Equal(LicenseState.Free, license.Status.State);
        Assert.False(new SubscriptionGate(license).IsAllowed);
        Assert.False(license.IsEntitled(PremiumFeature.Summary));
        Assert.True(license.IsEntitled(PremiumFeature.CloudTts));
        Assert.Null(license.EntitledPlan);
        Assert.Null(license.TimeUntilLapse());
    }

    /// <summary>Hands back the token's contents without a key: only ever used with an ended token.</summary>
    sealed class ContentsOnly : ILicenseVerifier
    {
        public LicenseToken Verify(string compactToken) =>
            LicenseTokenCodec.TrySplit(compactToken, out var payload, out _)
                ? LicenseTokenCodec.ParsePayload(payload)
                : throw new FormatException();
    }

    [Theory]
    [InlineData(4, null)]
    // The clock was turned back into the paid time, but the service's clock has been seen past the grace.
    [InlineData(-10, 4)]
    public void ATokenPastItsPaidTimeAndGraceIsRefused(int clockDays, int? serverSeenDays)
    {
        var secrets = new MemorySecrets();
        secrets.Set(LicenseTokenCodec.Sign(Extended, _ => new byte[64]), LicenseStorage.TokenAccount);
        if (serverSeenDays is { } seen) LicenseStorage.RecordServerTime(secrets, PaidThrough.AddDays(seen), resetting: false);

        var license = new LicenseService(secrets, new ContentsOnly(), new FixedClock(PaidThrough.AddDays(clockDays)));

        Assert.Equal(LicenseState.Expired, license.Status.State);
        Assert.False(new SubscriptionGate(license).IsAllowed);
        Assert.False(license.IsEntitled(PremiumFeature.Proofread));
        Assert.Null(license.EntitledPlan);
    }
}
