/*
 * Names why exchanging a sign-in for an activation was refused. It also records what started the
 * attempt: a fresh sign-in, a manual retry or silent background renewal.
 */
namespace LorvoLix.Core.Cloud;

/// <summary>
/// The reason a token exchange was refused.
/// <para/>
/// <see cref="NotSubscribed"/> is a sentence about money, so it carries its own wording rather than
/// turning into a generic "sign-in failed.".
/// </summary>
public enum ActivationFailure
{
    NotSubscribed,
    UnknownTier,
    Unauthorized,
    Network,
    Server,
    Decoding,

    // The same refusals under the names other callers use for them.
    Rejected = NotSubscribed,
    NotEntitled = NotSubscribed,
    KeyNotFound = NotSubscribed,
    Transport = Network,
    Unreachable = Network,
}

/// <summary>
/// What started an activation.
/// </summary>
public enum ActivationTrigger
{
    /// <summary>Straight after a successful sign-in or sign-up.</summary>
    SignIn,

    /// <summary>Pressing retry after a failed activation.</summary>
    Manual,

    /// <summary>The silent renewal of a credential that no longer verifies.</summary>
    Background,

    /// <summary>The Activate button in the account settings.</summary>
    UserRequest = Manual,

    /// <summary>"I've subscribed, check again", from setup or the subscription wall.</summary>
    Subscribed = Manual,
    LaunchFollowUp = Manual,

    /// <summary>The scheduled recheck of a paid subscription.</summary>
    EntitlementRefresh = Background,
}
