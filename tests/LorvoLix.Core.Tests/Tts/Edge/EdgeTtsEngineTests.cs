/*
 * The free online voice: a text read through the Edge engine against a loopback service comes back
 * as audio with the service's word timings, each language in its own voice and at the slider's
 * speed; a service that turns the connection down hands the read to the proxy's basic voice.
 */
using LorvoLix.Core.Settings;
using LorvoLix.Core.Tts.Cloud;
using LorvoLix.Core.Tts.Edge;

namespace LorvoLix.Core.Tests.Tts.Edge;

public sealed class EdgeTtsEngineTests
{
    const string Mixed = "שלום לכולם, hello everyone and welcome.";

    [Fact]
    public async Task EachLanguageIsSpokenInItsVoiceWithTheServicesWordTimings()
    {
        using var service = new EdgeStandIn();
        var engine = new EdgeTtsEngine(() => new AppSettings(), rate => new FastOutput(rate),
            new EdgeTtsClient(service.Address));
        var heard = new Heard();
        heard.Watch(engine);

        heard.Speak(engine, Runs.Of(Mixed), 0.75f);
        await heard.EndAsync();

        Assert.Empty(heard.Errors);
        Assert.Equal(Runs.Words(Mixed), heard.Texts(Mixed));
        Assert.Collection(service.Ssml,
            ssml => Assert.Matches("xml:lang='he-IL'.*name='he-IL-AvriNeural'.*rate='\\+50%'.*שלום לכולם,<", ssml),
            ssml => Assert.Matches("xml:lang='en-US'.*name='en-US-AriaNeural'.*rate='\\+50%'.*hello everyone and welcome.<", ssml));
    }

    [Fact]
    public async Task ARefusedConnectionIsReadByTheProxysBasicVoice()
    {
        using var service = new EdgeStandIn(refuse: true);
        using var proxy = new ProxyStandIn((context, _) => ProxyStandIn.Audio(context, Mp3.Silence(1.5)));
        var reasons = new List<string>();
        var fallback = EdgeCloudFallback.ViaProxy(
            new ProxyTtsClient(_ => Task.FromResult("t"), proxy.Address), reasons.Add);
        var engine = new EdgeTtsEngine(() => new AppSettings(), rate => new FastOutput(rate),
            new EdgeTtsClient(service.Address), cloudFallback: fallback);
        var heard = new Heard();
        heard.Watch(engine);

        heard.Speak(engine, Runs.Of("hello everyone and welcome."), 0.5f);
        await heard.EndAsync();

        Assert.Empty(heard.Errors);
        Assert.Equal(4, heard.Words.Count);
        Assert.Equal(["unavailable"], reasons);
        var request = Assert.Single(proxy.Requests);
        Assert.Equal("/tts/basic", request.Path);
        Assert.Equal("{\"text\":\"hello everyone and welcome.\",\"voice\":\"en-US-AriaNeural\",\"rate\":0}", request.Body);
    }
}
