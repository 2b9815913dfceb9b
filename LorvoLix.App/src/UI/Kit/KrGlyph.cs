/*
 * Draws one icon-font glyph as a text block in the system icon font, at a given size and ink.
 * Without an ink the glyph inherits its parent's foreground, so a button's ink reaches it. The
 * glyph is decoration: its peer keeps it out of the automation tree, and the control around it
 * carries the name. KrIcons holds the icon font and the glyphs chosen by reading direction.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using LorvoLix.Core.Localization;

namespace LorvoLix.App.UI.Kit;

/// <summary>One glyph of the icon font.</summary>
public class KrGlyph : TextBlock
{
    public KrGlyph(string glyph, double size, Brush? foreground = null)
    {
        Text = glyph;
        FontFamily = KrIcons.Font;
        FontSize = size;
        if (foreground is not null)
        {
            Foreground = foreground;
        }
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        TextAlignment = TextAlignment.Center;
        // Icons keep their drawn orientation inside a right-to-left row.
        FlowDirection = FlowDirection.LeftToRight;
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new KrDecorativePeer(this);
}

/// <summary>The icon font and the glyphs that depend on the reading direction.</summary>
public static class KrIcons
{
    /// <summary>Segoe Fluent Icons, falling back to Segoe MDL2 Assets before Windows 11.</summary>
    public static readonly FontFamily Font = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>The chevron that points onward: right in a left-to-right interface, left in a
    /// right-to-left one.</summary>
    public static string ChevronForward => InterfaceDirection.IsRightToLeft ? "\uE76B" : "\uE76C";
}
