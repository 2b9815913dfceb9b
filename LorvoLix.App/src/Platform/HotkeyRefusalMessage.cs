/*
 * Turns the shortcuts a registration pass refused into text for one label: one localised sentence
 * per refusal, joined by spaces, so an empty list gives an empty string. Each sentence names a
 * clash with another of this program's actions first. Failing that, HeldElsewhere chooses between
 * blaming another app and saying Windows would not take the chord.
 */
using LorvoLix.Core.Localization;
using LorvoLix.Core.Settings;

namespace LorvoLix.App.Platform;

/// <summary>
/// The line each refused action gets. It names the chord and what holds it, so a conflict this
/// program made is readable and a refusal it could not has somewhere to go.
/// </summary>
internal static class HotkeyRefusalMessage
{
    /// <summary>
    /// ERROR_HOTKEY_ALREADY_REGISTERED: the rejection Windows gives the second request, and the
    /// one that means another program.
    /// </summary>
    public const int AlreadyRegistered = 1409;

    /// <summary>
    /// One line per refusal, separated, because the ones a pass returns are not fixed in number
    /// and the caller shows its answer in a single label.
    /// </summary>
    public static string For(IReadOnlyList<HotkeyRefusal> refused, AppSettings settings) =>
        string.Join(" ", refused.Select(r => For(r, settings)));

    private static string For(HotkeyRefusal refusal, AppSettings settings)
    {
        // The chord is read from the current settings, not from the refusal, so the clash check
        // and the displayed chord follow what the user has configured now.
        var chord = HotkeyActions.Get(refusal.Action, settings);

        // A conflict with another action of this program is named first.
        if (HotkeyActions.Conflict(chord, settings, excluding: refusal.Action) is { } held)
            return Loc.L("{0} is already used for “{1}”. Choose a different combination.",
                InterfaceDirection.Isolate(chord.DisplayString), HotkeyActions.Label(held));

        // Reached only when no other action of this program has the same chord.
        return refusal.HeldElsewhere
            ? Loc.L("Another app is already using this shortcut: {0}", InterfaceDirection.Isolate(chord.DisplayString))
            : Loc.L("Windows does not accept the shortcut for “{0}”. Choose a different combination.", HotkeyActions.Label(refusal.Action));
    }
}
