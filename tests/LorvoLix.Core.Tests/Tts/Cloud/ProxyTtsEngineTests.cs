/*
 * The paid voices: a text read through the proxy engine against a proxy on loopback comes back as
 * audio the device plays, word by word, with the balance the proxy stamps; a body that stops
 * part-way is played out and then handed on with the place to continue from.
 */
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Tts.Cloud;

namespace LorvoLix.Core.Tests.Tts.Cloud;

public sealed class ProxyTtsEngineTests
{
    const string Text = "Reading through the proxy gives audio, and every word is heard.";

    [Fact]
    public async Task ATextBecomesPlayedAudioWithItsWordsAndTheBalance()
    {
        using var proxy = new ProxyStandIn((context, _) => context.Request.Url!.AbsolutePath == "/tts"
            ? ProxyStandIn.Audio(context, Mp3.Silence(2.0), balance: "41.5")
            : Task.Run(() => ProxyStandIn.Status(context, 404)));
        var client = new ProxyTtsClient(_ => Task.FromResult("token-1"), proxy.Address);
        int? openedAt = null;
        decimal? balance = null;
        // The output factory records the sample rate the engine opens the device with. The voice
        // provider ignores its arguments and names a single voice.
        var engine = new ProxyTtsEngine(client, () => ProxyTtsTier.Medium,
            rate => new FastOutput((openedAt = rate).Value), onBalance: b => balance = b,
            voiceProvider: (_, _) => "he-IL-HilaNeural");
        var heard = new Heard();
        heard.Watch(engine);

        heard.Speak(engine, Runs.Of(Text), 0.5f);
        await heard.EndAsync();

        Assert.Empty(heard.Errors);
        Assert.Equal(Runs.Words(Text), heard.Texts(Text));
        Assert.Equal(41.5m, balance);
        // The device is opened at the engine's StandardSampleRate. This test does not show how
        // that rate relates to the audio it decodes.
        Assert.Equal(ProxyTtsEngine.StandardSampleRate, openedAt);
        var request = Assert.Single(proxy.Requests, r => r.Path == "/tts");
        Assert.Equal("Bearer token-1", request.Authorization);
        // The Medium tier goes into the request body as "medium", and the provider's voice name is
        // sent as given.
        Assert.Contains("\"engine\":\"medium\"", request.Body);
        Assert.Contains("\"voice\":\"he-IL-HilaNeural\"", request.Body);
    }

    [Fact]
    public async Task ABodyThatGoesQuietIsPlayedOutAndContinuedFromWhereItStopped()
    {
        var half = Mp3.Silence(1.5);
        // The handler sends 1.5 seconds of audio chunked and flushed, then stays silent for 3000
        // ms. That is far past the client's 400 ms idle timeout, so the stream is cut while the
        // request is still open.
        using var proxy = new ProxyStandIn(async (context, _) =>
        {
            if (context.Request.Url!.AbsolutePath != "/tts") { ProxyStandIn.Status(context, 404); return; }
            context.Response.SendChunked = true;
            await context.Response.OutputStream.WriteAsync(half);
            await context.Response.OutputStream.FlushAsync();
            await Task.Delay(3000);
        });
        var client = new ProxyTtsClient(_ => Task.FromResult("t"), proxy.Address) { StreamIdleTimeout = TimeSpan.FromMilliseconds(400) };
        var engine = new ProxyTtsEngine(client, () => ProxyTtsTier.Medium, rate => new FastOutput(rate),
            voiceProvider: (_, _) => "v");
        var heard = new Heard();
        heard.Watch(engine);

        heard.Speak(engine, Runs.Of(Text), 0.5f);
        await heard.EndAsync();

        var interrupted = Assert.IsType<ProxyStreamInterruptedException>(heard.Failure);
        // The cut is reported as a timeout of kind Network. BytesReceived equals the half sent, so
        // every delivered byte is counted.
        Assert.True(interrupted.Cause.TimedOut);
        Assert.Equal(ProxyFailure.Network, interrupted.Cause.Kind);
        Assert.Equal(half.Length, interrupted.BytesReceived);
        var (resumeAt, _) = Assert.NotNull(heard.FailedAfterStart);
        // The resume offset falls strictly inside the text, past its first character and before
        // its end, so part of the text was played and part is left to continue.
        Assert.InRange(resumeAt, 1, Text.Length - 1);
        Assert.Empty(heard.Errors);
    }
}
