/*
 * The feedback form's message and the feature gate's free tries, against a loopback stand-in of
 * the control plane and the proxy: what goes out, what is recorded, and how a refusal comes back.
 */
using System.Text.Json;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Licensing;

namespace LorvoLix.Core.Tests.Cloud;

public sealed class ContactAndTrialsTests
{
    [Fact]
    public async Task FeedbackGoesToTheContactEndpoint()
    {
        string? path = null, body = null;
        using var server = new LoopbackServer(async context =>
        {
            path = context.Request.Url!.AbsolutePath;
            body = await StandIn.BodyOf(context);
            await StandIn.Reply(context, 200, "{}");
        });

        await new ContactClient(server.BaseUrl).SendAsync("reader", "reader@example.test", "Bug report from LorvoLix", "The voice stops.");

        Assert.Equal("/api/contact", path);
        using var sent = JsonDocument.Parse(body!);
        Assert.Equal(("reader@example.test", "The voice stops."),
            (sent.RootElement.GetProperty("email").GetString(), sent.RootElement.GetProperty("message").GetString()));
    }

    [Theory]
    [InlineData(429, "{}", ContactFailure.RateLimited, null)]
    [InlineData(500, """{"message":"Our inbox is full."}""", ContactFailure.Server, "Our inbox is full.")]
    [InlineData(0, "", ContactFailure.Network, null)]
    public async Task ARefusedMessageSaysWhy(int status, string reply, ContactFailure kind, string? message)
    {
        // Not under using, because the offline case closes the server before the call; the Dispose
        // further down closes it in the other cases.
        var server = new LoopbackServer(context => StandIn.Reply(context, status, reply));
        var client = new ContactClient(server.BaseUrl);
        // A status of 0 is not an HTTP answer: it marks the row where the listener is already
        // closed, so the send cannot connect and the failure kind is Network.
        if (status == 0) server.Dispose();

        var failure = await Assert.ThrowsAsync<ContactException>(() => client.SendAsync("a", "a@example.test", "s", "message text"));

        server.Dispose();
        Assert.Equal((kind, message), (failure.Kind, failure.ServerMessage));
    }

    [Fact]
    public async Task TheTriesAreReadAndTheLastOneIsRefused()
    {
        using var server = new LoopbackServer(async context =>
        {
            await StandIn.BodyOf(context);
            // Only requests carrying exactly "Bearer t1" reach /trials and /trials/use; any other
            // path, or those two without the token, gets 401, while /healthz answers anyone.
            var bearer = context.Request.Headers["Authorization"] == "Bearer t1";
            await (context.Request.Url!.AbsolutePath switch
            {
                "/healthz" => StandIn.Reply(context, 200, """{"features":["segments","feature_trials"]}"""),
                "/trials" when bearer => StandIn.Reply(context, 200,
                    """{"tier":"tier2","trials":{"Summary":{"used":2,"cap":3,"remaining":1},"Unknown":{"used":0,"cap":1,"remaining":1}}}"""),
                "/trials/use" when bearer => StandIn.Reply(context, 403,
                    """{"error":"plan_required","feature":"Summary","required_plan":"tier3","trial":{"used":3,"cap":3,"remaining":0}}"""),
                _ => StandIn.Reply(context, 401, "{}"),
            });
        });
        var counts = new FeatureTrialCounts();
        var trials = new FeatureTrialsClient(counts, _ => Task.FromResult<string?>("t1"), server.BaseUrl);

        Assert.True(await trials.SupportsTrialsAsync());
        var fetched = await trials.FetchAsync();
        Assert.Equal(1, Assert.Single(fetched).Value.Remaining);
        // The reply's "tier2" is recorded on the shared counts as Plus.
        Assert.Equal(SubscriptionPlan.Plus, counts.ServerTier);

        var refusal = await Assert.ThrowsAsync<PlanRequiredException>(() => trials.UseAsync(PremiumFeature.Summary));
        // The 403 body names "tier3", which arrives as Extended, and its trial record of 3 used of
        // 3 marks Summary as used up in the same counts.
        Assert.Equal(SubscriptionPlan.Extended, refusal.Refusal.RequiredPlan);
        Assert.True(counts.IsUsedUp(PremiumFeature.Summary));

        // Shares the counts, but its token source yields null, which surfaces as TrialsException
        // of kind NotSignedIn.
        var signedOut = new FeatureTrialsClient(counts, _ => Task.FromResult<string?>(null), server.BaseUrl);
        Assert.Equal(TrialsFailure.NotSignedIn, (await Assert.ThrowsAsync<TrialsException>(() => signedOut.FetchAsync())).Kind);
    }
}
