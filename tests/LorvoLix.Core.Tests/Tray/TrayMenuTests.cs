/*
 * The tray menu's layout: the shell looks every row up by its TrayRow and adds it where the layout
 * places it, so each command must be placed exactly once, with Quit last.
 */
using LorvoLix.Core.Tray;

namespace LorvoLix.Core.Tests.Tray;

public sealed class TrayMenuTests
{
    [Fact]
    public void EveryCommandIsInTheMenuOnceWithQuitLast()
    {
        var rows = TrayMenuLayout.Entries.Where(e => e.Kind == TrayEntryKind.Row).Select(e => e.Row!.Value).ToList();

        Assert.Equal(Enum.GetValues<TrayRow>().Distinct().Order(), rows.Order());
        Assert.Equal(TrayRow.Quit, rows[^1]);
    }
}
