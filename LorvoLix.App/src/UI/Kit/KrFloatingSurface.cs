/*
 * The surface of every floating window: a rounded plate in the surface colour with a hairline
 * edge, and the room around it where its shadow falls. ConfigureWindow makes a window borderless,
 * transparent, topmost, sized to its content and shown without activation. Surface and
 * ApplySurface paint the plate; Shadowed sets it over a second plate that carries the Floating
 * elevation's drop shadow, ShadowMargin out from the window's edge, so the effect never renders
 * the content itself. Under High Contrast the plate takes the system colours with a window-text
 * edge, and no shadow or margin is drawn.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LorvoLix.Core.Design;

namespace LorvoLix.App.UI.Kit;

/// <summary>Plates, shadows and windows for the panels that float over other apps.</summary>
public static class KrFloatingSurface
{
    /// <summary>The room the Floating shadow takes around a plate, in DIPs.</summary>
    public static double ShadowMargin => KrElevation.Floating.Margin();

    /// <summary>A borderless, clear window that floats over other apps and takes no focus when shown.</summary>
    public static void ConfigureWindow(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        window.WindowStyle = WindowStyle.None;
        window.AllowsTransparency = true;
        window.Background = Brushes.Transparent;
        window.ResizeMode = ResizeMode.NoResize;
        window.SizeToContent = SizeToContent.WidthAndHeight;
        window.ShowInTaskbar = false;
        window.ShowActivated = false;
        window.Topmost = true;
        window.UseLayoutRounding = true;
    }

    /// <summary>A new plate around <paramref name="content"/>.</summary>
    public static Border Surface(UIElement content, double radius, Thickness padding)
    {
        var plate = new Border { Child = content };
        ApplySurface(plate, radius, padding);
        return plate;
    }

    /// <summary>Paints an existing border as a plate.</summary>
    public static void ApplySurface(Border border, double radius, Thickness padding)
    {
        ArgumentNullException.ThrowIfNull(border);
        var highContrast = KrTheme.IsHighContrast;
        border.Background = highContrast ? SystemColors.WindowBrush : KrColors.Brush(KrColor.Surface);
        border.BorderBrush = highContrast ? SystemColors.WindowTextBrush : KrColors.Brush(KrColor.Separator);
        border.BorderThickness = new Thickness(1);
        border.CornerRadius = KrLayout.Round(radius);
        border.Padding = padding;
        border.SnapsToDevicePixels = true;
    }

    /// <summary>
    /// The element with its shadow: a grid holding the shadow plate under the element, with the
    /// shadow's margin around both. The plate copies the element's corners when it is a border.
    /// </summary>
    public static FrameworkElement Shadowed(UIElement surface)
    {
        ArgumentNullException.ThrowIfNull(surface);
        var layers = new Grid();
        if (KrLayout.Shadow(KrElevation.Floating) is { } shadow)
        {
            var corners = surface is Border border ? border.CornerRadius : new CornerRadius(0);
            layers.Children.Add(new Border
            {
                CornerRadius = corners,
                Background = KrColors.Brush(KrColor.Surface),
                Effect = shadow,
                IsHitTestVisible = false,
            });
            layers.Margin = KrLayout.All(ShadowMargin);
        }
        layers.Children.Add(surface);
        return layers;
    }

    /// <summary>A plate around the content, with its shadow.</summary>
    public static FrameworkElement Wrap(UIElement content, double corner, Thickness padding) =>
        Shadowed(Surface(content, corner, padding));
}
