/*
 * Watches every mouse press on the desktop through a low-level mouse hook, so a floating panel
 * that never takes the focus can still close when the person clicks elsewhere. The hook runs on
 * the thread that created the watcher, which must pump messages (the UI thread). Each press is
 * tested against isInside in physical pixels; a press outside posts onOutside to the dispatcher
 * instead of running it inside the hook. Dispose removes the hook once.
 */
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace LorvoLix.App.Platform;

/// <summary>Calls back when a mouse button goes down outside the watched area.</summary>
internal sealed class OutsideClickWatcher : IDisposable
{
    private const int WhMouseLl = 14;
    private const int WmLButtonDown = 0x0201;
    private const int WmRButtonDown = 0x0204;
    private const int WmMButtonDown = 0x0207;
    private const int WmXButtonDown = 0x020B;

    [StructLayout(LayoutKind.Sequential)]
    private struct MSLLHOOKSTRUCT
    {
        public int X, Y;
        public uint MouseData, Flags, Time;
        public nint ExtraInfo;
    }

    private delegate nint HookProc(int code, nint message, nint data);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int hookType, HookProc callback, nint module, uint threadId);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? module);

    private readonly Func<int, int, bool> _isInside;
    private readonly Action _onOutside;
    private readonly Dispatcher _dispatcher;
    /// <summary>Held in a field so the collector never frees the delegate Windows calls.</summary>
    private readonly HookProc _callback;
    private nint _hook;

    public OutsideClickWatcher(Func<int, int, bool> isInside, Action onOutside, Dispatcher dispatcher)
    {
        _isInside = isInside ?? throw new ArgumentNullException(nameof(isInside));
        _onOutside = onOutside ?? throw new ArgumentNullException(nameof(onOutside));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _callback = OnMouse;
        _hook = SetWindowsHookEx(WhMouseLl, _callback, GetModuleHandle(null), 0);
        if (_hook == 0)
        {
            // Without the hook the panel still closes by Escape and by its own commands.
            Diagnostics.Log($"[ui] outside clicks are not watched: error {Marshal.GetLastWin32Error()}");
        }
    }

    public void Dispose()
    {
        if (_hook == 0)
        {
            return;
        }
        UnhookWindowsHookEx(_hook);
        _hook = 0;
    }

    private nint OnMouse(int code, nint message, nint data)
    {
        if (code >= 0 && _hook != 0 && (int)message is WmLButtonDown or WmRButtonDown or WmMButtonDown or WmXButtonDown)
        {
            var press = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(data);
            if (!_isInside(press.X, press.Y))
            {
                _dispatcher.BeginInvoke(_onOutside);
            }
        }
        // The press always goes on to its window; the watcher only looks.
        return CallNextHookEx(_hook, code, message, data);
    }
}
