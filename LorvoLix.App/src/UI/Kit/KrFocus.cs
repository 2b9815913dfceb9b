/*
 * Shared focus-ring helpers. ShowsRing is true when the element has keyboard focus and either the
 * system keyboard-cue setting is on or the last input came from the keyboard. Brush returns the
 * system WindowText brush in high contrast and the Accent brush otherwise. Ring builds the
 * collapsed Border that each control lays over its chrome and shows or hides from its own refresh.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LorvoLix.Core.Design;

namespace LorvoLix.App.UI.Kit;

/// <summary>The one focus indicator the kit draws: a 2 pt ring in the Accent colour (or its High Contrast substitute), drawn `Gap` outside the focus frame as its own chrome element, only when the platform is keyboard-driven (`ShowsRing`, the `:focus-visible` distinction).</summary>
/// <remarks>
/// The read is external: `IInputElement.IsKeyboardFocused` plus the keyboard-cue setting or the most recent input device, never a kit-owned marker, and a primitive's own `FocusVisualStyle` must be null wherever this ring draws (a per-element reset) so no second indicator appears.
/// </remarks>
public static class KrFocus
{
    /// <summary>The ring's stroke width, in design points.</summary>
    public const double Thickness = 2;
    /// <summary>The gap between the focused view's frame and the ring's inner edge, in design points.</summary>
    public const double Gap = 2;

    /// <summary>The `:focus-visible` equivalent: whether the focused element should draw its ring.</summary>
    public static bool ShowsRing(UIElement element) =>
        element.IsKeyboardFocused && (SystemParameters.KeyboardCues || InputManager.Current.MostRecentInputDevice is KeyboardDevice);

    /// <summary>The ring's brush. High Contrast substitutes the Windows system window-text brush, so a custom ring cannot vanish against the forced colours.</summary>
    public static Brush Brush => KrTheme.IsHighContrast ? SystemColors.WindowTextBrush : KrColors.Brush(KrColor.Accent);

    /// <summary>A ring whose visible band sits OUTSIDE the host's own bounds, starting collapsed and never taking hits.</summary>
    public static Border Ring(double cornerRadius)
    {
        // The outset is the same Gap the native ring offsets by, and the same outset the component drawn inside a pill chrome (KrButton) borrows on three sides: one relationship, one number.
        const double outset = Gap + Thickness;
        // Ring(8) gets a margin of −4 on every side and a corner radius of 12. The 2 pt stroke
        // covers the band from 4 to 2 outside the host, which leaves a 2 pt gap, and the larger
        // radius keeps the curve concentric with the host's 8. The brush is read once, here.
        var ring = new Border
        {
            BorderThickness = new Thickness(Thickness),
            BorderBrush = Brush,
            CornerRadius = new CornerRadius(cornerRadius + outset),
            Margin = new Thickness(-outset),
        };
        // Pointer input passes through the ring to the control beneath it.
        ring.IsHitTestVisible = false;
        // Starts hidden; KrToggle and KrVoiceRow show it from their Refresh.
        ring.Visibility = Visibility.Collapsed;
        ring.SnapsToDevicePixels = true;
        return ring;
    }
}
