/*
 * Builds a fixed pill-shaped label: a horizontal row of an optional leading glyph and a Caption
 * text inside a padded Border. The tone picks the background and foreground, or system colors with
 * a one-pixel edge take over in high contrast. Everything, including the theme check, is resolved
 * once in the constructor, and Text and Tone only record what it was given.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using LorvoLix.Core.Design;

namespace LorvoLix.App.UI.Kit;

/// <summary>
/// LorvoLix.Kit's read-only capsule carrying a status, count or label in Caption —
/// "Saved", "12 sources", "PRO". Purely visual.
///
/// Tones fix the background/foreground pair by meaning (Neutral, Accent, Success/Warning/Critical);
/// in high contrast the badge uses system colors with a one-pixel edge. Built once, like KrCard —
/// per-instance state, so it cannot be a shared static resource.
/// </summary>
public class KrBadge : Border
{
    /// <param name="text">Read in Caption.</param>
    /// <param name="tone">The badge's background/foreground pair: what its shape means.</param>
    /// <param name="glyph">
    /// Optional codepoint rendered as a leading <see cref="KrGlyph"/>.
    /// </param>
    public KrBadge(string text, KrBadgeTone tone = KrBadgeTone.Neutral, string? glyph = null)
    {
        Text = text;
        Tone = tone;

        bool highContrast = KrTheme.IsHighContrast;
        // Success, Warning, Critical and any other tone all take the Background color as
        // foreground, set against their muted fills below.
        Brush foreground = highContrast
            ? SystemColors.WindowTextBrush
            : KrColors.Brush(tone switch
            {
                KrBadgeTone.Neutral => KrColor.SecondaryText,
                KrBadgeTone.Accent => KrColor.AccentStrong,
                _ => KrColor.Background,
            });

        var content = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        if (glyph is not null)
            content.Children.Add(new KrGlyph(glyph, 11, foreground) { Margin = KrLayout.After(4) });

        // The Text color passed here is overwritten on the next line, so the tone's foreground is
        // what shows.
        var label = KrType.Text(text, KrTextStyle.Caption, KrColor.Text);
        label.Foreground = foreground;
        label.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(label);

        // The Accent fill goes through KrColors.Opaque rather than Brush, and any tone not listed,
        // Critical included, takes DangerMuted.
        Background = highContrast
            ? SystemColors.WindowBrush
            : tone switch
            {
                KrBadgeTone.Neutral => KrColors.Brush(KrColor.Fill),
                KrBadgeTone.Accent => KrColors.Opaque(KrColor.AccentMuted),
                KrBadgeTone.Success => KrColors.Brush(KrColor.SuccessMuted),
                KrBadgeTone.Warning => KrColors.Brush(KrColor.WarningMuted),
                _ => KrColors.Brush(KrColor.DangerMuted),
            };
        BorderBrush = highContrast ? SystemColors.WindowTextBrush : Brushes.Transparent;
        BorderThickness = new Thickness(highContrast ? 1 : 0);

        CornerRadius = KrLayout.Pill(20);
        Padding = KrLayout.Pad(8, 2);
        // Left and centre alignment keep the badge the size of its content instead of stretching
        // across its parent.
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Center;
        Child = content;
        SnapsToDevicePixels = true;
    }

    public string Text { get; }

    public KrBadgeTone Tone { get; }
}
