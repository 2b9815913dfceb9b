/*
 * Decides when a paid-voice read warns about the account's credit, and which warning: before a
 * read, when the balance does not cover its characters in the chosen tier, or when the session has
 * ended and the balance is unknown; after a charge, when a tenth or less of the month's allotment
 * is left. One warning is shown per reading session at most, so a read that is charged piece by
 * piece does not repeat itself. Signed out, nothing is said: the router speaks of that itself.
 */
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Tts.Cloud;

namespace LorvoLix.App;

/// <summary>The credit warnings of one reading session.</summary>
internal sealed class CreditWarningPolicy
{
    /// <summary>At or below this share of the allotment left, the balance is running low.</summary>
    public const int RunningLowPercent = 10;

    private static readonly (CreditWarning, int?) Quiet = (CreditWarning.None, null);

    private bool _warned;

    /// <summary>A new read begins: it may warn once again.</summary>
    public void BeginSession() => _warned = false;

    /// <summary>Before <paramref name="characters"/> are sent to be read in <paramref name="tier"/>'s voice.</summary>
    public (CreditWarning Warning, int? PercentLeft) BeforeRead(
        int characters, ProxyTtsTier tier, CloudAccountState.Snapshot account)
    {
        if (_warned || !account.IsSignedIn) return Quiet;
        var cost = characters * CreditPricing.PerThousandCharacters(tier) / 1000m;
        var warning = account.Balance switch
        {
            { Kind: CreditBalanceState.BalanceKind.NeedsSignIn } => CreditWarning.SessionExpired,
            { Kind: CreditBalanceState.BalanceKind.Known, Credits: { } credits } when credits < cost
                => CreditWarning.LowCredit,
            _ => CreditWarning.None,
        };
        return Raise(warning, null);
    }

    /// <summary>After the service charged a piece read in <paramref name="tier"/>'s voice.</summary>
    public (CreditWarning Warning, int? PercentLeft) AfterCharge(ProxyTtsTier tier, CloudAccountState.Snapshot account)
    {
        if (_warned || !account.IsSignedIn) return Quiet;
        if (account.Balance.Kind == CreditBalanceState.BalanceKind.NeedsSignIn)
            return Raise(CreditWarning.SessionExpired, null);
        // Nothing is left for this tier: the read is finishing on the free voice, which the
        // router announces.
        if (account.Balance.Credits is not { } credits || CreditPricing.CharactersFor(credits, tier) < 1m)
            return Quiet;
        return CreditDisplay.PercentRemaining(credits, account.MonthlyAllotment) is { } left && left <= RunningLowPercent
            ? Raise(CreditWarning.RunningLow, left)
            : Quiet;
    }

    private (CreditWarning, int?) Raise(CreditWarning warning, int? percentLeft)
    {
        if (warning == CreditWarning.None) return Quiet;
        _warned = true;
        return (warning, percentLeft);
    }
}
