/*
 * Prices an audio export before it renders and checks that price against the user's credit
 * balance; it also records the outcome of a finished export. For estimates credits from the text
 * and tier, then formats the cost and the balance with the same tier and monthly allotment.
 */
namespace LorvoLix.Core.Audio;

using LorvoLix.Core.Cloud;
using LorvoLix.Core.Tts.Cloud;

/// <summary>
/// A rendered audio export: where it was written, the format it ended up in, and its size.
/// </summary>
public sealed record AudioExportResult(string Path, AudioExportFormat Format, long Bytes);

/// <summary>
/// What an export costs before it runs, and whether the balance covers it — so the confirmation
/// dialog can say so up front instead of failing partway through a render.
/// </summary>
public sealed record AudioExportCost(
    decimal Credits,
    string CostSummary,
    string? BalanceSummary,
    bool Enough)
{
    /// <summary>
    /// An unknown balance (null) counts as enough and leaves BalanceSummary null. Otherwise the
    /// balance must at least equal the cost: a balance of 10 against a cost of 12 gives false, and
    /// 12 against 12 gives true.
    /// </summary>
    public static AudioExportCost For(
        string text, ProxyTtsTier tier, decimal? balance, decimal? monthlyAllotment)
    {
        var credits = CreditPricing.EstimateTts(text, tier);
        return new AudioExportCost(
            credits,
            CreditDisplay.Summary(credits, tier, monthlyAllotment),
            balance is { } b ? CreditDisplay.Summary(b, tier, monthlyAllotment) : null,
            balance is not { } bb || bb >= credits);
    }
}
