/*
 * Works out, in device-independent units, where the shortcuts reminder's card and badge sit on
 * screen. CardOrigin puts the card above the badge circle, lined up with the edge on the circle's
 * side of the work area, and moves it below when there is no room above. It then passes the result
 * through Clamp so the whole card ends up inside the work area. DefaultOrigin gives a starting
 * corner inset from the bottom-right, and IsOnScreen checks that a saved origin still fits whole
 * inside at least one monitor's work area.
 */
using LorvoLix.Core.Models;

namespace LorvoLix.Core.ShortcutsReminder;

/// <summary>Where the reminder sits, so it never covers the thing it names.</summary>
/// <remarks>Every size in here is in device-independent units — WPF measures in DIPs,
/// so a 2560x1440 screen at 150% scaling has a 1707x960 working area, and a geometry
/// in physical pixels floats the reminder halfway off the screen.</remarks>
public static class ShortcutsReminderPlacement
{
    /// <summary>Room between the badge and the card — and between the card and the
    /// nearest screen edge.</summary>
    public const double Gap = 8;

    /// <summary>How close to the screen's corner the reminder waits.</summary>
    /// <remarks>A little more breathing room than the badge's own 16 DIP inset, so the
    /// card never touches the bezel and the badge never hangs off it.</remarks>
    public const double CornerInset = 20;

    /// <summary>Where a card of this size sits to answer <paramref name="circle"/>:
    /// above it, on the side the circle favours — flipped below when there is no room
    /// above — and always within <paramref name="work"/>.</summary>
    public static PointD CardOrigin(RectD circle, double cardWidth, double cardHeight,
        RectD work, double gap)
    {
        // On the circle's own side, not the card's: in RTL the card's right edge is
        // laid out at the circle's right, so centring the pair on the window never
        // puts the card under the circle it answers.
        double x = circle.MidX > work.MidX ? circle.Right - cardWidth : circle.X;

        // Above means the card's bottom edge ends gap units over the circle's top. For example,
        // with circle.Y 100, gap 8 and a card 150 high, y is 100 - 8 - 150 = -58.
        double y = circle.Y - gap - cardHeight;   // above, nose up
        // The flip only tests the top of the work area. In the example, with work.Y at 0, -58 is
        // too high, so with circle.Bottom at 140 the card drops to 148. Whether it then fits below
        // is left to the clamp.
        if (y < work.Y) y = circle.Bottom + gap;  // no room above → below

        // Clamping comes last, so it overrides both the side chosen for x and the flip. With a
        // work area 1707 wide, a 300-wide card at x 1500 becomes min(1500, 1707 - 300) = 1407. If
        // the card fits neither above nor below, the clamp sets the final y.
        return Clamp(new PointD(x, y), cardWidth, cardHeight, work);
    }

    /// <summary>A corner of the screen the reader chose.</summary>
    /// <remarks>Never against the bezel — the card sits <paramref name="inset"/> in from the
    /// work area's right-hand edge and its bottom, so the layout has room on every side
    /// instead of pressing the badge into the frame.</remarks>
    public static PointD DefaultOrigin(RectD work, double width, double height,
        double inset)
        => new(work.Right - width - inset, work.Bottom - height - inset);

    /// <summary>True when a saved spot still falls on some monitor's work area. A
    /// monitor may have been unplugged since, and the badge would otherwise wake up
    /// somewhere the reader cannot reach it.</summary>
    public static bool IsOnScreen(PointD origin, double width, double height,
        IEnumerable<RectD> workAreas)
        => workAreas.Any(w => origin.X >= w.X && origin.Y >= w.Y
            && origin.X + width <= w.Right && origin.Y + height <= w.Bottom);

    /// <summary>Slides a rectangle back inside a work area without resizing it.</summary>
    public static PointD Clamp(PointD origin, double width, double height, RectD work)
        => new(Math.Min(Math.Max(origin.X, work.X), work.Right - width),
               Math.Min(Math.Max(origin.Y, work.Y), work.Bottom - height));
}
