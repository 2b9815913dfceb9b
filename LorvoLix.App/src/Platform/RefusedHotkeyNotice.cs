/*
 * Reports whether this pass's refusals differ from the previous pass's, compared as a set of
 * action, HeldElsewhere and chord, and then keeps the new set. Error and Keypad, order and
 * duplicates are ignored, and an empty first pass reports no change.
 */
using LorvoLix.Core.Settings;

namespace LorvoLix.App.Platform;

/// <summary>
/// Notices that differ from the previous pass, so the ones already on screen are not announced
/// again.
/// </summary>
internal sealed class RefusedHotkeyNotice
{
    private HashSet<(HotkeyAction, bool, Hotkey)> _last = [];

    public bool Changed(IEnumerable<HotkeyRefusal> refused)
    {
        var now = refused.Select(r => (r.Action, r.HeldElsewhere, r.Chord)).ToHashSet();
        var changed = !now.SetEquals(_last);
        _last = now;
        return changed;
    }
}
