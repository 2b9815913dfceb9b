/*
 * Remembers which window was in front before the tray took the foreground. A WinEvent hook notes
 * every foreground change on the UI thread; the taskbar, the notification area and this process's
 * own menus are passed over, because clicking the tray icon brings them forward without the user
 * leaving the window they were working in. Capture answers the last such window of another
 * program, CaptureOwn the last one of this program, and OwnInFront looks only at the present.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace LorvoLix.App.UI.Tray;

/// <summary>The window the user last worked in, in another program or in this one.</summary>
internal sealed class ForegroundHistory : IDisposable
{
    private const uint EventSystemForeground = 0x0003;
    private const uint WinEventOutOfContext = 0x0000;

    private delegate void WinEventProc(nint hook, uint eventType, nint window, int objectId,
        int childId, uint thread, uint time);

    [DllImport("user32.dll")]
    private static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint module,
        WinEventProc callback, uint process, uint thread, uint flags);

    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(nint hook);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint window);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint window, StringBuilder name, int capacity);

    /// <summary>The shell's own surfaces a tray click passes through.</summary>
    private static readonly string[] ShellClasses =
        ["Shell_TrayWnd", "Shell_SecondaryTrayWnd", "NotifyIconOverflowWindow", "TopLevelWindowForOverflowXamlIsland"];

    private static readonly uint OwnProcess = (uint)Environment.ProcessId;

    /// <summary>Kept in a field so the collector never frees the callback the hook calls.</summary>
    private readonly WinEventProc _callback;
    private nint _hook;
    private nint _lastOther;
    private nint _lastOwn;
    /// <summary>Whether the last window noted belongs to this process.</summary>
    private bool _lastWasOwn;

    public ForegroundHistory()
    {
        _callback = (_, _, window, _, _, _, _) => Note(window);
        // Out of context, the callback runs on this thread's message loop: the UI thread.
        _hook = SetWinEventHook(EventSystemForeground, EventSystemForeground, 0, _callback, 0, 0,
            WinEventOutOfContext);
        Note(GetForegroundWindow());
    }

    /// <summary>
    /// The window of another program the user was last in, or zero when none is known or it has
    /// closed since.
    /// </summary>
    public nint Capture()
    {
        Note(GetForegroundWindow());
        return _lastOther != 0 && IsWindow(_lastOther) ? _lastOther : 0;
    }

    /// <summary>
    /// This program's window — the player, the main window — when it was the last the user was
    /// in; zero when another program's window came after it.
    /// </summary>
    public nint CaptureOwn()
    {
        Note(GetForegroundWindow());
        return _lastWasOwn && IsWindow(_lastOwn) ? _lastOwn : 0;
    }

    /// <summary>The foreground window when it belongs to this process; zero otherwise.</summary>
    public static nint OwnInFront()
    {
        var window = GetForegroundWindow();
        return window != 0 && IsOwn(window) && !IsPassedOver(window) ? window : 0;
    }

    public void Dispose()
    {
        if (_hook != 0)
        {
            UnhookWinEvent(_hook);
            _hook = 0;
        }
    }

    private void Note(nint window)
    {
        if (window == 0 || IsPassedOver(window)) return;
        _lastWasOwn = IsOwn(window);
        if (_lastWasOwn) _lastOwn = window;
        else _lastOther = window;
    }

    private static bool IsOwn(nint window)
    {
        GetWindowThreadProcessId(window, out var process);
        return process == OwnProcess;
    }

    /// <summary>The taskbar and notification area, and this process's own menus.</summary>
    private static bool IsPassedOver(nint window)
    {
        if (IsOwn(window))
            return Control.FromHandle(window) is ToolStripDropDown;
        var name = new StringBuilder(64);
        GetClassName(window, name, name.Capacity);
        return ShellClasses.Contains(name.ToString());
    }
}
