using LorvoLix.Core.Settings;

namespace LorvoLix.Core.Telemetry;

/// Wire tokens for the hotkey diagnostics, which describe a configuration problem rather
/// than a reading attempt. The chord is never shipped as configuration text: key names
/// are a fixed closed vocabulary, so each resolves to its own token; any other key
/// becomes "key" followed by its virtual-key code.
public static class HotkeyTelemetry
{
    public static string ActionToken(HotkeyAction action) => action switch
    {
        HotkeyAction.FullScreen => "full_screen",
        HotkeyAction.Region => "region",
        HotkeyAction.Translate => "translate",
        HotkeyAction.ReadText => "read_selection",
        HotkeyAction.Pause => "pause",
        HotkeyAction.Proofread => "proofread",
        HotkeyAction.Summarize => "summarize",
        _ => "dictate",
    };

    public static string ChordToken(Hotkey hotkey)
    {
        var parts = new List<string>(capacity: 5);
        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Control)) parts.Add("ctrl");
        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Alt)) parts.Add("alt");
        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Shift)) parts.Add("shift");
        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Win)) parts.Add("win");
        parts.Add(KeyName(hotkey.Key));
        return string.Join('+', parts);
    }

    private static string KeyName(uint vk) => vk switch
    {
        >= 0x41 and <= 0x5A => ((char)('a' + (vk - 0x41))).ToString(),
        >= 0x30 and <= 0x39 => ((char)('0' + (vk - 0x30))).ToString(),
        >= 0x70 and <= 0x87 => "f" + (vk - 0x70 + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
        0x20 => "space",
        0x0D => "enter",
        0x1B => "esc",
        0x09 => "tab",
        0xC0 => "grave",
        0xBD => "minus",
        0xBB => "equal",
        _ => "key" + vk.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };
}
