/*
 * Google sign-in: the browser gets the PKCE challenge of a verifier this install keeps, and only a
 * callback carrying the state it handed out redeems that verifier, once.
 */
using LorvoLix.Core.Cloud;

namespace LorvoLix.Core.Tests.Cloud;

public sealed class GoogleSignInTests
{
    static string Callback(string query) => "lorvolix://auth-callback?" + query;

    [Fact]
    public void OnlyTheStateHandedOutRedeemsTheVerifierAndOnlyOnce()
    {
        var pending = new GoogleSignInState(new MemorySecrets());
        var start = pending.Begin();
        var authorize = GoogleOAuthFlow.AuthorizeUrl(start).AbsoluteUri;
        Assert.Contains("code_challenge=" + start.CodeChallenge, authorize);
        Assert.Contains(Uri.EscapeDataString(GoogleOAuthFlow.RedirectUrl(start.State)), authorize);

        // A forged state and an implicit-flow answer are refused and leave the handshake pending.
        Assert.Equal(GoogleCallbackKind.Unsolicited,
            GoogleOAuthFlow.Inspect(Callback("state=forged&code=c1"), false, pending).Kind);
        Assert.Equal(GoogleCallbackKind.ImplicitRefused,
            GoogleOAuthFlow.Inspect(Callback($"state={start.State}#access_token=a&refresh_token=r"), false, pending).Kind);

        var genuine = GoogleOAuthFlow.Inspect(Callback($"state={start.State}&code=c1"), false, pending);
        Assert.Equal(GoogleCallbackKind.Code, genuine.Kind);
        Assert.Equal("c1", genuine.Code);
        Assert.Equal(start.CodeChallenge, Pkce.ChallengeOf(genuine.Verifier!));

        Assert.Equal(GoogleCallbackKind.Unsolicited,
            GoogleOAuthFlow.Inspect(Callback($"state={start.State}&code=c1"), false, pending).Kind);
    }

    [Fact]
    public void AHandshakeOlderThanItsLifetimeRedeemsNothing()
    {
        var clock = new FixedClock(DateTimeOffset.UnixEpoch.AddYears(50));
        var pending = new GoogleSignInState(new MemorySecrets(), clock);
        var start = pending.Begin();
        clock.UtcNow += GoogleSignInState.Lifetime;

        Assert.Null(pending.TryConsume(start.State));
    }
}
