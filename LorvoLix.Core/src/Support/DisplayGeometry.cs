using LorvoLix.Core.Models;

namespace LorvoLix.Core.Support;

/// <summary>
/// Pure helpers for converting a region-selection gesture into the geometry the session layer needs, kept in
/// LorvoLix.Core (no UI) so the arithmetic is unit-testable headlessly.
/// </summary>
public static class DisplayGeometry
{
    /// <summary>
    /// Converts an image-pixel selection rectangle into screen coordinates, given the screen rectangle that image
    /// was captured from. The caller is responsible for having already scaled the selection from its own windowing
    /// system's coordinates into physical pixels of this image; that windowing-system-specific multiply is the one
    /// piece that stays in the platform layer. Returns <see cref="RectD.Zero"/> when the image has no pixels.
    /// </summary>
    public static RectD ScreenRectFromPixelBox(
        int left, int top, int width, int height, int pixelWidth, int pixelHeight, RectD captureRect)
        => pixelWidth <= 0 || pixelHeight <= 0 ? RectD.Zero : new RectD(
            captureRect.X + ((double)left / pixelWidth) * captureRect.Width,
            captureRect.Y + ((double)top / pixelHeight) * captureRect.Height,
            ((double)width / pixelWidth) * captureRect.Width,
            ((double)height / pixelHeight) * captureRect.Height);
}
