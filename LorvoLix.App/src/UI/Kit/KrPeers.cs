/*
 * How kit elements present themselves to screen readers. KrDecorativePeer keeps an element out of
 * the control and content views, KrTextPeer reads an element as one piece of text taken from a
 * callback at each query, and KrGroupPeer names a container as a group over its children.
 * KrGroupPanel is a stack panel with the group peer, and KrAnnounce raises the live-region event
 * that makes a screen reader speak an element's changed name.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace LorvoLix.App.UI.Kit;

/// <summary>A peer for pure decoration: present in the raw tree only, with no children.</summary>
public sealed class KrDecorativePeer(FrameworkElement owner) : FrameworkElementAutomationPeer(owner)
{
    protected override bool IsControlElementCore() => false;

    protected override bool IsContentElementCore() => false;

    protected override List<AutomationPeer>? GetChildrenCore() => null;

    protected override string GetClassNameCore() => Owner.GetType().Name;
}

/// <summary>
/// A peer that reads its element as text. The text comes from <c>text</c> at every query, so it
/// always reports what the element says now; the drawn parts inside are not reported.
/// </summary>
public sealed class KrTextPeer(FrameworkElement owner, Func<string> text) : FrameworkElementAutomationPeer(owner)
{
    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Text;

    protected override string GetNameCore() => text();

    protected override List<AutomationPeer>? GetChildrenCore() => null;

    protected override string GetClassNameCore() => Owner.GetType().Name;
}

/// <summary>A peer that presents its element as a named group of the controls inside it.</summary>
public sealed class KrGroupPeer(FrameworkElement owner) : FrameworkElementAutomationPeer(owner)
{
    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;

    protected override string GetClassNameCore() => Owner.GetType().Name;
}

/// <summary>A stack of related controls that a screen reader enters as one group.</summary>
public class KrGroupPanel : StackPanel
{
    protected override AutomationPeer OnCreateAutomationPeer() => new KrGroupPeer(this);
}

/// <summary>Asks screen readers to speak an element whose text has changed.</summary>
public static class KrAnnounce
{
    /// <summary>
    /// Raises the live-region event on the element's peer. An element with no peer raises nothing,
    /// and an element that has left the tree is only skipped.
    /// </summary>
    public static void LiveRegionChanged(UIElement element)
    {
        try
        {
            UIElementAutomationPeer.CreatePeerForElement(element)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
        catch (ElementNotAvailableException)
        {
            // The element is still updated on screen.
        }
    }
}
