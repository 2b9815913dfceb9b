/*
 * Wraps one element in a rounded Border whose surface fill, 11-unit radius and padding are fixed
 * at construction. Only in high contrast does it gain a one-pixel window-text edge, and the fill
 * stays the Surface color in either mode.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LorvoLix.Core.Design;

namespace LorvoLix.App.UI.Kit;

/// <summary>
/// LorvoLix.Kit's content container: a surface fill with the spec's radius, an edge only in
/// high contrast, and no shadow. Purely visual: no behavior, no state.
///
/// Built once: colors resolve at construction.
/// </summary>
public class KrCard : Border
{
    public KrCard(UIElement content, double padding = 16)
    {
        bool highContrast = KrTheme.IsHighContrast;
        Background = KrColors.Brush(KrColor.Surface);
        BorderBrush = highContrast ? SystemColors.WindowTextBrush : Brushes.Transparent;
        BorderThickness = new Thickness(highContrast ? 1 : 0);
        CornerRadius = KrLayout.Round(11);
        Padding = KrLayout.All(padding);
        Child = content;
        SnapsToDevicePixels = true;
    }
}
