/*
 * Recognizing a capture: Tesseract on this machine reads a Hebrew and an English line with a box
 * for each word, a blank capture is the no-text answer, the cloud engine is tried first when the
 * settings pick it and the device reads in its place when the proxy fails or the machine is
 * offline, and a large page is read in strips cut at its blank rows.
 */
using System.Runtime.CompilerServices;
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Licensing;
using LorvoLix.Core.Models;
using LorvoLix.Core.Ocr;
using LorvoLix.Core.Ocr.Cloud;
using LorvoLix.Core.Settings;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace LorvoLix.Core.Tests.Ocr;

/// <remarks>Tesseract runs use every core; the classes that run it take turns.</remarks>
[Collection("Tesseract")]
public sealed class TextRecognitionTests
{
    /// <summary>"שלום עולם" over "Hello world", rendered at 600x200 pixels.</summary>
    public static byte[] TwoLines() => File.ReadAllBytes(Path.Combine(Folder(), "two-lines.png"));

    public const string TwoLinesText = "שלום עולם\nHello world";

    static string Folder([CallerFilePath] string file = "") => Path.GetDirectoryName(file)!;

    /// <summary>A capture of these pixels shown at half size (a 200% display) at (100, 50).</summary>
    public static CaptureResult Capture(byte[] png)
    {
        var info = Image.Identify(png);
        return new CaptureResult(png, new PixelSize(info.Width, info.Height),
            new RectD(100, 50, info.Width / 2.0, info.Height / 2.0), displayId: 1);
    }

    public static byte[] Blank(int width = 300, int height = 120)
    {
        using var image = new Image<Rgba32>(width, height, new Rgba32(255, 255, 255));
        using var png = new MemoryStream();
        image.SaveAsPng(png);
        return png.ToArray();
    }

    public static async Task<ITextRecognizer> Tesseract() =>
        await TesseractTextRecognizer.DetectAsync() ?? throw new InvalidOperationException("tesseract with heb and eng is not installed");

    [Fact]
    public async Task TesseractReadsAHebrewAndAnEnglishLineWithTheirBoxes()
    {
        var capture = Capture(TwoLines());

        var text = await (await Tesseract()).RecognizeAsync(capture);

        Assert.Equal(TwoLinesText, text.Text);
        Assert.Equal(["שלום", "עולם", "Hello", "world"], text.Words.Select(w => w.Text));
        Assert.All(text.Words, w => Assert.Equal(w.Text, text.Text.Substring(w.Range.Location, w.Range.Length)));
        Assert.All(text.Words, w => Assert.True(
            w.Bounds.X >= 100 && w.Bounds.Right <= 400 && w.Bounds.Y >= 50 && w.Bounds.Bottom <= 150, $"{w.Text} at {w.Bounds}"));
        var (shalom, olam, hello) = (text.Words[0].Bounds, text.Words[1].Bounds, text.Words[2].Bounds);
        Assert.True(shalom.X > olam.Right, "the first Hebrew word is read from the right");
        Assert.True(hello.Y > shalom.Bottom, "the English line is under the Hebrew one");
    }

    [Fact]
    public async Task ABlankCaptureIsTheNoTextAnswer()
    {
        var error = await Assert.ThrowsAsync<OcrException>(
            async () => await (await Tesseract()).RecognizeAsync(Capture(Blank())));

        Assert.Equal(OcrFailure.NoText, error.Kind);
    }

    [Theory]
    [InlineData(200, true, "ענן")]
    [InlineData(502, true, TwoLinesText)]
    [InlineData(402, true, TwoLinesText)]
    [InlineData(200, false, TwoLinesText)]
    public async Task TheCloudEngineReadsFirstAndTheDeviceStandsInWhenItCannot(int status, bool online, string expected)
    {
        var requests = 0;
        using var proxy = new LoopbackServer(async context =>
        {
            Interlocked.Increment(ref requests);
            Assert.Equal("/ocr", context.Request.Url!.AbsolutePath);
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(
                """{"text":"ענן","words":[{"text":"ענן","x":10,"y":20,"width":40,"height":30,"line":"1"}]}"""u8.ToArray());
        });
        var settings = new AppSettings { OcrEngine = OcrEngineKind.CloudPremium };
        var failures = new List<Exception>();
        var recognizer = new SettingsDrivenTextRecognizer(
            await Tesseract(), () => settings, new AllAccessLicense(),
            makeHosted: () => new ProxyOcrRecognizer(new ProxyOcrClient(_ => Task.FromResult("token"), proxy.BaseUrl)),
            connectivity: new Connectivity(online),
            onHostedFailure: failures.Add);

        var text = await recognizer.RecognizeAsync(Capture(TwoLines()));

        Assert.Equal(expected, text.Text);
        // Offline with the offline-first entitlement, the cloud is not even asked.
        Assert.Equal(online ? 1 : 0, requests);
        Assert.Equal(status == 200 ? 0 : 1, failures.Count);
        if (status != 200)
            Assert.Equal(status, Assert.IsType<ProxyException>(failures[0]).StatusCode);
        if (expected == "ענן")
            Assert.Equal(new RectD(105, 60, 20, 15), text.Words.Single().Bounds);
    }

    [Fact]
    public async Task ALargePageIsReadInStripsCutAtItsBlankRows()
    {
        const int width = 2000, height = 1000;
        using var page = new Image<Rgba32>(width, height, new Rgba32(255, 255, 255));
        // Six lines of 30-pixel "letters".
        for (var line = 0; line < 6; line++)
            for (var y = 80 + line * 150; y < 110 + line * 150; y++)
                for (var x = 100; x < 1800; x++)
                    if (x % 24 < 14) page[x, y] = new Rgba32(0, 0, 0);
        using var png = new MemoryStream();
        page.SaveAsPng(png);
        var passes = new List<(TesseractPass Pass, int Height)>();
        var reader = new TesseractPageReader((image, pass, _) =>
        {
            var size = Image.Identify(image);
            lock (passes) passes.Add((pass, size.Height));
            // Each read finds one 30-pixel word five rows down.
            return Task.FromResult("level\tpage_num\tblock_num\tpar_num\tline_num\tword_num\tleft\ttop\twidth\theight\tconf\ttext\n" +
                "5\t1\t1\t1\t1\t1\t100\t5\t200\t30\t95\tword\n");
        }, processorCount: 4);

        using var read = await reader.ReadAsync(png.ToArray(), forceLegacy: false);

        Assert.Equal(TesseractOcrPath.SampledStrips, read.Run.Path);
        Assert.Equal(2, read.Run.Strips);
        var cut = Assert.Single(read.Run.Cuts);
        // The cut falls in the blank run between the third and fourth lines, halving the ink.
        Assert.InRange(cut, 410, 529);
        Assert.DoesNotContain(passes, p => p.Pass == TesseractPass.Whole);
        Assert.Contains(passes, p => p.Height == cut);
        // The strips' words come back at page rows: five rows under each strip's top.
        var tops = read.Tsv.Split('\n').Select(l => l.Split('\t')).Where(f => f[0] == "5").Select(f => f[7]);
        Assert.Equal(["5", (cut + 5).ToString()], tops);
    }

    sealed class Connectivity(bool online) : IConnectivity
    {
        public bool IsOnline => online;
    }
}
