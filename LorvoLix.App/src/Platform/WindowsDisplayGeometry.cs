/*
 * Maps displays to ids that are indices into Screen.AllScreens and converts rectangles between
 * physical pixels and DIPs. A display's scale is its effective DPI over 96, so 144 DPI gives 1.5.
 * Physical-to-DIP divides by the scale, and DIP-to-physical multiplies and rounds. Every call
 * reads Screen.AllScreens afresh, so an id can name a different monitor after displays are added,
 * removed or reordered. Failed lookups fall back to the primary display or to a scale of 1.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using LorvoLix.Core.Capture;
using LorvoLix.Core.Models;

namespace LorvoLix.App.Platform;

public static class WindowsDisplayGeometry
{
    private const double DefaultDpi = 96.0;

    // MDT_EFFECTIVE_DPI in MONITOR_DPI_TYPE (shellscalingapi.h)
    private const int MdtEffectiveDpi = 0;

    // MONITOR_DEFAULTTOPRIMARY
    private const uint MonitorDefaultToPrimary = 0x00000001;

    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(POINT pt, uint dwFlags);

    [DllImport("Shcore.dll")]
    private static extern int GetDpiForMonitor(nint hmonitor, int dpiType, out uint dpiX, out uint dpiY);

    /// <summary>
    /// Display ids are indices into <see cref="Screen.AllScreens"/>.
    /// </summary>
    public static IReadOnlyList<int> DisplayIds
    {
        get
        {
            var screens = Screen.AllScreens;
            var ids = new int[screens.Length];
            for (var i = 0; i < screens.Length; i++) ids[i] = i;
            return ids;
        }
    }

    public static int PrimaryDisplayId
    {
        get
        {
            var screens = Screen.AllScreens;
            for (var i = 0; i < screens.Length; i++)
                if (screens[i].Primary) return i;
            // When no screen is flagged primary, including an empty list, the result is 0.
            return 0;
        }
    }

    /// <summary>
    /// The display under the cursor, falling back to the monitor Windows
    /// picks for the cursor point and then to the primary display.
    /// </summary>
    public static int DisplayIdUnderCursor()
    {
        try
        {
            var cursor = Cursor.Position;
            var screens = Screen.AllScreens;
            for (var i = 0; i < screens.Length; i++)
                if (screens[i].Bounds.Contains(cursor)) return i;

            // Reached when the cursor lies outside every Bounds; MonitorFromPoint then returns the
            // primary monitor's handle, which is matched back to a screen by probing each screen's
            // centre.
            var hmonitor = MonitorFromPoint(new POINT { X = cursor.X, Y = cursor.Y }, MonitorDefaultToPrimary);
            for (var i = 0; i < screens.Length; i++)
                if (MonitorHandleFor(screens[i]) == hmonitor) return i;
        }
        catch
        {
        }
        return PrimaryDisplayId;
    }

    /// <summary>
    /// The display whose physical bounds hold the point; the primary display
    /// when none does.
    /// </summary>
    public static int DisplayIdAt(Point physical)
    {
        try
        {
            var screens = Screen.AllScreens;
            for (var i = 0; i < screens.Length; i++)
                if (screens[i].Bounds.Contains(physical)) return i;
        }
        catch
        {
        }
        return PrimaryDisplayId;
    }

    public static double ScaleFor(int displayId)
    {
        var screen = ScreenForId(displayId);
        // An id outside the current screen list gives a scale of 1.0, so the conversions below
        // leave values unchanged.
        return screen is null ? 1.0 : ScaleForScreen(screen);
    }

    public static Rectangle PhysicalBounds(int displayId) =>
        ScreenForId(displayId)?.Bounds ?? Rectangle.Empty;

    public static RectD DisplayBoundsDip(int displayId)
    {
        var screen = ScreenForId(displayId);
        if (screen is null) return RectD.Zero;
        var scale = ScaleForScreen(screen);
        var b = screen.Bounds;
        // Each edge is divided by this screen's own scale; at 1.5 a physical width of 1920 becomes
        // 1280 DIPs.
        return new RectD(b.X / scale, b.Y / scale, b.Width / scale, b.Height / scale);
    }

    public static RectD PhysicalToDip(Rectangle physical, int displayId)
    {
        var scale = ScaleFor(displayId);
        // ScaleForScreen never returns zero, but this guard keeps a nonpositive scale from
        // dividing by zero or flipping signs.
        if (scale <= 0) scale = 1;
        return new RectD(physical.X / scale, physical.Y / scale, physical.Width / scale, physical.Height / scale);
    }

    public static Rectangle DipToPhysical(RectD dip, int displayId)
    {
        var scale = ScaleFor(displayId);
        if (scale <= 0) scale = 1;
        // Rounds to the nearest pixel; at 1.5 a DIP x of 100.4 becomes 150.6 and then 151.
        var x = (int)Math.Round(dip.X * scale);
        var y = (int)Math.Round(dip.Y * scale);
        var w = (int)Math.Round(dip.Width * scale);
        var h = (int)Math.Round(dip.Height * scale);
        return new Rectangle(x, y, w, h);
    }

    private static Screen? ScreenForId(int displayId)
    {
        var screens = Screen.AllScreens;
        // Negative or too-large ids return null rather than throwing.
        return displayId < 0 || displayId >= screens.Length ? null : screens[displayId];
    }

    private static double ScaleForScreen(Screen screen)
    {
        try
        {
            var hmonitor = MonitorHandleFor(screen);
            if (hmonitor == IntPtr.Zero) return 1.0;
            // A failing HRESULT or a zero DPI gives 1.0; only the horizontal DPI is used.
            if (GetDpiForMonitor(hmonitor, MdtEffectiveDpi, out var dpiX, out _) != 0 || dpiX == 0) return 1.0;
            return dpiX / DefaultDpi;
        }
        catch (DllNotFoundException)
        {
            // A missing Shcore.dll or a missing export also means a scale of 1.0.
            return 1.0;
        }
        catch (EntryPointNotFoundException)
        {
            return 1.0;
        }
    }

    private static nint MonitorHandleFor(Screen screen)
    {
        // The centre of the bounds lies on the monitor itself.
        var bounds = screen.Bounds;
        // Example: bounds at X 1920 with width 1920 give a probe X of 2880.
        var probe = new POINT { X = bounds.X + bounds.Width / 2, Y = bounds.Y + bounds.Height / 2 };
        return MonitorFromPoint(probe, MonitorDefaultToPrimary);
    }

    private struct POINT { public int X; public int Y; }
}
