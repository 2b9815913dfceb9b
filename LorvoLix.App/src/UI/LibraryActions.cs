/*
 * Holds the callbacks a library card raises, and a grid that presents itself to assistive
 * technology as decoration. Every LibraryActions callback defaults to a no-op, so an owner sets
 * only those it needs and cards can invoke any of them without a null check.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Library;
using LorvoLix.Core.Localization;

namespace LorvoLix.App.UI;

public sealed class LibraryActions
{
    public Action<Guid> Open { get; init; } = _ => { };
    public Action<Guid> ToggleStar { get; init; } = _ => { };
    public Action<string> Reveal { get; init; } = _ => { };
    public Action<Guid> Delete { get; init; } = _ => { };
    public Action Convert { get; init; } = () => { };
    public Action<string> ConvertFile { get; init; } = _ => { };
    public Action<string> RefuseDrop { get; init; } = _ => { };
}

/// <summary>
/// A layout grid that presents itself to assistive technology as decoration, so its content is
/// reached through the control that holds it.
/// </summary>
internal
sealed class LibraryDecor : Grid
{
    /// <summary>
    /// Used for the scrubber's time row and the card's face and meta row.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new KrDecorativePeer(this);
}
