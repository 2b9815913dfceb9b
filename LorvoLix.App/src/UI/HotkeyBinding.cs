/*
 * Commits a recorded hotkey for one action: a combination another action already owns is refused,
 * otherwise it is written to settings. The recorder overload only passes the button's SetHotkey as
 * the restore step, so both overloads behave the same.
 */
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Settings;

namespace LorvoLix.App.UI;

/// <summary>The record path shared by the settings tabs: refuse a collision, else persist.</summary>
internal static class HotkeyBinding
{
    /// <summary>
    /// Binds <paramref name="hotkey"/> to <paramref name="action"/>, or — when another action
    /// already owns the combination — restores the recorder's previous face and reports the
    /// collision in a themed modal. Returns whether the binding took.
    /// </summary>
    public static bool TryBind(
        SettingsStore store, HotkeyAction action, HotkeyRecorderButton recorder, Hotkey hotkey, System.Windows.Window owner)
        => TryBind(store, action, recorder.SetHotkey, hotkey, owner);

    /// <summary>
    /// Binds through a restore action, for callers that restore the previous combination
    /// themselves rather than through a recorder button.
    /// </summary>
    public static bool TryBind(
        SettingsStore store, HotkeyAction action, Action<Hotkey> restore, Hotkey hotkey,
        System.Windows.Window owner)
    {
        // Conflict is given the action being bound; a non-null result is the other action already
        // holding the combination.
        if (HotkeyActions.Conflict(hotkey, store.Settings, action) is { } other)
        {
            // Settings are still unchanged here, so restore receives this action's current
            // binding, not the refused one.
            restore(HotkeyActions.Get(action, store.Settings));
            string message = Loc.L(
                "{0} is already used for “{1}”. Choose a different combination.",
                InterfaceDirection.Isolate(hotkey.DisplayString), HotkeyActions.Label(other));
            // The themed modal, not a flat native MessageBox: it follows the chosen
            // locale and FlowDirection and cannot leave RTL layout behind a LTR application.
            KrDialog.Notify(owner, Loc.L("LorvoLix Settings"), null, message);
            // Nothing is persisted on refusal.
            return false;
        }

        // Only this action's binding changes, written through the store's Mutate.
        store.Mutate(settings => HotkeyActions.Set(action, settings, hotkey));
        return true;
    }
}
