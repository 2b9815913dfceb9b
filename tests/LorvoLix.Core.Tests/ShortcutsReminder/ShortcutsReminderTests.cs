/*
 * The key helper: its rows show the shortcuts as they are set now, leaving out read text where the
 * screen has none, and a chord tapped and let go at once stays lit long enough to be seen, then
 * goes dark.
 */
using LorvoLix.Core.Settings;
using LorvoLix.Core.ShortcutsReminder;

namespace LorvoLix.Core.Tests.ShortcutsReminder;

public sealed class ShortcutsReminderTests
{
    [Fact]
    public void TheHelperShowsTheKeysSetNowAndKeepsATappedOneLitForAMoment()
    {
        var content = ShortcutsReminderContent.Make(
            new AppSettings { RegionHotkey = new Hotkey(HotkeyModifiers.Alt, 0x4B) }, includesReadText: false);

        Assert.Equal([HotkeyAction.FullScreen, HotkeyAction.Region, HotkeyAction.Translate, HotkeyAction.Pause],
            content.Reading.Select(r => r.Action));
        Assert.Equal(["Alt", "K"], content.Reading[1].Keys);

        long now = 1000;
        var lights = new ShortcutsReminderLights(() => now);
        lights.Fired(HotkeyAction.Region, 0x4B);
        now = 1100;
        Assert.False(lights.KeyUp(0x4B));
        Assert.Equal(TimeSpan.FromMilliseconds(1100), lights.NextExpiry);
        now = 2200;
        Assert.True(lights.Expire());
        Assert.False(lights.IsLit(HotkeyAction.Region));
    }
}
