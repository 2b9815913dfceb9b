/*
 * Gives a window its material and keeps it in step with the theme. Follow records the backdrop
 * the window asks for, paints its background, installs the kit's window chrome, and once the
 * native window exists tells DWM whether the frame is dark and which system backdrop to draw.
 * Each theme change repeats all of that and then runs the window's own rebuild callback; the
 * subscription ends when the window closes. Mica shows only on Windows 11 22H2 and later and never
 * under High Contrast; everywhere else the window keeps the canvas colour.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using LorvoLix.Core.Design;

namespace LorvoLix.App.UI.Kit;

/// <summary>The window's backdrop and the canvas brush drawn over it.</summary>
public static class KrMaterials
{
    // DWMWINDOWATTRIBUTE values (dwmapi.h).
    private const int DwmwaUseImmersiveDarkMode = 20;
    private const int DwmwaSystemBackdropType = 38;

    // DWM_SYSTEMBACKDROP_TYPE values.
    private const int DwmsbtNone = 1;
    private const int DwmsbtMainWindow = 2;

    /// <summary>The first Windows 11 build that takes DWMWA_SYSTEMBACKDROP_TYPE.</summary>
    private const int BackdropBuild = 22621;

    private static readonly DependencyProperty BackdropProperty =
        DependencyProperty.RegisterAttached(
            "KrBackdrop",
            typeof(KrBackdrop),
            typeof(KrMaterials),
            new PropertyMetadata(KrBackdrop.None));

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Draws the window in the kit's material now and after every theme change, when
    /// <paramref name="rebuild"/> also runs so the window can rebuild its content in the new
    /// colours.
    /// </summary>
    public static void Follow(Window window, KrBackdrop backdrop = KrBackdrop.None, Action? rebuild = null)
    {
        ArgumentNullException.ThrowIfNull(window);
        window.SetValue(BackdropProperty, backdrop);
        Apply(window);
        // The DWM attributes need the HWND; a window already shown gets them at once.
        window.SourceInitialized += (_, _) => ApplyNative(window);
        ApplyNative(window);

        EventHandler changed = (_, _) =>
        {
            Apply(window);
            ApplyNative(window);
            rebuild?.Invoke();
        };
        KrTheme.Changed += changed;
        // A static event holds its handlers, so the window lets go of it when it closes.
        window.Closed += (_, _) => KrTheme.Changed -= changed;
    }

    /// <summary>True when the window asked for Mica and Mica is drawn behind it now.</summary>
    public static bool HasBackdrop(Window window) =>
        (KrBackdrop)window.GetValue(BackdropProperty) == KrBackdrop.Mica
        && !window.AllowsTransparency
        && !KrTheme.IsHighContrast
        && Environment.OSVersion.Version.Build >= BackdropBuild;

    /// <summary>
    /// The brush a window's root panels paint: clear over Mica so the material shows, the canvas
    /// colour otherwise, and the system window colour under High Contrast.
    /// </summary>
    public static Brush CanvasBrushFor(Window window)
    {
        if (KrTheme.IsHighContrast)
        {
            return SystemColors.WindowBrush;
        }
        return HasBackdrop(window) ? Brushes.Transparent : KrColors.Brush(KrColor.Canvas);
    }

    private static void Apply(Window window)
    {
        // A transparent floating window draws its own surface, so its background stays clear.
        if (!window.AllowsTransparency)
        {
            window.Background = CanvasBrushFor(window);
        }
        KrWindowChrome.Apply(window);
    }

    private static void ApplyNative(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == 0)
        {
            return;
        }
        // The caption strip and frame follow the theme; the return codes are ignored, because an
        // older Windows that refuses an attribute keeps its default look.
        var dark = KrTheme.IsDark ? 1 : 0;
        DwmSetWindowAttribute(handle, DwmwaUseImmersiveDarkMode, ref dark, sizeof(int));
        if (Environment.OSVersion.Version.Build < BackdropBuild || window.AllowsTransparency)
        {
            return;
        }
        var backdrop = HasBackdrop(window);
        // The material shows only where WPF's own surface is clear.
        if (backdrop && HwndSource.FromHwnd(handle)?.CompositionTarget is { } target)
        {
            target.BackgroundColor = Colors.Transparent;
        }
        var type = backdrop ? DwmsbtMainWindow : DwmsbtNone;
        DwmSetWindowAttribute(handle, DwmwaSystemBackdropType, ref type, sizeof(int));
    }
}
