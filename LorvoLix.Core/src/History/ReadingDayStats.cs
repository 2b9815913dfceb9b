/*
 * Holds one calendar day's reading totals as an immutable record, with Day kept as a string that
 * defaults to empty.
 */
namespace LorvoLix.Core.History;

/// <summary>
/// One calendar day's reading totals.
/// </summary>
public sealed record ReadingDayStats
{
    public string Day { get; init; } = "";

    public double Seconds { get; init; }

    public int Words { get; init; }

    public int Pages { get; init; }

    public int Readings { get; init; }
}
