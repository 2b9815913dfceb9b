/*
 * Immutable capture record: encoded image bytes, their pixel size, the same region in DIPs, and
 * the display it came from.
 */
namespace LorvoLix.Core.Models;

/// <summary>A captured region of one display.</summary>
/// <remarks>
/// PixelSize is the bitmap size in physical pixels; ScreenRect is the same region in
/// DIPs. Downscaling for OCR scales both proportionally, which is what makes the
/// mapping back to the screen a single ratio.
/// </remarks>
public sealed class CaptureResult
{
    public byte[] PngBytes { get; }
    public PixelSize PixelSize { get; }
    public RectD ScreenRect { get; }
    public int DisplayId { get; }

    /// <summary>
    /// Nothing is validated, and the array reference is kept as passed.
    /// </summary>
    public CaptureResult(byte[] pngBytes, PixelSize pixelSize, RectD screenRect, int displayId)
    {
        PngBytes = pngBytes;
        PixelSize = pixelSize;
        ScreenRect = screenRect;
        DisplayId = displayId;
    }
}
