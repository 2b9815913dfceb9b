namespace LorvoLix.Core.Ai;

/// <summary>
/// Why a cloud summary or translation produced no text, decided once where the
/// request is made.
/// </summary>
public enum AiFailure
{
    /// <summary>Nobody has signed in on this device.</summary>
    NotSignedIn,

    /// <summary>The service no longer recognises the session.</summary>
    Unauthorized,

    /// <summary>The account is out of credit.</summary>
    InsufficientCredits,

    /// <summary>The text is longer than the service accepts.</summary>
    TooLong,

    /// <summary>The provider is refusing for a while.</summary>
    RateLimited,

    /// <summary>The provider failed, or sent back something Quavolio could not use.</summary>
    ProviderError,

    /// <summary>The request was stopped before it finished.</summary>
    Interrupted,

    /// <summary>The service answered, but not with the wire format Quavolio reads.</summary>
    MalformedResponse,

    /// <summary>The service could not be reached (no connection / timeout).</summary>
    Network,

    /// <summary>The Quavolio service itself failed, not the provider.</summary>
    Server,

    /// <summary>The request is sound but the account has no plan that covers it.</summary>
    PlanRequired,

    /// <summary>The answer broke off without the service saying why; worth asking again.</summary>
    TryAgain,

    /// <summary>No answer came back and no failure was recorded for it.</summary>
    Rejected,

    /// <summary>A failure the client did not expect, told as the service's.</summary>
    ServerError = Server,
}
