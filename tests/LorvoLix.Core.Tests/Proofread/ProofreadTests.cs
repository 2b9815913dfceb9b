/*
 * Proofreading against a stand-in of the proxy, through ProofreadRun as the app runs it: each
 * piece goes out as the Hebrew proofread task of one run, the answers are reviewed and applied,
 * an implausible answer is discarded whole, and a refused call comes back as the run's error.
 */
using System.Net;
using System.Text.Json;
using LorvoLix.Core.Ai;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Licensing;
using LorvoLix.Core.Proofread;

namespace LorvoLix.Core.Tests.Proofread;

/// <summary>
/// Each test starts a loopback server that answers as the proxy would, runs the sentence through
/// ProofreadRun.RunAsync with a ProofreadClient pointed at that server, and checks the returned
/// Outcome. The Run helper is shared by all of them: it fixes the bearer token, binds every piece
/// to one run id, and lets a test pass its own FeatureTrialCounts to see what a refusal records.
/// </summary>
public sealed class ProofreadTests
{
    /// <summary>
    /// The first test expects exactly one request for this sentence, with the sentence itself as
    /// the text sent.
    /// </summary>
    const string Original = "היום הלכנו לים עם כל המשפחה ונהנינו מאוד";

    static Task<ProofreadRun.Outcome> Run(Uri proxy, Guid run, FeatureTrialCounts? counts = null)
    {
        // The token callback always yields "token-1", which the first test checks comes back as
        // the "Bearer token-1" Authorization header.
        var client = new ProofreadClient(_ => Task.FromResult<string?>("token-1"), proxy, trialCounts: counts);
        return ProofreadRun.RunAsync(Original, async (piece, ct) => await client.ProofreadAsync(piece, run, ct),
            _ => true, CancellationToken.None);
    }

    [Fact]
    public async Task TheAnswerIsReviewedAndApplied()
    {
        var requests = new List<(JsonElement Body, string? Run, string? Auth)>();
        using var proxy = new LoopbackServer(async context =>
        {
            // Clone detaches the element from its JsonDocument so the body can still be read after
            // the handler returns; the lock is there because the handler runs apart from the test
            // thread.
            var body = JsonDocument.Parse(await StandIn.BodyOf(context)).RootElement.Clone();
            lock (requests) requests.Add((body, context.Request.Headers["x-trial-run"], context.Request.Headers["Authorization"]));
            await StandIn.Reply(context, 200,
                JsonSerializer.Serialize(new { corrected = Original + ".", charged = "0.01", balance = "2.50" }));
        });
        var run = ProofreadRun.NewTrialRun();

        var outcome = await Run(proxy.BaseUrl, run);

        var (body, trialRun, auth) = Assert.Single(requests);
        Assert.Equal(("proofread", "he", Original),
            (body.GetProperty("task").GetString(), body.GetProperty("lang").GetString(), body.GetProperty("text").GetString()));
        // The run id reaches the proxy only through the x-trial-run header, in the form
        // TrialRunValue gives it.
        Assert.Equal((ProofreadClient.TrialRunValue(run), "Bearer token-1"), (trialRun, auth));
        Assert.Null(outcome.FirstError);
        // The balance is sent as the string "2.50" and comes back as the decimal 2.50.
        Assert.Equal(2.50m, outcome.Balance);
        Assert.Equal(Original + ".", outcome.Review!.Text());
    }

    [Fact]
    public async Task AnAnswerThatIsNoProofreadIsDiscardedWhole()
    {
        using var proxy = new LoopbackServer(context => StandIn.Reply(context, 200,
            JsonSerializer.Serialize(new { corrected = "Sure! Here is the text:\n" + Original })));

        var outcome = await Run(proxy.BaseUrl, ProofreadRun.NewTrialRun());

        // The chatty preamble makes the whole answer be dropped, so the review keeps the original
        // text unchanged.
        Assert.True(outcome.Review!.WasDiscarded);
        Assert.False(outcome.Review.HasChanges);
        Assert.Equal(Original, outcome.Review.Text());
    }

    [Theory]
    [InlineData(402, """{"error":"insufficient_credits"}""", AiFailure.InsufficientCredits)]
    [InlineData(403, """{"error":"plan_required","feature":"Proofread","required_plan":"tier3","trial":{"used":10,"cap":10,"remaining":0}}""", AiFailure.PlanRequired)]
    [InlineData(200, """{"corrected":"  "}""", AiFailure.MalformedResponse)]
    public async Task ARefusedCallIsTheRunsErrorAndNoReview(int status, string answer, AiFailure kind)
    {
        using var proxy = new LoopbackServer(context => StandIn.Reply(context, status, answer));
        var counts = new FeatureTrialCounts();

        var outcome = await Run(proxy.BaseUrl, ProofreadRun.NewTrialRun(), counts);

        Assert.Null(outcome.Review);
        Assert.Equal(kind, outcome.FirstError!.Kind);
        // A plan refusal carries its counter, and the counts learn the trial is used up.
        Assert.Equal(kind == AiFailure.PlanRequired, outcome.FirstError.Refusal is { Feature: PremiumFeature.Proofread });
        Assert.Equal(kind == AiFailure.PlanRequired, counts.IsUsedUp(PremiumFeature.Proofread));
    }
}
