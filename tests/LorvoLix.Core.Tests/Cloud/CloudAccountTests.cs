/*
 * Signing in as the app wires it: the account's session, activation, balance and subscription
 * clients against stand-ins of the sign-in service and the control plane. Billing here is unpaid,
 * so the control plane refuses the activation and only its answer decides the trial.
 */
using System.Net;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Licensing;

namespace LorvoLix.Core.Tests.Cloud;

public sealed class CloudAccountTests
{
    static readonly string Session =
        """{"access_token":"a1","refresh_token":"r1","expires_in":3600,"user":{"id":"u1","email":"reader@example.test"}}""";

    /// <summary>A sign-in service and an unpaid control plane on one loopback port.</summary>
    static LoopbackServer Services(string activation) => new(async context =>
    {
        await StandIn.BodyOf(context);
        var path = context.Request.Url!.AbsolutePath;
        context.Response.Headers["Date"] = "Wed, 01 Jan 2031 00:00:00 GMT";
        await (path switch
        {
            "/auth/v1/token" => StandIn.Reply(context, 200, Session),
            "/api/activate" => StandIn.Reply(context, 403, activation),
            "/api/balance" => StandIn.Reply(context, 200, """{"balance":"0"}"""),
            "/api/subscription" => StandIn.Reply(context, 200, """{"subscription":null}"""),
            "/api/trial" => StandIn.Reply(context, 200, """{"enabled":true,"days":5,"premiumWords":4000}"""),
            _ => StandIn.Reply(context, 404, "{}"),
        });
    });

    static CloudAccount Account(Uri services, MemorySecrets secrets) => new(
        new CloudSessionService(new SupabaseAuthClient(services), secrets), secrets, new CloudAccountState(false, null, null),
        new CloudActivationClient(services), new CloudBalanceClient(services), new SubscriptionClient(services));

    [Fact]
    public async Task AnUnpaidAccountSignsInWithoutALicenceAndTheServiceDecidesTheTrial()
    {
        using var services = Services("""{"error":"no_active_subscription","trialRefusal":"used"}""");
        var secrets = new MemorySecrets();
        // A licence another account activated on this PC.
        secrets.Set("x.y", LicenseStorage.TokenAccount);
        secrets.Set("u0", LicenseStorage.OwnerAccount);
        var account = Account(services.BaseUrl, secrets);

        await account.SignInAsync("reader@example.test", "secret");
        await account.RefreshTrialOfferAsync();

        var now = DateTimeOffset.UtcNow;
        var state = account.State.Current;
        Assert.Equal((true, "reader@example.test"), (state.IsSignedIn, state.Email));
        Assert.Equal(CreditBalanceState.OfCredits(0m), state.Balance);
        Assert.True(state.TrialOver);
        Assert.False(state.IsTrialActive(now));
        Assert.True(state.NeedsPlan(now));
        Assert.Equal(new TrialOffer(true, 5, 4000), account.LastTrialOffer);
        Assert.Null(secrets.Get(LicenseStorage.TokenAccount));
        Assert.Equal(new DateTimeOffset(2031, 1, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds().ToString(),
            secrets.Get(LicenseStorage.HighWaterAccount));
        Assert.False(new SubscriptionGate(new LicenseService(secrets, Ed25519LicenseVerifier.Default, new SystemClock())).IsAllowed);
    }

    [Fact]
    public async Task SigningOutForgetsTheAccountsLicenceAndTrialButNotThatThisPCHadOne()
    {
        using var services = Services("{}");
        var secrets = new MemorySecrets();
        var account = Account(services.BaseUrl, secrets);
        await account.SignInAsync("reader@example.test", "secret");
        secrets.Set("x.y", LicenseStorage.TokenAccount);
        secrets.Set(FreeTrial.FormatEndsAt(DateTimeOffset.UtcNow.AddDays(2)), "LorvoLix.TrialEndsAt");
        secrets.Set("1", "LorvoLix.TrialUsedHere");

        await account.SignOutAsync();

        Assert.False(account.State.Current.IsSignedIn);
        Assert.Equal(["LorvoLix.TrialUsedHere"], secrets.Values.Keys);
    }
}
