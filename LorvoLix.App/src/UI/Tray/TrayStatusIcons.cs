/*
 * Supplies the tray's icons: the program's own icon for idle, and the same icon with a small badge
 * in its lower corner for reading, paused and preparing. Load reports whether the caller owns the
 * icon it got; a badged icon is always a new one the caller frees.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LorvoLix.App.UI.Tray;

/// <summary>The state a tray icon's badge shows.</summary>
public enum TrayBadge
{
    Reading,
    Paused,
    Preparing,
}

/// <summary>The idle tray icon and its badged forms.</summary>
internal static class TrayStatusIcons
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(nint handle);

    /// <summary>
    /// The icon embedded in the program's executable, which the caller then owns; when there is
    /// none, the shared system application icon, which the caller must not free.
    /// </summary>
    public static Icon Load(out bool owned)
    {
        try
        {
            if (Environment.ProcessPath is { } path && Icon.ExtractAssociatedIcon(path) is { } icon)
            {
                owned = true;
                return icon;
            }
        }
        catch (Exception error)
        {
            Diagnostics.Log("[tray] the program's icon could not be read: " + error.Message);
        }
        owned = false;
        return SystemIcons.Application;
    }

    /// <summary>
    /// A new icon at the tray's size: <paramref name="icon"/> with the badge for
    /// <paramref name="badge"/> drawn in its lower trailing corner, or null when it cannot be drawn.
    /// </summary>
    public static Icon? WithBadge(Icon icon, TrayBadge badge)
    {
        var size = SystemInformation.SmallIconSize;
        try
        {
            using var bitmap = new Bitmap(size.Width, size.Height);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                using (var sized = new Icon(icon, size))
                    graphics.DrawIcon(sized, new Rectangle(Point.Empty, size));
                DrawBadge(graphics, size, badge);
            }
            var handle = bitmap.GetHicon();
            try
            {
                // FromHandle does not own the handle, so the clone is what the caller keeps.
                using var borrowed = Icon.FromHandle(handle);
                return (Icon)borrowed.Clone();
            }
            finally
            {
                DestroyIcon(handle);
            }
        }
        catch (Exception error)
        {
            Diagnostics.Log($"[tray] the {badge} icon could not be drawn: {error.Message}");
            return null;
        }
    }

    /// <summary>
    /// A dot of a bit under half the icon's width with a light rim, so it reads on a dark or a
    /// light taskbar: green while reading, amber with two bars while paused, grey while preparing.
    /// </summary>
    private static void DrawBadge(Graphics graphics, Size size, TrayBadge badge)
    {
        var diameter = Math.Max(6, size.Width * 7 / 16);
        var dot = new Rectangle(size.Width - diameter, size.Height - diameter, diameter - 1, diameter - 1);
        var fill = badge switch
        {
            TrayBadge.Reading => Color.FromArgb(0x1E, 0x9E, 0x4A),
            TrayBadge.Paused => Color.FromArgb(0xE0, 0x8A, 0x00),
            _ => Color.FromArgb(0x80, 0x80, 0x80),
        };
        using (var brush = new SolidBrush(fill))
            graphics.FillEllipse(brush, dot);
        using (var rim = new Pen(Color.White, 1f))
            graphics.DrawEllipse(rim, dot);

        if (badge != TrayBadge.Paused) return;
        // The pause sign: two bars inside the dot.
        var bar = Math.Max(1, diameter / 6);
        var height = diameter / 2;
        var top = dot.Top + (dot.Height - height) / 2;
        var middle = dot.Left + dot.Width / 2;
        using var white = new SolidBrush(Color.White);
        graphics.FillRectangle(white, middle - bar - bar / 2 - 1, top, bar, height);
        graphics.FillRectangle(white, middle + bar / 2 + 1, top, bar, height);
    }
}
