/*
 * Automatic nikud while reading: the session the app builds vocalizes the Hebrew of a text read
 * through the nakdan service (on loopback here) and speaks the pointed text, passing the English
 * through untouched; without the licence the read stays plain and the service is never asked, and
 * a service that fails leaves the read plain rather than ending it.
 */
using System.Text.Json;
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Licensing;
using LorvoLix.Core.Models;
using LorvoLix.Core.Nikud;
using LorvoLix.Core.Reader;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Tests.Tts;
using LorvoLix.Core.Tts.Cloud;
using static LorvoLix.Core.Tests.Reader.ReadingSessionTests;

namespace LorvoLix.Core.Tests.Nikud;

public sealed class NikudReadingTests
{
    const string Text = "שלום עולם. Hello";
    const string Pointed = "שָׁלוֹם עוֹלָם. Hello";

    /// <summary>The service's answer for "שלום עולם": one token per word, each option in another of its shapes.</summary>
    const string Tokens =
        """[{"word":"שלום","options":[["שָׁלוֹם",{}]]},{"word":" ","sep":true},{"word":"עולם","options":["עוֹלָ|ם"]}]""";

    [Theory]
    [InlineData(true, 200, Pointed)]
    [InlineData(false, 200, Text)]
    [InlineData(true, 500, Text)]
    public async Task TheHebrewOfAReadIsSpokenWithItsPointsWhenEntitled(bool entitled, int status, string spoken)
    {
        var asked = new List<string>();
        using var nakdan = new LoopbackServer(async context =>
        {
            var data = JsonDocument.Parse(await StandIn.BodyOf(context)).RootElement.GetProperty("data").GetString()!;
            lock (asked) asked.Add(data);
            await StandIn.Reply(context, status, status == 200 ? Tokens : "{}");
        });
        var ui = new UiQueue();
        AppSettings settings = null!;
        var (router, voice) = RoutingTtsEngineTests.Router(TtsEngineKind.OnDevice,
            new ProxyTtsClient(_ => Task.FromResult("t"), nakdan.BaseUrl), nakdan.BaseUrl, s => settings = s);
        settings.NikudEnabled = true;
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(ui);
        var session = new ReadingSession(new Screen(), new NoRecognizer(), new NoTranslator(), router, new Overlay(),
            new NoVoices(), new Warmup(), () => settings);
        SynchronizationContext.SetSynchronizationContext(previous);
        // As AppCoordinator sets it, with the service's address in place of Dicta's.
        var license = entitled ? new GrantedLicense(PremiumFeature.Nikud) : new GrantedLicense();
        session.Nikud = new NikudService(new NikudClient(nakdan.BaseUrl.ToString()), license, () => settings);
        string? shown = null;
        var finished = false;
        session.OnReadingText = text => shown ??= text;
        session.OnReadFinished = () => finished = true;

        ui.Do(() => session.ReadText(Text));

        Assert.True(await ui.Until(() => finished));
        Assert.Equal(spoken, shown);
        Assert.Equal(spoken, string.Concat(Assert.Single(voice.Reads).Select(r => r.Text)));
        Assert.Equal(entitled ? ["שלום עולם"] : [], asked);
    }

    sealed class NoRecognizer : ITextRecognizer
    {
        public string EngineName => "none";
        public Task<RecognizedText> RecognizeAsync(CaptureResult capture, CancellationToken ct = default) =>
            throw new InvalidOperationException("a text read recognizes nothing");
    }
}
