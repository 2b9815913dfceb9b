/*
 * A run of image rows, start-inclusive and end-exclusive, as the strip planner, the column gutter,
 * the crop sheet and the page reader all write them.
 */
namespace LorvoLix.Core.Ocr;

/// <summary>Rows <see cref="Start"/> up to, but not including, <see cref="End"/>.</summary>
public readonly record struct RowRange(int Start, int End)
{
    /// <summary>How many rows the range holds; zero or less for an empty range.</summary>
    public int Count => End - Start;

    /// <summary>Whether <paramref name="row"/> lies in the range: [10, 20) holds 10 and 19, not 20.</summary>
    public bool Contains(int row) => row >= Start && row < End;
}
