/*
 * Keeps one borderless, transparent WPF window over whichever display was last presented, and
 * draws a shared highlight surface on it from any thread. Present picks a display, records its
 * virtual-screen origin, builds the window on first use and places it there. The MoveHighlight
 * calls then shift incoming virtual-screen rects by that origin before handing them to the
 * surface. Every public call is moved to the UI thread through OnUi, so the fields are only
 * touched there. A display-settings change tears the window down and, if it was presented,
 * presents it again; Present must come before any highlight is drawn.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using LorvoLix.App.Platform;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Highlight;
using LorvoLix.Core.Models;
using Microsoft.Win32;

namespace LorvoLix.App.UI;

/// <summary>
/// A click-through, always-on-top overlay that covers a whole display and paints the word and
/// sentence glows. Owned by the application — never Quavolio.
///
/// <para>What it draws is <see cref="ScreenHighlightSurface"/>, the same primitive the dialog
/// previews use, so the live glow and the Settings snap-back preview are one picture.
/// Before that convergence the two were separately written (a discrete handoff
/// rectangle versus the reader's per-line glow) and showed different shapes for what the user
/// read as the same word on the same screen.</para>
///
/// <para>Styling is click-through and unfocusable with no activation: topmost, tool window (not
/// in the taskbar or alt-tab), <c>WS_EX_TRANSPARENT</c> so every click falls through to the app
/// underneath, and never handed focus so the reading target keeps it. Geometry arrives in screen
/// DIPs and is mapped into this window's own DIP space.</para>
/// </summary>
public sealed class HighlightOverlayWindow : IHighlightOverlay
{
    /// <summary>
    /// Created lazily by EnsureWindow and replaced by RebuildAfterDisplayChange; null before the
    /// first Present.
    /// </summary>
    private Window? _window;
    private ScreenHighlightSurface? _surface;

    // The presented display's origin within the virtual screen, captured at Present. Geometry
    // arrives in virtual-screen DIPs; the overlay window is display-local.
    private double _displayOriginX;
    private double _displayOriginY;
    /// <summary>
    /// The sentence lines already shifted into window-local DIPs, reused for every word while the
    /// same list instance keeps arriving.
    /// </summary>
    private IReadOnlyList<RectD> _sentenceLocal = Array.Empty<RectD>();

    // The presented display and the backdrop glow lookup, so a per-word move and a hop between
    // displays leave the position and the glow geometry untouched.
    private bool _isPresented;
    private int _presentedDisplayId;
    private bool _listeningForDisplayChanges;
    /// <summary>
    /// The last lookup outside high contrast, keyed by the colour hex compared ordinally and by the
    /// theme; null until the first lookup.
    /// </summary>
    private (string? Hex, KrThemeKind Theme, ScreenHighlightLook Look)? _lookCache;
    /// <summary>
    /// Identity of the list _sentenceLocal was built from; null forces the next sentence call to
    /// remap.
    /// </summary>
    private IReadOnlyList<RectD>? _sentenceGlobal;

    /// <summary>The flow direction of the overlay window, or null before it exists.</summary>
    public FlowDirection? SurfaceDirection => _window?.FlowDirection;

    // WS_EX_TRANSPARENT makes the window itself hit-test invisible (clicks pass through),
    // WS_EX_TOOLWINDOW keeps it out of the taskbar and alt-tab. Layering is required for
    // WS_EX_TRANSPARENT to take effect.
    private const int GWL_EXSTYLE = -20;
    private const long WS_EX_TRANSPARENT = 0x20L;
    private const long WS_EX_LAYERED = 0x00080000L;
    private const long WS_EX_TOOLWINDOW = 0x00000080L;

    /// <summary>
    /// The Ptr entry points serve 64-bit processes and the plain ones 32-bit processes; the
    /// wrappers at the end of the class choose between them by IntPtr.Size.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, EntryPoint = "GetWindowLong")]
    private static extern int GetWindowLong32(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", SetLastError = true, EntryPoint = "GetWindowLongPtr")]
    private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", SetLastError = true, EntryPoint = "SetWindowLong")]
    private static extern int SetWindowLong32(IntPtr hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll", SetLastError = true, EntryPoint = "SetWindowLongPtr")]
    private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

    /// <summary>
    /// Calling this again moves the same window to another display instead of creating a second
    /// one.
    /// </summary>
    public void Present(int displayId)
    {
        OnUi(() =>
        {
            _isPresented = true;
            _presentedDisplayId = displayId;
            // Virtual-screen DIP bounds; X and Y become the origin subtracted from every later
            // rect, e.g. a display at (1920, 0) maps a word at (2000, 300) to (80, 300).
            var bounds = WindowsDisplayGeometry.DisplayBoundsDip(displayId);
            _displayOriginX = bounds.X;
            _displayOriginY = bounds.Y;
            // The window moves to another display: re-map the cached sentence glow there too,
            // so the next move does not repeat a stale-origin mapping.
            _sentenceGlobal = null;

            // Bounds go on in DIPs first and are then restated in physical pixels; on the first
            // Present the HWND appears only during Show, and the SourceInitialized handler repeats
            // the physical placement then.
            var window = EnsureWindow();
            window.Left = bounds.X;
            window.Top = bounds.Y;
            window.Width = bounds.Width;
            window.Height = bounds.Height;
            PlaceOnPresentedDisplay(window);
            UnfocusedShow.Show(window);
        });
    }

    /// <summary>
    /// Places the window by physical pixels after it exists. DIP coordinates go
    /// negative mid-layout under mixed DPI (maintainer observed -1092,-624), so the first
    /// placement corrected it again on LocationChanged and bounced the overlay — the observed
    /// jitter on every continuation crossing display boundaries. SetWindowPos owns the physical
    /// position; DIP sizing is unchanged and the physical size re-reads at the new position's
    /// scale on adoption. Falls back to the DIP placement already applied on refusal.
    /// </summary>
    private void PlaceOnPresentedDisplay(Window window)
    {
        // Only the three exception types below are absorbed; any other failure propagates to
        // Present or to the SourceInitialized handler.
        try
        {
            FloatingNative.PlaceAt(window, WindowsDisplayGeometry.PhysicalBounds(_presentedDisplayId));
        }
        catch (Exception ex) when (ex is ExternalException or InvalidOperationException or ArgumentException)
        {
            Diagnostics.Log($"[highlight] physical placement failed, DIP bounds kept: {ex.Message}");
        }
    }

    public void MoveHighlight(RectD word, IReadOnlyList<RectD> sentenceLines, string colorHex)
        => OnUi(() =>
        {
            if (_surface is null)
            {
                Diagnostics.Log("[highlight] a word arrived with no overlay presented");
                return;
            }

            // Reference comparison: a new list instance, even with equal content, is remapped
            // once, and every later word of that sentence reuses the mapped copy.
            if (!ReferenceEquals(sentenceLines, _sentenceGlobal))
            {
                _sentenceGlobal = sentenceLines;
                _sentenceLocal = sentenceLines.Select(Local).ToArray();
            }

            // The look is resolved on every word from the hex and the current theme, so a theme
            // switch mid-read shows on the next word.
            _surface.Show(Local(word), _sentenceLocal, LookFor(colorHex, KrTheme.Current),
                KrMotion.AnimationsEnabled);
        });

    /// <summary>
    /// Draws a lone rect in one flat colour with no sentence lines; ignored when nothing is
    /// presented.
    /// </summary>
    public void MoveHighlight(RectD screenRect, RgbaColor color)
        => OnUi(() =>
        {
            if (_surface is null) return;
            // Dropping the identity makes a later sentence call rebuild its local lines rather
            // than reuse them across this single-rect draw.
            _sentenceGlobal = null;
            _surface.Show(Local(screenRect), Array.Empty<RectD>(),
                ScreenHighlightLook.Single(color), KrMotion.AnimationsEnabled);
        });

    public void ClearHighlight()
        => OnUi(() =>
        {
            _sentenceGlobal = null;
            _surface?.Clear();
        });

    public void Dismiss()
        => OnUi(() =>
        {
            // Cleared first so a display change after dismissal only tears the window down and
            // does not present it again.
            _isPresented = false;
            _sentenceGlobal = null;
            _surface?.Clear();
            // Hidden, not closed: the next Present reuses this window through EnsureWindow.
            _window?.Hide();
        });

    // Shifts a screen-DIP rect into this window's local space. 0x0 empty rects pass through:
    // the tracker uses them to clear.
    private RectD Local(RectD global)
        => global.IsEmpty ? global
            : new RectD(global.X - _displayOriginX, global.Y - _displayOriginY, global.Width, global.Height);

    // The adopted highlight's backdrop glow. Working it out is too much to redo per word at
    // repeat rates, so the last lookup is kept; high contrast is always looked up afresh.
    private ScreenHighlightLook LookFor(string? colorHex, KrThemeKind theme)
    {
        // High contrast bypasses the cache both ways, never read from it and never stored, so the
        // cached normal-theme look survives a switch.
        if (theme == KrThemeKind.HighContrast) return ScreenHighlightLook.For(colorHex, theme);
        if (_lookCache is (var hex, var cachedTheme, var look) && cachedTheme == theme
            && string.Equals(hex, colorHex, StringComparison.Ordinal))
        {
            return look;
        }

        // A miss replaces the single entry, so alternating between two colours recomputes each
        // time.
        var found = ScreenHighlightLook.For(colorHex, theme);
        _lookCache = (colorHex, theme, found);
        return found;
    }

    /// <summary>
    /// A display was plugged, unplugged or re-scaled. Posted, not synchronous: the
    /// OS notification arrives while WPF's own layout is still mid-pass over the changed
    /// virtual screen, and reacting inline collides with it.
    /// </summary>
    private void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        // With no running WPF application there is no dispatcher to post to, and the change is
        // ignored.
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null) return;
        _ = dispatcher.BeginInvoke(RebuildAfterDisplayChange);
    }

    /// <summary>
    /// The backdrop glow pre-renders per DPI, and a bitmap scaled up eight-fold smears — the
    /// presented overlay would smear after a re-scale. Rebuilding re-reads the physical size
    /// of the presented display under its new scale and lets the next MoveHighlight draw at it.
    /// A closed window is rebuilt by EnsureWindow.
    /// </summary>
    private void RebuildAfterDisplayChange()
    {
        // Fields are cleared before Close so EnsureWindow must build a fresh window and surface at
        // the new scale instead of returning the closed one.
        var old = _window;
        _surface?.Clear();
        _window = null;
        _surface = null;
        _sentenceGlobal = null;
        old?.Close();
        // A dismissed or never-presented overlay stays torn down until the next Present.
        if (!_isPresented) return;

        // Prefer the remembered display: a change elsewhere must not move a presented overlay.
        int displayId = WindowsDisplayGeometry.DisplayBoundsDip(_presentedDisplayId).IsEmpty
            ? WindowsDisplayGeometry.DisplayIdUnderCursor()
            : _presentedDisplayId;
        // The id logged is the remembered display while its bounds are non-empty, and the display
        // under the cursor once it has gone.
        Diagnostics.Log($"[highlight] display change mid-read: overlay rebuilt on display {displayId}");
        // Already on the UI thread, so Present runs inline and rebuilds the window through
        // EnsureWindow.
        Present(displayId);
    }

    private Window EnsureWindow()
    {
        if (_window is not null)
        {
            return _window;
        }

        // The flag keeps the static SystemEvents subscription to one, because EnsureWindow runs
        // again after every rebuild.
        if (!_listeningForDisplayChanges)
        {
            SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
            _listeningForDisplayChanges = true;
        }

        var surface = new ScreenHighlightSurface();
        var window = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            Topmost = true,
            FlowDirection = FlowDirection.LeftToRight,
            ShowInTaskbar = false,
            ShowActivated = false,
            ResizeMode = ResizeMode.NoResize,
            IsHitTestVisible = false,
            Focusable = false,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Content = surface,
        };

        // The Win32 click-through styles can only be applied once the HWND exists.
        window.SourceInitialized += (_, _) =>
        {
            // A zero handle leaves the window without click-through styles or physical placement.
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            ApplyClickThroughStyles(hwnd);
            // The Win32 surface exists now: restate the DIP bounds physically.
            PlaceOnPresentedDisplay(window);
        };

        _window = window;
        _surface = surface;
        return window;
    }

    private static void ApplyClickThroughStyles(IntPtr hwnd)
    {
        // The current extended styles are OR-ed with the three flags, so flags already set are
        // kept.
        long exStyle = GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64();
        exStyle |= WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_LAYERED;
        _ = SetWindowLongPtr(hwnd, GWL_EXSTYLE, new IntPtr(exStyle));
    }

    /// <summary>
    /// Runs inline on the UI thread or when no WPF application exists; otherwise it blocks the
    /// caller until the dispatcher has run the action.
    /// </summary>
    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.Invoke(action);
    }

    private static IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex)
        => IntPtr.Size == 8
            ? GetWindowLongPtr64(hWnd, nIndex)
            : new IntPtr(GetWindowLong32(hWnd, nIndex));

    private static IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong)
        => IntPtr.Size == 8
            ? SetWindowLongPtr64(hWnd, nIndex, dwNewLong)
            : new IntPtr(SetWindowLong32(hWnd, nIndex, dwNewLong.ToInt32()));
}
