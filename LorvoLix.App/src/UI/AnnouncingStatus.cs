/*
 * Shows a status line in a text block and announces it to screen readers. Ink picks the colour for
 * the kind. Set applies text, visibility, colour, weight and live setting, in that order, then
 * raises a live-region event.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;

namespace LorvoLix.App.UI;

// The one way a floating surface's status line announces itself: setting a line
// raises a live-region change for screen readers, clearing it stays silent.
// Failures are announced assertively, everything else politely.
public static class AnnouncingStatus
{
    // Plain lines wear hint ink, successes the success ink, and anything else the
    // warning ink.
    public static Brush Ink(StatusKind kind) => kind switch
    {
        default(StatusKind) => Palette.HintText,
        StatusKind.Success => Palette.SuccessText,
        _ => Palette.WarningText,
    };

    public static void Set(TextBlock target, string? text, StatusKind kind)
    {
        target.Text = text ?? string.Empty;
        // A null or empty line collapses the block, so no empty space is left.
        target.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        target.Foreground = Ink(kind);
        // Only failure lines are set in semibold.
        target.FontWeight = kind == StatusKind.Failure
            ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal;
        // The live setting is applied before the event is raised, so each announcement carries the
        // politeness for its own kind.
        AutomationProperties.SetLiveSetting(target, kind == StatusKind.Failure
            ? AutomationLiveSetting.Assertive : AutomationLiveSetting.Polite);
        // A whitespace-only line is still shown but is never announced.
        if (!string.IsNullOrWhiteSpace(text))
            Announce(target);
    }

    static void Announce(UIElement target)
    {
        try
        {
            // An element with no automation peer gives null, and nothing is raised.
            UIElementAutomationPeer.CreatePeerForElement(target)?.RaiseAutomationEvent(
                AutomationEvents.LiveRegionChanged);
        }
        catch (ElementNotAvailableException)
        {
            // The status line is still set visually.
        }
    }
}
