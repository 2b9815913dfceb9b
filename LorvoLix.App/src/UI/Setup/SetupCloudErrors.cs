/*
 * Maps a sign-in or activation exception to one localized sentence by matching its type and its
 * Kind. Expired and revoked sessions share one message, and both Unreachable kinds share the
 * connection message. Anything else falls through to a generic retry message, including other
 * exception types.
 */
using System;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Localization;

namespace LorvoLix.App.UI.Setup;

/// <summary>What the account step says, for a failure a reader can act on.</summary>
internal static class SetupCloudErrors
{
    /// <summary>
    /// Arms are tried top to bottom and the first match wins; a null error also reaches the discard
    /// arm and gets the generic message.
    /// </summary>
    public static string Message(Exception error) => error switch
    {
        SupabaseAuthException { Kind: AuthFailure.InvalidCredentials }
            => Loc.L("Incorrect email or password."),
        SupabaseAuthException { Kind: AuthFailure.EmailNotConfirmed }
            => Loc.L("Check your email to confirm the account, then sign in."),
        SupabaseAuthException { Kind: AuthFailure.EmailTaken }
            => Loc.L("That email already has an account. Sign in instead."),
        SupabaseAuthException { Kind: AuthFailure.WeakPassword }
            => Loc.L("Choose a longer password, at least six characters."),
        SupabaseAuthException { Kind: AuthFailure.Unreachable }
        or ActivationException { Kind: ActivationFailure.Unreachable }
            => Loc.L("Couldn't reach the server. Check your connection and try again."),
        SupabaseAuthException { Kind: AuthFailure.SessionExpired or AuthFailure.SessionRevoked }
            => Loc.L("Your sign-in has expired. Please sign in again."),
        ActivationException { Kind: ActivationFailure.KeyNotFound }
            => Loc.L("No active subscription on this account."),
        _ => Loc.L("Something went wrong. Please try again."),
    };
}
