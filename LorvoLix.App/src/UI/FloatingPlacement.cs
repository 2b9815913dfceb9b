/*
 * Places a floating window horizontally centred near the top of the working area of the display
 * that held the cursor when placement was requested. It works in device pixels: the DIP inset and
 * the surface shadow are scaled by the ratio of the window's pixel bounds to its DIP width. The
 * window is parked off screen first, and the move is repeated on load, resize and DPI change,
 * because the size is only known after layout.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using DrawingRect = System.Drawing.Rectangle;
using static System.Math;
using LorvoLix.App.Platform;
using LorvoLix.App.UI.Kit;
using WpfRect = System.Windows.Rect;
using WinFormsScreen = System.Windows.Forms.Screen;
using WpfCursor = System.Windows.Input.Cursor;

namespace LorvoLix.App.UI;

/// <summary>Positions a floating window on the display under the cursor.</summary>
public static class FloatingPlacement
{
    private const double OffScreen = -32000;

    /// <summary>
    /// Centres the window horizontally on the working area of the display under
    /// the mouse, <paramref name="inset"/> below its top. The position is computed
    /// in device pixels, with the DIP inset scaled by the window's own DPI, so the
    /// margin holds regardless of the monitor's scaling.
    ///
    /// The window starts off screen while it measures and is moved into place
    /// once its size is known.
    /// </summary>
    public static void TopCentreUnderMouse(Window window, double inset)
    {
        // The screen is captured once, so later re-placements keep using this display even if the
        // cursor moves.
        WinFormsScreen screen = WinFormsScreen.FromPoint(System.Windows.Forms.Cursor.Position);
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = OffScreen;
        window.Top = OffScreen;

        void Place()
        {
            if (window.ActualWidth <= 0)
            {
                return;
            }
            if (FloatingNative.Bounds(window) is not { } bounds)
            {
                return;
            }
            var work = screen.WorkingArea;
            // Pixels per DIP, taken from the window itself. For example, bounds 600 px wide over
            // an ActualWidth of 400 gives 1.5, and an inset of 12 then becomes 18 px. Max(1, …)
            // guards the division.
            double scale = (double)bounds.Width / Max(1, window.ActualWidth);

            // The surface is inset by its own shadow so the overshoot of the
            // entry animation is not clipped: the panel's top edge therefore
            // lies one shadow below the window's, so the window is raised by that much.
            int shadow = (int)Round(KrFloatingSurface.ShadowMargin * scale);
            int margin = (int)Round(inset * scale);
            // Integer centring: a 1920 px work area with a 600 px window starts at work.Left +
            // 660.
            FloatingNative.MoveTo(window, work.Left + (work.Width - bounds.Width) / 2, work.Top + margin - shadow);
        }

        // The size is only known once the element has measured.
        window.Loaded += (_, _) => Place();
        window.SizeChanged += (_, _) => Place();
        window.DpiChanged += (_, _) => Place();
    }
}
