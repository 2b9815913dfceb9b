/*
 * Summarises a week's reading as per-day time and session counts plus week totals, with a shared
 * empty instance, rounded minutes and an empty check.
 */
using LorvoLix.Core;

namespace LorvoLix.Core.History;

/// <summary>
/// One day of a week's reading: the time listened and the sessions in it.
/// </summary>
public sealed record ReadingWeekDay(DateOnly Date, double Seconds, int Readings);

/// <summary>
/// A week of reading: its days, and the time, words, pages and sessions in it.
/// </summary>
public sealed record ReadingWeekSummary(
    IReadOnlyList<ReadingWeekDay> Days, double Seconds, int Words, int Pages, int Readings)
{
    public static readonly ReadingWeekSummary Empty = new(Array.Empty<ReadingWeekDay>(), 0, 0, 0, 0);

    /// <summary>
    /// 90 seconds gives 1.5, which rounds away from zero to 2.
    /// </summary>
    public int Minutes => (int)Math.Round(Seconds / 60.0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Nothing read that week.
    /// </summary>
    public bool IsEmpty => Seconds < 1 && Words == 0 && Pages == 0;
}
