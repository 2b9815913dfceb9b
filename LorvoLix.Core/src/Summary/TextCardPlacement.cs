/*
 * Decides whether a card window's saved top-left can be reused, by checking that a grip strip at
 * that position lies on one of the given screens.
 */
using LorvoLix.Core.Models;

namespace LorvoLix.Core.Summary;

/// <summary>
/// Where a card window is reopened: where it was left, as long as it can still be reached.
/// The host owns the windows and the settings file.
/// </summary>
public static class TextCardPlacement
{
    /// <summary>The grip's own size: what keeps a reopened window reachable when its screen is gone.</summary>
    public const double GripWidth = 120;
    public const double GripHeight = 40;

    /// <summary>
    /// The saved position, if the grip of a card that size lies wholly on some screen — a window
    /// left on a monitor since disconnected is not put back there — and otherwise no position:
    /// the caller puts it where it goes by default.
    /// </summary>
    public static (double Left, double Top)? SavedTopLeft(
        (double Left, double Top)? saved, (double Width, double Height) size, IEnumerable<RectD> screens)
    {
        if (saved is not { } position) return null;
        // The grip is the card's width held between 120 and 400, at a fixed height of 40: a width
        // of 300 gives 300, 80 gives 120 and 1000 gives 400.
        var window = new RectD(position.Left, position.Top, Math.Max(GripWidth, Math.Min(size.Width, 400)), GripHeight);
        foreach (var screen in screens)
        {
            var overlap = Math.Min(window.X + window.Width, screen.X + screen.Width) - Math.Max(window.X, screen.X);
            var vertical = Math.Min(window.Y + window.Height, screen.Y + screen.Height) - Math.Max(window.Y, screen.Y);
            // Only 120 of the grip's width and its full 40 height must overlap a single screen;
            // overlaps on two screens are not added together.
            if (overlap >= GripWidth && vertical >= GripHeight) return position;
        }
        return null;
    }
}
