/*
 * Reduces a cloud provider's word box, given as a set of points, to a whole-pixel bounding box and
 * then maps it to screen units through the same DisplayGeometry call that TsvParser uses. For
 * example, the points (10.4, 5) and (30.6, 20) give left 10, top 5, width 20 and height 15.
 */
using LorvoLix.Core.Models;
using LorvoLix.Core.Support;

namespace LorvoLix.Core.Ocr.Cloud;

/// <summary>
/// Turning a cloud word's box into a screen rectangle, in one place so the
/// providers cannot drift apart.
///
/// Every box shape is reduced to pixel geometry first, and
/// <see cref="DisplayGeometry.ScreenRectFromPixelBox"/> maps it to screen units.
/// </summary>
public static class CloudWordGeometry
{
    /// <summary>
    /// The bounding box, in image pixels, of the given points, or null when there
    /// are none.
    /// </summary>
    public static (int Left, int Top, int Width, int Height)? PixelBounds(
        IReadOnlyList<(double U, double V)> points)
    {
        if (points.Count == 0)
        {
            return null;
        }
        double minU = double.MaxValue, minV = double.MaxValue,
               maxU = double.MinValue, maxV = double.MinValue;
        foreach (var (u, v) in points)
        {
            if (u < minU)
            {
                minU = u;
            }
            if (v < minV)
            {
                minV = v;
            }
            if (u > maxU)
            {
                maxU = u;
            }
            if (v > maxV)
            {
                maxV = v;
            }
        }
        // Width and height are rounded from the unrounded extent, not from the rounded edges, and
        // Math.Round's default rounds halves to the even neighbour.
        return ((int)Math.Round(minU), (int)Math.Round(minV),
            (int)Math.Round(maxU - minU), (int)Math.Round(maxV - minV));
    }

    public static RectD ScreenRect(
        int left, int top, int width, int height,
        int pixelWidth, int pixelHeight, RectD captureRect) =>
        DisplayGeometry.ScreenRectFromPixelBox(
            left, top, width, height, pixelWidth, pixelHeight, captureRect);
}
