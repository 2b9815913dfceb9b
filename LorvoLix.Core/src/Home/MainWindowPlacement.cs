/*
 * Turns a saved window rectangle into one that fits the monitors attached now. FitTo first rejects
 * unusable sizes. It then picks the monitor on which the window's top strip lies widest, as long
 * as that width reaches GrabbableStrip, and clamps the size and position inside that monitor.
 * Centered supplies the fallback rectangle on the primary monitor.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorvoLix.Core.Home;

/// <summary>
/// Where the main window was last left — a rectangle in virtual-desktop coordinates plus whether
/// it was maximized — so the reopened app comes back where it was.
///
/// A rectangle saved while a monitor was attached can point at that monitor's coordinates, and
/// when the monitor is unplugged the window would open off-screen. So every saved rectangle is
/// re-anchored onto a monitor that still exists before use.
/// </summary>
public sealed record MainWindowPlacement(
    double Left,
    double Top,
    double Width,
    double Height,
    bool Maximized = false)
{
    /// <summary>The size used on a first launch, or when no usable size was saved.</summary>
    public const double DefaultWidth = 1000;
    public const double DefaultHeight = 700;

    /// <summary>The smallest a saved rectangle is clamped up to — the window is resizable.</summary>
    public const double MinWidth = 780;
    public const double MinHeight = 520;

    /// <summary>
    /// How much of the strip below the window's top edge must lie on some monitor for that
    /// monitor to count as still holding the window, so the window can still be grabbed.
    /// </summary>
    public const double GrabbableStrip = 40;

    /// <summary>
    /// The default rectangle, centred in the given monitor. The size is capped to fit that
    /// monitor, so it never exceeds a small screen.
    /// </summary>
    public static MainWindowPlacement Centered(ScreenArea area)
    {
        // Example: on a 1280 by 720 area at the origin, the size stays 1000 by 700, which gives a
        // left of 140 and a top of 10.
        var width = Math.Min(DefaultWidth, area.Width);
        var height = Math.Min(DefaultHeight, area.Height);
        return new MainWindowPlacement(
            area.Left + (area.Width - width) / 2,
            area.Top + (area.Height - height) / 2,
            width,
            height);
    }

    /// <summary>
    /// The placement to actually use, re-anchored onto a monitor that still exists. A rectangle
    /// with non-finite or non-positive values is replaced by the default centred on
    /// <paramref name="primary"/>; one that reaches no monitor is centred there too, keeping its
    /// maximized flag.
    /// </summary>
    public MainWindowPlacement FitTo(IReadOnlyList<ScreenArea> screens, ScreenArea primary)
    {
        ArgumentNullException.ThrowIfNull(screens);
        if (!IsFinite(Left, Top, Width, Height))
            return Centered(primary);

        // Casting to nullable lets an empty match yield null instead of a default area. Equal
        // overlaps keep the earlier monitor, because OrderByDescending is stable.
        var home = screens
            .Where(s => StripOverlap(s) >= GrabbableStrip)
            .OrderByDescending(StripOverlap)
            .Cast<ScreenArea?>()
            .FirstOrDefault();
        if (home is not { } actual)
            return Centered(primary) with { Maximized = Maximized };

        // The size is raised to the minimum and then capped to the monitor, so on a monitor
        // smaller than the minimum the window still shrinks to fit.
        var width = Math.Min(Math.Max(Width, MinWidth), actual.Width);
        var height = Math.Min(Math.Max(Height, MinHeight), actual.Height);

        // Width never exceeds the monitor, so actual.Right minus width is never below actual.Left,
        // which keeps Clamp's bounds in order. Example: left 1900 and width 800 on a 1920-wide
        // monitor at 0 becomes 1120.
        var left = Math.Clamp(Left, actual.Left, actual.Right - width);
        var top = Math.Clamp(Top, actual.Top, actual.Bottom - height);
        return new MainWindowPlacement(left, top, width, height, Maximized);
    }

    /// <summary>
    /// How wide the window's top strip lies on <paramref name="screen"/> — used both to decide
    /// whether a monitor still holds the window and to pick between monitors it straddles (the
    /// one holding more of it wins).
    /// </summary>
    private double StripOverlap(ScreenArea screen)
    {
        // A monitor counts only if its vertical span reaches into the band GrabbableStrip tall
        // that starts at the window's top edge. The result is just the horizontal overlap width.
        if (Top + GrabbableStrip <= screen.Top || Top >= screen.Bottom)
            return 0;
        var left = Math.Max(Left, screen.Left);
        var right = Math.Min(Left + Width, screen.Right);
        return Math.Max(0, right - left);
    }

    /// <summary>
    /// This relies on the argument order Left, Top, Width, Height, because indexes 2 and 3 are the
    /// size values that must be positive.
    /// </summary>
    private static bool IsFinite(params double[] values) =>
        values.All(double.IsFinite) && values[2] > 0 && values[3] > 0;
}
