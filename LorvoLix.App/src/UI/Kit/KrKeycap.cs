/*
 * Draws a keyboard key's name as a small bordered cap. Its colours are chosen once in the
 * constructor from the high-contrast and dark-mode settings and whether the cap is lit, and
 * nothing repaints them later. Key and IsLit only report what the constructor received.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using LorvoLix.Core.Design;

namespace LorvoLix.App.UI.Kit;

/// <summary>
/// A keycap: a small bordered cap with a key's name on it, with a heavier bottom edge, optionally
/// drawn lit.
/// </summary>
public class KrKeycap : System.Windows.Controls.Border
{
    public KrKeycap(string key, bool isLit = false)
    {
        Key = key;
        IsLit = isLit;

        var label = KrType.Text(key, KrTextStyle.Body, KrColor.High, false);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.VerticalAlignment = VerticalAlignment.Center;
        KrType.Tabular(label);
        if (KrTheme.IsHighContrast)
        {
            Background = isLit ? SystemColors.HighlightBrush : SystemColors.WindowBrush;
            BorderBrush = isLit ? SystemColors.HighlightBrush : SystemColors.WindowTextBrush;
            label.Foreground = isLit ? SystemColors.HighlightTextBrush : SystemColors.WindowTextBrush;
            // High contrast uses an even 1 px border, without the heavier bottom edge.
            BorderThickness = new System.Windows.Thickness(1);
        }
        else
        {
            // An unlit cap uses the second surface colour in dark mode and the first in light
            // mode.
            Background = isLit ? KrColors.Brush(KrColor.CodeBlock) : KrTheme.IsDark ? KrColors.Brush(KrColor.Surface2) : KrColors.Brush(KrColor.Surface1);
            BorderBrush = isLit ? KrColors.Tint(KrColor.CodeBlock, 0.55) : KrColors.Brush(KrColor.Border);
            // The 2 px bottom edge gives the cap its heavier base.
            BorderThickness = new System.Windows.Thickness(1, 1, 1, 2);
            label.Foreground = KrColors.Brush(isLit ? KrColor.Canvas : KrColor.High);
        }

        CornerRadius = KrLayout.Round(6d);
        Padding = KrLayout.Pad(8d, 0d);
        // The minimum width keeps single-character keys from shrinking narrower than the cap is
        // tall.
        MinWidth = 28d;
        MinHeight = 26d;
        Child = label;
        SnapsToDevicePixels = true;
        // notr: a keycap's text keeps its own order inside a right-to-left row.
        FlowDirection = System.Windows.FlowDirection.LeftToRight;
    }

    /// <summary>The text on the keycap.</summary>
    public string Key { get; }

    /// <summary>Whether the keycap is drawn lit.</summary>
    public bool IsLit { get; }
}
