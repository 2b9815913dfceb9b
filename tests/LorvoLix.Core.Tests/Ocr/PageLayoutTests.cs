/*
 * The layout a large capture is planned on: the ink map finds the text whichever way round its
 * colours are and leaves rules out, strip cuts fall in the middle of blank runs and split the ink
 * evenly without crossing protected rows, a column gutter is told from a single column, and the
 * preprocessor only decodes the formats it names.
 */
using LorvoLix.Core.Ocr;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace LorvoLix.Core.Tests.Ocr;

public sealed class PageLayoutTests
{
    const int Width = 100, Height = 120;

    /// <summary>A page with "letters" (5 columns of ink, 3 blank) on the given rows and columns.</summary>
    static byte[] Page(bool darkText, (int Top, int Bottom)[] lines, params (int Left, int Right)[] columns)
    {
        byte paper = darkText ? (byte)250 : (byte)20, ink = darkText ? (byte)10 : (byte)230;
        var pixels = Enumerable.Repeat(paper, Width * Height).ToArray();
        foreach (var (top, bottom) in lines)
            foreach (var (left, right) in columns)
                for (var y = top; y < bottom; y++)
                    for (var x = left; x < right; x++)
                        if ((x - left) % 8 < 5) pixels[y * Width + x] = ink;
        return pixels;
    }

    static readonly (int, int)[] ThreeLines = [(10, 20), (40, 50), (80, 90)];

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void InkIsFoundEitherWayRoundAndRulesAreLeftOut(bool darkText)
    {
        var pixels = Page(darkText, ThreeLines, (10, 60));
        // A rule across the page under the text.
        for (var x = 0; x < Width; x++) pixels[100 * Width + x] = pixels[10 * Width + 10];

        var ink = new OcrInkMap(pixels, Width, Height, OcrInkMap.RuleLength(Height, glyphHeight: 10));

        Assert.Equal(new RowRange(10, 90), ink.InkedRows);
        Assert.Equal([new RowRange(10, 20), new RowRange(40, 50), new RowRange(80, 90)], ink.InkBands());
        Assert.Equal(0, ink.RowInk[100]);
        Assert.Equal(32, ink.RowInk[15]);
        Assert.Equal([false, true, true, true, true, true, false, false, false],
            ink.OccupiedColumns(new RowRange(10, 20))[9..18]);
    }

    [Fact]
    public void AFlatPageHoldsNoInk()
    {
        var ink = new OcrInkMap(Enumerable.Repeat((byte)200, Width * Height).ToArray(), Width, Height, 50);

        Assert.Null(ink.InkedRows);
        Assert.Empty(ink.InkBands());
        Assert.Empty(OcrStripPlanner.StripCuts(ink, 3, []));
    }

    [Fact]
    public void CutsSplitTheInkEvenlyInBlankRunsOutsideProtectedRows()
    {
        var ink = new OcrInkMap(Page(true, ThreeLines, (10, 60)), Width, Height, 50);

        var cuts = OcrStripPlanner.StripCuts(ink, 3, [], minBlankRun: 2);
        Assert.Equal([29, 64], cuts);
        Assert.Equal([new RowRange(0, 29), new RowRange(29, 64), new RowRange(64, 120)],
            OcrStripPlanner.Strips(Height, cuts));

        // The gap under the first line is protected: the only cut left is the one below the second.
        Assert.Equal([64], OcrStripPlanner.StripCuts(ink, 3, [new RowRange(15, 45)], minBlankRun: 2));
        // A gap shorter than the minimum blank run takes no cut.
        Assert.Empty(OcrStripPlanner.StripCuts(ink, 3, [], minBlankRun: 31));
    }

    [Fact]
    public void AGutterDownTheWholeTextSplitsThePageAndAMarginDoesNot()
    {
        var twoColumns = new OcrInkMap(Page(true, ThreeLines, (5, 40), (60, 95)), Width, Height, 50);
        var oneColumn = new OcrInkMap(Page(true, ThreeLines, (5, 40)), Width, Height, 50);

        var gutter = new OcrColumnGutter(twoColumns, minGapWidth: 10);
        Assert.True(gutter.SplitsPage);
        Assert.Equal([new RowRange(10, 90)], gutter.ProtectedRows);
        Assert.False(new OcrColumnGutter(oneColumn, minGapWidth: 10).SplitsPage);
    }

    [Fact]
    public void OnlyPngJpegAndBmpAreDecoded()
    {
        using var image = new Image<Rgba32>(40, 20, new Rgba32(255, 255, 255));
        using var png = new MemoryStream();
        image.SaveAsPng(png);
        using var gif = new MemoryStream();
        image.SaveAsGif(gif);

        using var enhanced = ImagePreprocessor.EnhanceImage(png.ToArray(), 2.0);
        Assert.Equal((80, 40), (enhanced.Width, enhanced.Height));
        Assert.Throws<UnknownImageFormatException>(() => ImagePreprocessor.EnhanceImage(gif.ToArray(), 1.0));
    }
}
