/*
 * Computes a column count and a tile width from the available width and the gap, with no UI state
 * of its own.
 */
namespace LorvoLix.Core.Library;

/// <summary>
/// The shelf's grid: how many tiles fit a row and how wide each is.
/// </summary>
/// <remarks>
/// The shelf is a grid of roughly phone-sized tiles, not of fractions of the screen: the
/// narrower the window, the fewer the columns, with the widest tiles capped so a tile is never
/// a billboard. UI-agnostic, so every platform's shelf arrives at the same width rather than
/// each picking its own.
/// </remarks>
public static class LibraryShelfGrid
{
    /// <summary>The narrowest a shelf tile in the grid is.</summary>
    public const double MinColumnWidth = 150;

    /// <summary>The widest a shelf tile in the grid is.</summary>
    public const double MaxColumnWidth = 200;

    /// <summary>How many tiles fit across and how wide each is, with the rows packed.</summary>
    /// <remarks>
    /// The slack the columns leave is spent on the tiles, up to the widest tile width, rather
    /// than scattered over the row as gutters, so a lone survivor of a filtered row sits at
    /// the start sized like the rest.
    /// </remarks>
    public static (int Columns, double Width) Layout(double available, double gap)
    {
        // A non-positive or non-finite width falls back to one column at the minimum width.
        if (double.IsInfinity(available) || double.IsNaN(available) || available <= 0)
        {
            return (1, MinColumnWidth);
        }

        gap = Math.Max(0, gap);
        // n columns fit when n·Min + (n−1)·gap ≤ available, which rearranges to this floor. For
        // example, 500 wide with gap 10 gives 510/160, so 3 columns.
        var columns = Math.Max(
            1, (int)Math.Floor((available + gap) / (MinColumnWidth + gap)));
        var width = (available - ((columns - 1) * gap)) / columns;
        // That example gives (500 − 20)/3 = 160 per tile. At 290 wide, the single tile is capped
        // at 200. At 100 wide, the tile stays 100 because the lower bound drops to the available
        // width.
        return (columns, Math.Clamp(width, Math.Min(MinColumnWidth, available), MaxColumnWidth));
    }
}
