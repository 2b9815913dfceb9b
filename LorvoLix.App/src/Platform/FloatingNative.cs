/*
 * The native side of the floating windows, in physical pixels throughout. Bounds reads a window's
 * rectangle from the HWND, MoveTo and PlaceAt move it without activating it, and MakeNonActivating
 * sets WS_EX_NOACTIVATE so clicks on the window never take the foreground from the app the person
 * is reading in. Foreground and Activate read and hand back the foreground window. A window whose
 * HWND does not exist yet has no bounds and is not moved; MakeNonActivating waits for the HWND.
 */
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace LorvoLix.App.Platform;

/// <summary>Win32 calls on the app's floating windows.</summary>
internal static class FloatingNative
{
    private const int GwlExStyle = -20;
    private const long WsExNoActivate = 0x08000000;

    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoZOrder = 0x0004;
    private const uint SwpNoActivate = 0x0010;

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetWindowRect(nint hwnd, out RECT rect);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll", SetLastError = true, EntryPoint = "GetWindowLong")]
    private static extern int GetWindowLong32(nint hwnd, int index);

    [DllImport("user32.dll", SetLastError = true, EntryPoint = "GetWindowLongPtr")]
    private static extern nint GetWindowLongPtr64(nint hwnd, int index);

    [DllImport("user32.dll", SetLastError = true, EntryPoint = "SetWindowLong")]
    private static extern int SetWindowLong32(nint hwnd, int index, int value);

    [DllImport("user32.dll", SetLastError = true, EntryPoint = "SetWindowLongPtr")]
    private static extern nint SetWindowLongPtr64(nint hwnd, int index, nint value);

    /// <summary>The window that has the foreground now, which may belong to another app.</summary>
    public static nint Foreground() => GetForegroundWindow();

    /// <summary>Hands the foreground to the window; a zero handle does nothing.</summary>
    public static void Activate(nint hwnd)
    {
        if (hwnd != 0)
        {
            SetForegroundWindow(hwnd);
        }
    }

    /// <summary>The window's HWND, or zero before it exists.</summary>
    public static nint Handle(Window window) => new WindowInteropHelper(window).Handle;

    /// <summary>Clicks on the window leave the foreground where it is.</summary>
    public static void MakeNonActivating(Window window)
    {
        var handle = Handle(window);
        if (handle == 0)
        {
            window.SourceInitialized += (_, _) => SetNoActivate(Handle(window));
            return;
        }
        SetNoActivate(handle);
    }

    /// <summary>The window's rectangle on the desktop in physical pixels, or null without an HWND.</summary>
    public static Rectangle? Bounds(Window window)
    {
        var handle = Handle(window);
        if (handle == 0 || !GetWindowRect(handle, out var rect))
        {
            return null;
        }
        return Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
    }

    /// <summary>Moves the window's top-left corner to a physical-pixel point, keeping its size.</summary>
    public static void MoveTo(Window window, int x, int y)
    {
        var handle = Handle(window);
        if (handle != 0)
        {
            SetWindowPos(handle, 0, x, y, 0, 0, SwpNoSize | SwpNoZOrder | SwpNoActivate);
        }
    }

    /// <summary>
    /// Gives the window exactly these physical-pixel bounds. A refused move throws
    /// <see cref="Win32Exception"/>; without an HWND nothing happens.
    /// </summary>
    public static void PlaceAt(Window window, Rectangle bounds)
    {
        var handle = Handle(window);
        if (handle == 0)
        {
            return;
        }
        if (!SetWindowPos(handle, 0, bounds.X, bounds.Y, bounds.Width, bounds.Height, SwpNoZOrder | SwpNoActivate))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }

    private static void SetNoActivate(nint handle)
    {
        if (handle == 0)
        {
            return;
        }
        // The Ptr entry points exist only in 64-bit user32.
        if (IntPtr.Size == 8)
        {
            var style = (long)GetWindowLongPtr64(handle, GwlExStyle);
            SetWindowLongPtr64(handle, GwlExStyle, (nint)(style | WsExNoActivate));
        }
        else
        {
            var style = GetWindowLong32(handle, GwlExStyle);
            SetWindowLong32(handle, GwlExStyle, (int)(style | WsExNoActivate));
        }
    }
}

/// <summary>Shows a window without taking the keyboard focus from whatever has it.</summary>
internal static class UnfocusedShow
{
    private const int SwShowNoActivate = 4;

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ShowWindow(nint hwnd, int command);

    /// <summary>The first showing: WPF creates the HWND and shows it without activating it.</summary>
    public static void Show(Window window)
    {
        window.ShowActivated = false;
        window.Show();
    }

    /// <summary>
    /// A later showing of a window that was hidden: the HWND is shown natively without activation
    /// first, and WPF's own Show then only brings its visibility state in line.
    /// </summary>
    public static void MakeVisible(Window window)
    {
        window.ShowActivated = false;
        var handle = FloatingNative.Handle(window);
        if (handle != 0)
        {
            ShowWindow(handle, SwShowNoActivate);
        }
        window.Show();
    }
}
