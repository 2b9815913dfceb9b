/*
 * Takes a read's picture of the screen. A display or a rectangle of one, given in screen DIPs, is
 * turned into physical pixels on that display and clipped to it. The pixels come from
 * Windows.Graphics.Capture where CaptureFallback allows it, and from a GDI copy of the screen
 * otherwise or when that capture fails; either way the reader's own windows are left out. The
 * bitmap is encoded as PNG and returned with its pixel size and the same region in DIPs, which is
 * what maps recognized words back onto the screen.
 */
using System.Drawing;
using System.Drawing.Imaging;
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Models;

namespace LorvoLix.App.Platform;

/// <summary>
/// The reader's screen capture: Windows.Graphics.Capture first, the GDI screen copy as the
/// fallback.
/// </summary>
public sealed class GdiScreenCapturer : IScreenCapturer
{
    public Task<CaptureResult> CaptureDisplayAsync(int displayId, CancellationToken ct = default) =>
        Task.Run(() => Capture(WindowsDisplayGeometry.DisplayBoundsDip(displayId), displayId, ct), ct);

    public Task<CaptureResult> CaptureRegionAsync(RectD screenRect, int displayId, CancellationToken ct = default) =>
        Task.Run(() => Capture(screenRect, displayId, ct), ct);

    private static CaptureResult Capture(RectD dip, int displayId, CancellationToken ct)
    {
        var monitor = WindowsDisplayGeometry.PhysicalBounds(displayId);
        if (monitor.Width < 1 || monitor.Height < 1)
            throw new InvalidOperationException("The display to read is no longer connected.");
        // A region reaching past its display's edge is cut at the edge; one wholly outside it
        // leaves nothing to read.
        var physical = Rectangle.Intersect(WindowsDisplayGeometry.DipToPhysical(dip, displayId), monitor);
        if (physical.Width < 1 || physical.Height < 1)
            throw new InvalidOperationException("The area to read is outside the screen.");

        using var bitmap = Grab(monitor, physical, ct);
        ct.ThrowIfCancellationRequested();
        using var png = new MemoryStream();
        bitmap.Save(png, ImageFormat.Png);
        // The DIP rectangle is the clipped one, so the pixel size and the screen rectangle
        // describe the same area.
        return new CaptureResult(png.ToArray(), new PixelSize(bitmap.Width, bitmap.Height),
            WindowsDisplayGeometry.PhysicalToDip(physical, displayId), displayId);
    }

    /// <summary>The pixels of <paramref name="physical"/>, which lies on <paramref name="monitor"/>.</summary>
    private static Bitmap Grab(Rectangle monitor, Rectangle physical, CancellationToken ct)
    {
        if (WindowsGraphicsCapturer.IsAvailable)
        {
            try
            {
                return WindowsGraphicsCapturer.Capture(monitor, physical, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Diagnostics.Log("[capture] Windows.Graphics.Capture failed, copying the screen instead: " + ex.Message);
            }
        }
        return CopyScreen(physical);
    }

    /// <summary>
    /// The GDI copy. CaptureBlt brings layered windows along, which a plain copy would leave
    /// out.
    /// </summary>
    private static Bitmap CopyScreen(Rectangle physical)
    {
        var bitmap = new Bitmap(physical.Width, physical.Height, PixelFormat.Format24bppRgb);
        try
        {
            using (SelfCaptureExclusion.Begin())
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.CopyFromScreen(physical.X, physical.Y, 0, 0, physical.Size,
                    CopyPixelOperation.SourceCopy | CopyPixelOperation.CaptureBlt);
            }
            return bitmap;
        }
        catch
        {
            bitmap.Dispose();
            throw;
        }
    }
}
