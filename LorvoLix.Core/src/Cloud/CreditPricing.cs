/*
 * Estimates what a request will cost before it is sent, in the account's credit, the same money
 * unit the service reports balances and allotments in. The service's own charge is what counts;
 * these figures only let the app say up front whether the balance covers a save or a proofread,
 * and turn a balance into the reading it buys.
 */
using LorvoLix.Core.Tts.Cloud;

namespace LorvoLix.Core.Cloud;

public static class CreditPricing
{
    /// <summary>Credit per thousand characters read by the standard cloud voice.</summary>
    public const decimal MediumPerThousandCharacters = 0.016m;

    /// <summary>Credit per thousand characters read by the premium voice.</summary>
    public const decimal BestPerThousandCharacters = 0.18m;

    /// <summary>Credit per thousand characters sent to be proofread: the text goes out and comes back.</summary>
    public const decimal ProofreadPerThousandCharacters = 0.03m;

    /// <summary>The fixed part of every proofread request: the instructions sent with the text.</summary>
    public const decimal ProofreadRequestBase = 0.004m;

    public static decimal PerThousandCharacters(ProxyTtsTier tier) =>
        tier == ProxyTtsTier.Best ? BestPerThousandCharacters : MediumPerThousandCharacters;

    /// <summary>What reading <paramref name="text"/> aloud in the tier's voice costs.</summary>
    public static decimal EstimateTts(string text, ProxyTtsTier tier) =>
        text.Length * PerThousandCharacters(tier) / 1000m;

    /// <summary>What one proofread request for <paramref name="text"/> costs.</summary>
    public static decimal EstimateProofreadRequest(string text) =>
        ProofreadRequestBase + text.Length * ProofreadPerThousandCharacters / 1000m;

    /// <summary>How many characters <paramref name="credits"/> read in the tier's voice; never negative.</summary>
    public static decimal CharactersFor(decimal credits, ProxyTtsTier tier) =>
        Math.Max(0m, credits) * 1000m / PerThousandCharacters(tier);

    /// <summary>A whole figure for display, held inside the int range.</summary>
    public static int ToInt(decimal value) =>
        (int)Math.Clamp(Math.Round(value, MidpointRounding.AwayFromZero), int.MinValue, int.MaxValue);
}
