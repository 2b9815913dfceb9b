/*
 * Names what a Google sign-in callback turned out to be. The kinds from Code up to AlreadySignedIn
 * answer an attempt this install started; the later ones are refused.
 */
namespace LorvoLix.Core.Cloud;

/// <summary>
/// What a Google sign-in callback turned out to be.
/// </summary>
public enum GoogleCallbackKind
{
    /// <summary>A one-time code — the only kind worth exchanging.</summary>
    Code,
    /// <summary>The provider reported an error; the callback carries no code.</summary>
    ProviderError,
    /// <summary>Shaped like a callback but neither a code nor an error — discard it.</summary>
    Unreadable,
    /// <summary>A repeat of a callback already consumed.</summary>
    AlreadySignedIn,
    /// <summary>Matched no open attempt from this install.</summary>
    Unsolicited,
    /// <summary>The callback carried an implicit-flow answer, which is refused.</summary>
    ImplicitRefused,

    // The same kinds under the names the app's report gives them.
    Success = Code,
    Error = ProviderError,
    InvalidState = Unsolicited,
    Rejected = Unsolicited,
    ImplicitTokens = ImplicitRefused,
}
