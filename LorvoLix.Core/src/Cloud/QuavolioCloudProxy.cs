/*
 * Names why a request through the proxy gave no answer. It also names which warning to raise about
 * the account's credit, from too little for this read to signing in again.
 */
namespace LorvoLix.Core.Cloud;

// Why a request through Quavolio's proxy produced no answer.
public enum ProxyFailure
{
    NotSignedIn,
    // No token could be had for the request: the same as not being signed in, with the reason as
    // the inner exception.
    AuthUnavailable = NotSignedIn,
    Engine = NotSignedIn,
    InsufficientCredits,
    // The session no longer verifies.
    Unauthorized,
    // The text is longer than the service takes.
    BadRequest,
    // The provider failed, or stopped short of its answer.
    ProviderError,
    Network,
    Server,
}

/// <summary>
/// A warning about the account's credit.
/// </summary>
public enum CreditWarning
{
    None,
    NotEnoughForThisRead,
    RunningLow,
    SignInAgain,

    // The same warnings under the names the app's messages give them.
    LowCredit = NotEnoughForThisRead,
    SessionExpired = SignInAgain,
}
