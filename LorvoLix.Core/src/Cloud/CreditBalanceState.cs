/*
 * The credit balance as the account panel knows it: not yet read, a known figure, or unknown
 * because the session ended and a new sign-in is needed. A record, so the account state notices
 * only real changes.
 */
namespace LorvoLix.Core.Cloud;

public sealed record CreditBalanceState(CreditBalanceState.BalanceKind Kind, decimal? Credits)
{
    public enum BalanceKind
    {
        /// <summary>Not read yet, or the last read failed.</summary>
        Unknown,
        /// <summary>The service's figure, in <see cref="Credits"/>.</summary>
        Known,
        /// <summary>Signed out or the session was ended; only a new sign-in reads it again.</summary>
        NeedsSignIn,
    }

    public static readonly CreditBalanceState Unknown = new(BalanceKind.Unknown, null);

    public static readonly CreditBalanceState SignedOut = new(BalanceKind.NeedsSignIn, null);

    public static CreditBalanceState OfCredits(decimal credits) => new(BalanceKind.Known, credits);
}
