/*
 * Lists why sending a contact message failed. It also names which subscription wall to show and
 * which face it opens on, where both enums have a TrialEnded member.
 */
namespace LorvoLix.Core.Cloud;

public enum ContactFailure
{
    Network,
    RateLimited,
    Server,
}

/// <summary>
/// Which subscription wall is shown.
/// </summary>
public enum SubscriptionWallKind
{
    /// <summary>The plain subscription wall.</summary>
    Standard,
    /// <summary>The wall that offers the trial.</summary>
    TrialOffer,
    /// <summary>The wall shown once the trial has ended.</summary>
    TrialEnded,

    // The same walls under the names the app gives them.
    TridentSubscriptionRequired = Standard,
    TridentSubscriptionRequiredTrialAvailable = TrialOffer,
}

/// <summary>
/// Which face the subscription wall opens on.
/// </summary>
public enum SubscriptionWallFace
{
    SignIn,
    Subscribe,
    TrialEnded,

    SubscriptionRequired = Subscribe,
}
