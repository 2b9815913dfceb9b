/*
 * Shows a credit figure as the reading it buys in the chosen voice: pages and listening time in
 * the account panel and the save dialog, minutes or hours where space is short, and the share of
 * the month's allotment left. Pages count 1,500 characters, as the proofread does, and listening
 * time uses the streaming engine's estimate of 0.085 seconds a character.
 */
using LorvoLix.Core.Localization;
using LorvoLix.Core.Tts.Cloud;

namespace LorvoLix.Core.Cloud;

public static class CreditDisplay
{
    public const int CharactersPerPage = 1500;

    public const double SecondsPerCharacter = 0.085;

    /// <summary>
    /// "≈ 12 pages · ≈ 1.4 listening-hours". The allotment does not change the figure; the share of
    /// it is <see cref="PercentRemaining"/>.
    /// </summary>
    public static string Summary(decimal credits, ProxyTtsTier tier, decimal? monthlyAllotment)
    {
        var characters = CreditPricing.CharactersFor(credits, tier);
        var pages = CreditPricing.ToInt(Math.Floor(characters / CharactersPerPage));
        var pageText = pages == 1 ? Loc.L("≈ {0} page", pages) : Loc.L("≈ {0} pages", pages);
        var minutes = Minutes(characters);
        var timeText = minutes < 1
            ? Loc.L("less than a minute of listening")
            : minutes < 60
                ? (int)minutes == 1 ? Loc.L("≈ {0} minute of listening", 1) : Loc.L("≈ {0} minutes of listening", (int)minutes)
                : Loc.L("≈ {0:0.0} listening-hours", minutes / 60);
        return pageText + " · " + timeText;
    }

    /// <summary>The listening time alone, short: "< 1 min", "≈ 25 min", "≈ 3.5 h".</summary>
    public static string Compact(decimal credits, ProxyTtsTier tier, decimal? monthlyAllotment)
    {
        var minutes = Minutes(CreditPricing.CharactersFor(credits, tier));
        return minutes < 1
            ? Loc.L("< 1 min")
            : minutes < 60 ? Loc.L("≈ {0} min", (int)minutes) : Loc.L("≈ {0:0.0} h", minutes / 60);
    }

    /// <summary>
    /// The whole percent of the month's allotment still left, from 0 to 100; null without a
    /// positive allotment to measure against.
    /// </summary>
    public static int? PercentRemaining(decimal credits, decimal? monthlyAllotment) =>
        monthlyAllotment is { } allotment && allotment > 0m
            ? Math.Clamp(CreditPricing.ToInt(credits / allotment * 100m), 0, 100)
            : null;

    private static double Minutes(decimal characters) => (double)characters * SecondsPerCharacter / 60;
}
