/*
 * Describes one action whose shortcut was refused, with its chord and error.
 */
using LorvoLix.Core.Settings;

namespace LorvoLix.App.Platform;

public sealed record HotkeyRefusal(HotkeyAction Action, bool HeldElsewhere, Hotkey Chord = default,
    int Error = 0, bool Keypad = false);
