/*
 * What dictation does between the engine's text and the caret, through the Core parts the app's
 * controller joins: the cleanup against a stand-in of the proxy and the guard that judges it, the
 * plan refusal that types the text as heard, the tier health that steps a slow tier down and keeps
 * the step, and how the text is spaced against the character before the caret.
 */
using System.Net;
using System.Text.Json;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Dictation;
using LorvoLix.Core.Licensing;

namespace LorvoLix.Core.Tests.Dictation;

public sealed class DictationCleanupTests : IDisposable
{
    const string Heard = "שלום לכולם היום נדבר על הפרויקט החדש";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temporary folder, which
    /// Dispose removes with everything in it.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("lorvolix-dictation-cleanup").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Each client built here hands out "token-1", which the first test expects to see as "Bearer
    /// token-1".
    /// </summary>
    static DictationCloudClient Client(Uri proxy) => new(_ => Task.FromResult<string?>("token-1"), proxy);

    [Fact]
    public async Task TheTidiedTextComesBackWithTheBalanceAndPassesTheGuard()
    {
        JsonElement? sent = null;
        string? auth = null;
        using var proxy = new LoopbackServer(async context =>
        {
            // Clone detaches the element from its JsonDocument, so it can still be read after the
            // handler has returned.
            sent = JsonDocument.Parse(await StandIn.BodyOf(context)).RootElement.Clone();
            auth = context.Request.Headers["Authorization"];
            // The balance goes out as the string "3.10" and is expected back as the decimal 3.10m.
            await StandIn.Reply(context, 200, JsonSerializer.Serialize(new { cleaned = "שלום לכולם, היום נדבר על הפרויקט החדש.", balance = "3.10" }));
        });

        var cleaned = await Client(proxy.BaseUrl).CleanupAsync(Heard);

        Assert.Equal(("dictation_cleanup", Heard, "Bearer token-1"),
            (sent!.Value.GetProperty("task").GetString(), sent.Value.GetProperty("text").GetString(), auth));
        Assert.Equal(3.10m, cleaned!.Balance);
        // The tidied text differs from Heard only by punctuation, which the guard accepts.
        Assert.True(DictationGuard.Accept(Heard, cleaned.Text));
    }

    [Fact]
    public async Task APlanWithoutCleanupIsThrownAndAFailedServiceTypesTheTextAsHeard()
    {
        using var refusing = new LoopbackServer(context => StandIn.Reply(context, 403,
            """{"error":"plan_required","feature":"DictationCleanup","required_plan":"tier2","trial":{"used":10,"cap":10,"remaining":0}}"""));
        using var failing = new LoopbackServer(context => StandIn.Reply(context, 500, """{"error":"boom"}"""));

        // A 403 with plan_required is thrown rather than swallowed, and the feature name
        // "DictationCleanup" maps to the enum member.
        var refusal = await Assert.ThrowsAsync<PlanRequiredException>(() => Client(refusing.BaseUrl).CleanupAsync(Heard));
        Assert.Equal(PremiumFeature.DictationCleanup, refusal.Refusal.Feature);
        // A 500 does not throw: CleanupAsync returns null, so the caller falls back to the raw
        // text.
        Assert.Null(await Client(failing.BaseUrl).CleanupAsync(Heard));
    }

    /// <summary>
    /// Accepted rows change only casing and punctuation; refused rows answer the question, reply
    /// with an assistant's preamble, or hold nothing but spaces.
    /// </summary>
    [Theory]
    [InlineData("hello world how are you", "Hello world, how are you?", true)]
    [InlineData("send the report to dana tomorrow", "Send the report to Dana tomorrow.", true)]
    [InlineData("what is the capital of france", "The capital of France is Paris, a city known for its museums and cafes.", false)]
    [InlineData("hello world how are you", "Sure! Here is a cleaner version.", false)]
    [InlineData("hello world how are you", "   ", false)]
    public void TheGuardKeepsATidyingAndRefusesAnAnswerOrARewrite(string raw, string cleaned, bool accepted) =>
        Assert.Equal(accepted, DictationGuard.Accept(raw, cleaned));

    [Fact]
    public void ASlowTierStepsDownAfterLateUtterancesInARowAndTheStepIsKept()
    {
        var path = Path.Combine(_dir, "health.json");
        // The second argument keys the record to a machine; a record loaded under another key
        // starts clean.
        var health = DictationTierHealth.Load(path, "x64-8c16t-32g-2.1");

        // Four seconds of speech allow 4 × 0.5 × 2 + 1.5 = 5.5 s.
        Assert.False(health.Report(9, 4, DictationTier.WhisperCpu));
        // Second late report in a row; 9 s is over the 5.5 s allowed, but two in a row are not
        // enough.
        Assert.False(health.Report(9, 4, DictationTier.WhisperCpu));
        Assert.False(health.Report(3, 4, DictationTier.WhisperCpu));   // in time: the count starts again
        // The in-time report reset the count, so this late report is the first of a new run.
        Assert.False(health.Report(9, 4, DictationTier.WhisperCpu));
        Assert.False(health.Report(9, 4, DictationTier.WhisperCpu));
        // Third late report in a row: Report returns true and one demotion is recorded.
        Assert.True(health.Report(9, 4, DictationTier.WhisperCpu));
        Assert.False(health.Report(60, 1, DictationTier.Zipformer));   // the last rung never steps down
        // Saved under the same machine key that it was loaded with.
        health.Save(path, "x64-8c16t-32g-2.1");

        // The single demotion survives a save and a reload under the same key; a different key
        // sees none.
        Assert.Equal(1, DictationTierHealth.Load(path, "x64-8c16t-32g-2.1").Demotions);
        Assert.Equal(0, DictationTierHealth.Load(path, "x64-8c16t-32g-2.2").Demotions);
    }

    [Theory]
    [InlineData(" hello ", "start", "hello")]
    [InlineData("hello", "a", " hello")]
    [InlineData("hello", " ", "hello")]
    [InlineData("hello", "(", "hello")]
    [InlineData(", then", "a", ", then")]
    [InlineData("hello", "unknown", "hello")]
    public void TheTextIsSpacedAgainstTheCharacterBeforeTheCaret(string text, string before, string typed)
    {
        // "start" and "unknown" choose those two cases; any other string supplies its first
        // character as the character before the caret.
        CaretContext context = before switch
        {
            "start" => new CaretContext.Start(),
            "unknown" => new CaretContext.Unknown(),
            _ => new CaretContext.After(before[0]),
        };
        // Per the rows: outer spaces are trimmed, and one space is added only after a letter, not
        // after a space or "(", not before a leading comma, and not when the context is unknown.
        Assert.Equal(typed, DictationText.Spaced(text, context));
    }
}
