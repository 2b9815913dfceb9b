/*
 * The contrast audit: every pairing the kit paints clears its ratio in every appearance, a pairing
 * below its minimum is reported as a failure, and a translucent ink is judged as it is drawn.
 */
using LorvoLix.Core.Design;

namespace LorvoLix.Core.Tests.Design;

public sealed class ContrastAuditTests
{
    [Fact]
    public void EveryPairingTheKitPaintsClearsItsRatio()
    {
        var results = KrContrastAudit.Run();

        Assert.Empty(results.Where(r => !r.Passed).Select(r => r.ToString()));
        // A pairing limited to the light modes is judged in those two and nowhere else.
        Assert.Equal(2, results.Count(r => r.Pair.Foreground == KrColor.Accent && r.Pair.Background == KrColor.SurfaceSunk));
    }

    [Fact]
    public void APairBelowItsThresholdFails()
    {
        var pair = new KrContrastAudit.Pair(KrColor.InkTertiary, KrColor.Canvas, 7.0, "captions held to the text band");
        var (ink, ground) = KrPalette.AsDrawn(pair.Foreground, pair.Background, KrAppearance.Light);
        var result = new KrContrastAudit.Result(pair, KrAppearance.Light, KrContrast.Ratio(ink, ground));

        Assert.InRange(result.Ratio, 4.5, 7.0);
        Assert.False(result.Passed);
        Assert.StartsWith("FAIL", result.ToString());
    }

    [Fact]
    public void ATranslucentInkIsJudgedOverWhatItIsDrawnOn()
    {
        var white = KrRgba.White();

        Assert.Equal(21.0, KrContrast.Ratio(KrRgba.Black(1), white), 3);
        // Half-black over white is the grey the eye sees, not black.
        Assert.Equal(KrRgba.Hex(0x808080), KrContrast.Flattened(KrRgba.Black(0.5), white));
        Assert.Equal(1.0, KrContrast.Ratio(KrContrast.Flattened(KrRgba.Black(0), white), white), 3);
    }
}
