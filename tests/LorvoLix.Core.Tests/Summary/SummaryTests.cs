/*
 * Summarizing selected text against a stand-in of the proxy: the request goes out as the summarize
 * task with the chosen length, the streamed answer fills the card and is read aloud sentence by
 * sentence, and a refused or broken answer ends the card with the failure the code names.
 */
using System.Net;
using System.Text.Json;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Summary;

namespace LorvoLix.Core.Tests.Summary;

public sealed class SummaryTests
{
    /// <summary>
    /// This is a server-sent events body. Its two text events split the second sentence across
    /// chunks, and "Bees carry pollen. A third " plus "of food depends on them." joins into the
    /// card text. Both the started and the finished events carry balance 4.98.
    /// </summary>
    const string Stream =
        "event: started\ndata: {\"charged\":\"0.02\",\"balance\":\"4.98\"}\n\n" +
        "event: text\ndata: {\"text\":\"Bees carry pollen. A third \"}\n\n" +
        "event: text\ndata: {\"text\":\"of food depends on them.\"}\n\n" +
        "event: finished\ndata: {\"charged\":\"0.02\",\"balance\":\"4.98\",\"truncated\":false}\n\n";

    /// <summary>
    /// Builds a controller whose token provider returns "token-1" for every call. Its second and
    /// third speech delegates append to spoken, its fourth appends "&lt;end&gt;", and every
    /// reported balance goes into balances.
    /// </summary>
    static (SummaryController Controller, List<string> Spoken, List<decimal> Balances) Controller(Uri proxy)
    {
        var spoken = new List<string>();
        var balances = new List<decimal>();
        var client = new SummaryClient(_ => Task.FromResult<string?>("token-1"), proxy);
        var speech = new SummaryController.Speech(() => 0, spoken.Add, spoken.Add, () => spoken.Add("<end>"), () => { },
            _ => { }, () => { });
        return (new SummaryController(client, speech, balances.Add, _ => { }), spoken, balances);
    }

    [Fact]
    public async Task TheStreamedSummaryFillsTheCardAndIsReadBySentence()
    {
        JsonElement? sent = null;
        string? auth = null;
        // The handler keeps the Authorization header and the parsed request body.
        // RootElement.Clone() detaches the element from its JsonDocument, so it stays usable after
        // the handler returns.
        using var proxy = new LoopbackServer(async context =>
        {
            auth = context.Request.Headers["Authorization"];
            sent = JsonDocument.Parse(await StandIn.BodyOf(context)).RootElement.Clone();
            await StandIn.Reply(context, 200, Stream, "text/event-stream");
        });
        var (controller, spoken, balances) = Controller(proxy.BaseUrl);
        TextCardModel? card = null;
        controller.CardShown += c => card = c;

        // The text is padded with spaces so that the check on "text" below proves the controller
        // trims it before sending.
        await controller.Summarize("  A long article about bees.  ", SummaryLength.Short);

        Assert.Equal("Bearer token-1", auth);
        Assert.Equal("summarize", sent!.Value.GetProperty("task").GetString());
        Assert.Equal("short", sent.Value.GetProperty("length").GetString());
        Assert.Equal("A long article about bees.", sent.Value.GetProperty("text").GetString());
        Assert.Equal("Bees carry pollen. A third of food depends on them.", card!.Text);
        Assert.Equal(TextCardPhase.Finished, card.Phase);
        // Speech follows sentence boundaries rather than the stream's chunks. "A third " and "of
        // food depends on them." arrive separately but are spoken as one sentence, followed by the
        // end marker.
        Assert.Equal(["Bees carry pollen. ", "A third of food depends on them.", "<end>"], spoken);
        // There are two balances because both the started and the finished events stamp one.
        Assert.Equal([4.98m, 4.98m], balances);
    }

    /// <summary>
    /// The cases are a 402 credits refusal, a 502 provider error, and a 200 stream that stops after
    /// one text event with no finished event. Each one maps to its own message.
    /// </summary>
    [Theory]
    [InlineData(402, "{\"error\":\"insufficient_credits\"}", "Not enough credits to summarize this text.")]
    [InlineData(502, "{\"error\":\"provider_error\"}", "The summary failed. You were not charged.")]
    [InlineData(200, "event: text\ndata: {\"text\":\"Bees carry\"}\n\n", "The connection dropped. Check the internet and try again.")]
    public async Task ARefusedOrBrokenAnswerFailsTheCardWithItsReason(int status, string answer, string message)
    {
        using var proxy = new LoopbackServer(context => StandIn.Reply(context, status, answer,
            status == 200 ? "text/event-stream" : "application/json"));
        var (controller, _, _) = Controller(proxy.BaseUrl);

        await controller.Summarize("A long article about bees.", SummaryLength.Medium);

        Assert.Equal(TextCardPhase.Failed, controller.Card!.Phase);
        // The expected text goes through Loc.L, so the assertion holds whatever the current
        // localization returns for that message.
        Assert.Equal(Loc.L(message), controller.Card.Failure);
    }
}
