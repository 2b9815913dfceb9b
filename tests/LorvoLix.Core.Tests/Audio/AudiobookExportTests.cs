/*
 * Saving a document as an audiobook with a premium voice: the proxy's audio, fetched on loopback,
 * is written as one MP3 that decodes whole, as long as the audio it was made from, with a chapter
 * mark where each chapter starts; a document without chapters (a text file) is saved as one run
 * with no marks. Credit that runs out partway ends the export with no file behind;
 * a proxy that asks to be left alone is asked again after the pause it named. The free online
 * voice renders a document's pieces side by side and hands them back in reading order.
 */
using LorvoLix.Core.Audio;
using LorvoLix.Core.Audio.Streaming;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Documents;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Tests.Documents;
using LorvoLix.Core.Tests.Tts;
using LorvoLix.Core.Tts.Cloud;
using LorvoLix.Core.Tts.Edge;

namespace LorvoLix.Core.Tests.Audio;

public sealed class AudiobookExportTests : IDisposable
{
    static readonly string[] Sections = ["Chapter one\nThe first part.", "Still the first chapter.", "Chapter two\nThe second part."];
    readonly string _dir = Directory.CreateTempSubdirectory("lorvolix-audiobook").FullName;
    readonly List<TimeSpan> _waits = [];

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    Task<AudiobookExportResult> ExportAsync(ProxyStandIn proxy) => ExportAsync(proxy, Sections, [0, 2]);

    Task<AudiobookExportResult> ExportAsync(ProxyStandIn proxy, IReadOnlyList<string> sections, IReadOnlyList<int> chapterStarts) =>
        AudioExporter.ExportAudiobookAsync(sections, chapterStarts, new AppSettings(),
        new CloudExportRenderer(new ProxyExportSpeechClient(new ProxyTtsClient(_ => Task.FromResult("t"), proxy.Address)),
            () => ProxyTtsTier.Medium, delay: (wait, _) => { _waits.Add(wait); return Task.CompletedTask; }),
        Path.Combine(_dir, "book"));

    [Fact]
    public async Task ABookIsSavedAsOnePlayableMp3OfItsLengthWithItsChapters()
    {
        using var proxy = new ProxyStandIn((context, _) => ProxyStandIn.Audio(context, Mp3.Silence(1.2)));

        var result = await ExportAsync(proxy);

        Assert.Equal(Path.Combine(_dir, "book.mp3"), result.Path);
        var bytes = File.ReadAllBytes(result.Path);
        var decoder = new Mp3StreamDecoder();
        decoder.Feed(bytes);
        decoder.Finish();
        Assert.Equal(0, decoder.DamagedFrames);
        Assert.Equal(3 * 1.2, decoder.ProducedSamples / 24000.0, 3);
        Assert.Equal([("Chapter one", 0.0), ("Chapter two", 2.4)],
            result.Chapters.Select(c => (c.Title, Math.Round(c.StartSeconds, 3))));
        Assert.Equal([result.Path], Directory.GetFiles(_dir));
    }

    [Fact]
    public async Task ADocumentWithoutChaptersIsSavedAsOneRunWithNoChapterMarks()
    {
        using var proxy = new ProxyStandIn((context, _) => ProxyStandIn.Audio(context, Mp3.Silence(1.2)));
        var document = DocumentImporter.Import(DocumentFiles.Write(_dir, "notes.txt"));

        var result = await ExportAsync(proxy, document.Sections, document.ChapterStartSections);

        Assert.Empty(result.Chapters);
        Assert.Equal(1.2, Mp3Duration.Seconds(File.ReadAllBytes(result.Path)), 3);
    }

    [Fact]
    public async Task CreditThatRunsOutPartwayLeavesNoFileAndSaysWhy()
    {
        int asked = 0;
        using var proxy = new ProxyStandIn((context, _) => Interlocked.Increment(ref asked) == 1
            ? ProxyStandIn.Audio(context, Mp3.Silence(1.2))
            : Task.Run(() => ProxyStandIn.Status(context, 402)));

        var error = await Assert.ThrowsAsync<ProxyException>(() => ExportAsync(proxy));

        Assert.Equal(ProxyFailure.InsufficientCredits, error.Kind);
        // Not asked again: more requests would not bring the credit back.
        Assert.Equal(2, asked);
        Assert.Empty(_waits);
        Assert.Empty(Directory.GetFiles(_dir));
    }

    [Fact]
    public async Task ARateLimitedRequestIsAskedAgainAfterThePauseTheProxyNamed()
    {
        int asked = 0;
        using var proxy = new ProxyStandIn((context, _) =>
        {
            if (Interlocked.Increment(ref asked) > 1) return ProxyStandIn.Audio(context, Mp3.Silence(1.2));
            context.Response.Headers["Retry-After"] = "5";
            ProxyStandIn.Status(context, 429);
            return Task.CompletedTask;
        });

        var result = await ExportAsync(proxy);

        Assert.Equal([TimeSpan.FromSeconds(5)], _waits);
        Assert.Equal(4, asked);
        Assert.True(File.Exists(result.Path));
    }

    [Fact]
    public async Task TheFreeVoiceRendersADocumentsPiecesInReadingOrder()
    {
        using var service = new EdgeStandIn();
        var renderer = new EdgeExportRenderer(new EdgeTtsClient(service.Address));

        var segments = await renderer.RenderSegmentsAsync(Runs.Of("שלום לכולם, hello everyone and welcome. שלום"), 0.5f);

        // Two, four and one words of the service's audio, in that order.
        Assert.Equal([2, 4, 1], segments.Select(s => (int)Math.Round(Mp3Duration.Seconds(s) / EdgeStandIn.SecondsPerWord)));
        Assert.Equal(3, service.Ssml.Count);
    }
}
