/*
 * Speaking a text: every read goes through the router, which reads with the engine the settings
 * choose, and moves a read the chosen engine cannot speak onto the fallback voice, saying why. The
 * engines are the ones the app wires (the proxy engine, the online voice) against services on
 * loopback; the system voice is a recording double, as it is Windows' own.
 */
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Licensing;
using LorvoLix.Core.Models;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Tts;
using LorvoLix.Core.Tts.Cloud;
using LorvoLix.Core.Tts.Edge;

namespace LorvoLix.Core.Tests.Tts;

public sealed class RoutingTtsEngineTests
{
    const string Text = "A short text to read aloud.";

    /// <summary>The system voice: speaks every run at once, word by word.</summary>
    internal sealed class SystemVoice : ITtsEngine
    {
        /// <summary>
        /// Each Speak call adds its whole run list, so a test can count the reads that reached the
        /// system voice and compare the runs it got.
        /// </summary>
        public readonly List<IReadOnlyList<SpeechRun>> Reads = [];
        public Action<TextRange, double>? OnWordBoundary { get; set; }
        public Action? OnFinish { get; set; }
        public Action<string>? OnError { get; set; }
        public Action? OnSpeechStarted { get; set; }
        public bool IsSpeaking => false;
        public bool IsPaused => false;

        public void Speak(IReadOnlyList<SpeechRun> runs, float rate)
        {
            Reads.Add(runs);
            OnSpeechStarted?.Invoke();
            // Word ranges are built with each run's GlobalOffset, so reported locations index the
            // whole source text, which is what Heard.Texts slices.
            foreach (var run in runs)
            foreach (var word in CloudHighlightEstimate.WordRanges(run.Text, run.GlobalOffset))
                OnWordBoundary?.Invoke(word, 0);
            OnFinish?.Invoke();
        }

        public void Pause() { }
        public void Resume() { }
        public void Stop() { }
        public bool Seek(int globalOffset) => false;
    }

    /// <summary>The engines and the router as AppCoordinator joins them; the reading session speaks through it too.</summary>
    internal static (RoutingTtsEngine Router, SystemVoice System) Router(
        TtsEngineKind chosen, ProxyTtsClient client, Uri edge, Action<AppSettings>? adjust = null)
    {
        // Every engine and the router read settings through closures over this one object, so a
        // change made later through the reference handed to adjust is seen during a read.
        var settings = new AppSettings { TtsEngine = chosen };
        adjust?.Invoke(settings);
        var system = new SystemVoice();
        // Both proxy engines share one client and differ only in the tier their closure returns.
        var registry = new TtsEngineRegistry(TtsProviders.OnDevice(system),
        [
            TtsProviders.Edge(new EdgeTtsEngine(() => settings, rate => new FastOutput(rate), new EdgeTtsClient(edge))),
            TtsProviders.CloudMedium(new ProxyTtsEngine(client, () => ProxyTtsTier.Medium, rate => new FastOutput(rate)), () => true),
            TtsProviders.CloudBest(new ProxyTtsEngine(client, () => ProxyTtsTier.Best, rate => new FastOutput(rate)), () => true),
        ]);
        var router = new RoutingTtsEngine(registry, () => settings, new MemorySecrets(),
            new GrantedLicense(PremiumFeature.PremiumVoices), new AlwaysOnlineConnectivity(), recordsSpokenAudio: true);
        return (router, system);
    }

    // The kind is named as text: an engine kind with other names may print as one of them.
    [Theory]
    [InlineData("Edge", "")]
    [InlineData("CloudMedium", "\"engine\":\"medium\"")]
    [InlineData("CloudBest", "\"engine\":\"best\"")]
    public async Task ATextIsReadByTheEngineTheSettingsChoose(string kind, string reached)
    {
        var chosen = Enum.Parse<TtsEngineKind>(kind);
        using var edge = new EdgeStandIn();
        // The proxy answers /tts with 1.5 s of silent MP3 and 404 for any other path, so a cloud
        // read succeeds only by reaching /tts.
        using var proxy = new ProxyStandIn((context, _) => context.Request.Url!.AbsolutePath == "/tts"
            ? ProxyStandIn.Audio(context, Mp3.Silence(1.5))
            : Task.Run(() => ProxyStandIn.Status(context, 404)));
        var (router, system) = Router(chosen, new ProxyTtsClient(_ => Task.FromResult("t"), proxy.Address), edge.Address);
        var heard = new Heard();
        heard.Watch(router);

        heard.Speak(router, Runs.Of(Text), 0.5f);
        await heard.EndAsync();

        Assert.Empty(system.Reads);
        Assert.Equal(Runs.Words(Text), heard.Texts(Text));
        Assert.Equal(chosen, router.ActiveEngineKind);
        Assert.Equal([chosen], router.SpokenLog.EngineKinds);
        bool viaEdge = edge.Ssml.Count > 0;
        Assert.Equal(chosen == TtsEngineKind.Edge, viaEdge);
        if (!viaEdge) Assert.Contains(proxy.Requests, r => r.Path == "/tts" && r.Body.Contains(reached));
    }

    [Fact]
    public async Task AReadWhoseCreditRanOutIsReadByTheSystemVoiceAndSaysWhy()
    {
        using var edge = new EdgeStandIn();
        // Every /tts request gets 402, which the client passes to onInsufficientCredits with the
        // tier it was reading at, Best here.
        using var proxy = new ProxyStandIn((context, _) => Task.Run(() =>
            ProxyStandIn.Status(context, context.Request.Url!.AbsolutePath == "/tts" ? 402 : 404)));
        var exhausted = new List<ProxyTtsTier>();
        var client = new ProxyTtsClient(_ => Task.FromResult("t"), proxy.Address, onInsufficientCredits: exhausted.Add);
        var (router, system) = Router(TtsEngineKind.CloudBest, client, edge.Address);
        var reports = new List<TtsFallbackReport>();
        router.OnFallback = reports.Add;
        var metered = new List<(TtsEngineKind, Exception?)>();
        router.OnMeteredFallback = (kind, failure) => metered.Add((kind, failure));
        var heard = new Heard();
        heard.Watch(router);

        var runs = Runs.Of(Text);
        heard.Speak(router, runs, 0.5f);
        await heard.EndAsync();

        // The system voice receives the same run list, so the fallback reads the whole text from
        // its start.
        Assert.Equal([runs], system.Reads);
        Assert.Equal(Runs.Words(Text), heard.Texts(Text));
        Assert.Equal([ProxyTtsTier.Best], exhausted);
        var report = Assert.Single(reports);
        // BeforeAudio and 402 match a refusal that came before any audio, and LocalVoiceSpoke is
        // expected true because the system voice read the text.
        Assert.Equal((TtsEngineKind.CloudBest, TtsFallbackCause.OutOfCredit, 402, TtsFallbackStage.BeforeAudio, true),
            (report.From, report.Cause, report.HttpStatus, report.Stage, report.LocalVoiceSpoke));
        var (kind, failure) = Assert.Single(metered);
        Assert.Equal(TtsEngineKind.CloudBest, kind);
        Assert.Equal(LorvoLix.Core.Cloud.ProxyFailure.InsufficientCredits, Assert.IsType<LorvoLix.Core.Cloud.ProxyException>(failure).Kind);
        // The paid voice played nothing, so only the system voice counts as heard.
        Assert.Equal([TtsEngineKind.OnDevice], router.SpokenLog.EngineKinds);
    }

    [Fact]
    public async Task TheOnlineVoiceTurnedDownFallsBackToTheSystemVoice()
    {
        using var edge = new EdgeStandIn(refuse: true);
        var (router, system) = Router(TtsEngineKind.Edge, new ProxyTtsClient(_ => Task.FromResult("t"), edge.Address), edge.Address);
        var reports = new List<TtsFallbackReport>();
        router.OnFallback = reports.Add;
        var heard = new Heard();
        heard.Watch(router);

        heard.Speak(router, Runs.Of(Text), 0.5f);
        await heard.EndAsync();

        Assert.Single(system.Reads);
        Assert.Empty(heard.Errors);
        var report = Assert.Single(reports);
        Assert.Equal((TtsEngineKind.Edge, TtsFallbackCause.Unavailable, "http_403", 403),
            (report.From, report.Cause, report.Reason, report.HttpStatus));
    }

    [Fact]
    public async Task ASpeedChangeReachesACloudVoiceWhileItPlays()
    {
        using var edge = new EdgeStandIn();
        // The proxy sends one second of audio, stalls for 1.5 s and then sends another second, so
        // the read is still going when the speed changes.
        using var proxy = new ProxyStandIn(async (context, _) =>
        {
            if (context.Request.Url!.AbsolutePath != "/tts") { ProxyStandIn.Status(context, 404); return; }
            context.Response.SendChunked = true;
            await context.Response.OutputStream.WriteAsync(Mp3.Silence(1.0));
            await context.Response.OutputStream.FlushAsync();
            await Task.Delay(1500);
            await context.Response.OutputStream.WriteAsync(Mp3.Silence(1.0));
        });
        AppSettings? live = null;
        var (router, _) = Router(TtsEngineKind.CloudMedium, new ProxyTtsClient(_ => Task.FromResult("t"), proxy.Address),
            edge.Address, s => live = s);
        var heard = new Heard();
        heard.Watch(router);

        heard.Speak(router, Runs.Of(Text), 0.5f);
        await heard.Started.Task.WaitAsync(TimeSpan.FromSeconds(10));
        while (router.SpokenPieces.Count == 0) await Task.Delay(10);
        live!.CloudMediumSpeechRate = 1.0f;

        // The read started at 0.5 and the new rate is 1.0, which doubles the pace; that is why a
        // piece logged afterwards is expected with PlaybackRate 2.0 (1.0 / 0.5).
        Assert.True(router.TryApplyLiveSpeed(1.0f));
        await heard.EndAsync();
        Assert.Empty(heard.Errors);
        // What was heard from here on is logged at double speed, so saving it keeps the pace heard.
        Assert.Contains(router.SpokenPieces, p => p is LorvoLix.Core.Audio.HeardMp3 { PlaybackRate: 2.0f });
    }
}
