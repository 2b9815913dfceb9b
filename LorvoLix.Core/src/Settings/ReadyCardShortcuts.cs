/*
 * Lists the hotkey actions the ready card offers, in a fixed order, dropping ReadText when
 * includesReadText is false. Each action gets the card's own localized wording, falling back to
 * HotkeyActions.Label for any action without a card-specific label.
 */
using LorvoLix.Core.Localization;

namespace LorvoLix.Core.Settings;

public static class ReadyCardShortcuts
{
    /// <summary>The ready card's actions, in the order it lists them.</summary>
    public static IReadOnlyList<HotkeyAction> Actions(bool includesReadText) =>
        new[] { HotkeyAction.FullScreen, HotkeyAction.Region, HotkeyAction.ReadText, HotkeyAction.Pause, HotkeyAction.Dictate }
            .Where(a => a != HotkeyAction.ReadText || includesReadText)
            .ToArray();

    /// <summary>The card's longer wording; the Settings label differs.</summary>
    public static string Label(HotkeyAction action) => action switch
    {
        HotkeyAction.FullScreen => Loc.L("Read full screen"),
        HotkeyAction.Region => Loc.L("Read a region"),
        HotkeyAction.ReadText => Loc.L("Read selected text"),
        HotkeyAction.Dictate => Loc.L("Dictate (hold and speak)"),
        HotkeyAction.Pause => Loc.L("Pause / resume"),
        _ => HotkeyActions.Label(action)
    };
}
