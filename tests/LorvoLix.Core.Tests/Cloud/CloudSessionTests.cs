/*
 * The signed-in session against a stand-in of the sign-in service: an expired access token is
 * renewed with the refresh token before use, the renewal survives a restart, and only an explicit
 * refusal of the refresh token signs the account out; an outage keeps it.
 */
using System.Net;
using LorvoLix.Core.Cloud;

namespace LorvoLix.Core.Tests.Cloud;

public sealed class CloudSessionTests
{
    static string Session(string access, string refresh, long expiresAt) =>
        $$$"""{"access_token":"{{{access}}}","refresh_token":"{{{refresh}}}","expires_at":{{{expiresAt}}},"user":{"id":"u1","email":"reader@example.test"}}""";

    /// <summary>A sign-in service whose password grant hands out an expired token.</summary>
    static LoopbackServer SignIn(List<string> refreshBodies, int refreshStatus, string refreshAnswer) => new(async context =>
    {
        var body = await StandIn.BodyOf(context);
        if (context.Request.Url!.Query.Contains("grant_type=password"))
            await StandIn.Reply(context, 200, Session("a1", "r1", DateTimeOffset.UtcNow.AddMinutes(-5).ToUnixTimeSeconds()));
        else
        {
            lock (refreshBodies) refreshBodies.Add(body);
            await StandIn.Reply(context, refreshStatus, refreshAnswer);
        }
    });

    [Fact]
    public async Task AnExpiredTokenIsRenewedBeforeUseAndTheRenewalIsKept()
    {
        var refreshes = new List<string>();
        using var server = SignIn(refreshes, 200, Session("a2", "r2", DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds()));
        var secrets = new MemorySecrets();
        var session = new CloudSessionService(new SupabaseAuthClient(server.BaseUrl), secrets);

        await session.SignInAsync("reader@example.test", "secret");

        Assert.Equal("a2", await session.ValidAccessTokenAsync());
        Assert.Contains("\"refresh_token\":\"r1\"", Assert.Single(refreshes));
        var relaunched = new CloudSessionService(new SupabaseAuthClient(server.BaseUrl), secrets);
        Assert.Equal(("u1", "reader@example.test"), (relaunched.CurrentUserId, relaunched.CurrentEmail));
        Assert.Equal("a2", await relaunched.ValidAccessTokenAsync());
        Assert.Single(refreshes);
    }

    [Theory]
    [InlineData(400, """{"error_code":"refresh_token_not_found","msg":"Invalid Refresh Token"}""", false)]
    [InlineData(503, "upstream down", true)]
    public async Task ARefreshSignsTheAccountOutOnlyWhenTheServiceRefusesTheToken(int status, string answer, bool stillSignedIn)
    {
        using var server = SignIn([], status, answer);
        var secrets = new MemorySecrets();
        var session = new CloudSessionService(new SupabaseAuthClient(server.BaseUrl), secrets);
        await session.SignInAsync("reader@example.test", "secret");
        var account = new CloudAccount(session, secrets, new CloudAccountState(true, "reader@example.test", null),
            new CloudActivationClient(server.BaseUrl), new CloudBalanceClient(server.BaseUrl), new SubscriptionClient(server.BaseUrl));
        var expired = 0;
        account.SessionExpired += () => expired++;

        // The balance read needs a token, and the one held has expired.
        await account.RefreshBalanceAsync();

        Assert.Equal(stillSignedIn, account.State.Current.IsSignedIn);
        Assert.Equal(stillSignedIn, new CloudSessionService(null, secrets).IsSignedIn);
        Assert.Equal(stillSignedIn ? 0 : 1, expired);
    }
}
