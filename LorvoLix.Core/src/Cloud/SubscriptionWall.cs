/*
 * Separates a trial that was refused, with its reason, from a trial request that failed outright.
 * Other is the zero value, so an unset TrialRefusal reads as Other.
 */
namespace LorvoLix.Core.Cloud;

// The reason a trial could not be had. Anything the service does not
// account for falls to `Other`.
public enum TrialRefusal
{
    Other,
    Used,
    MailboxUsed,
    DeviceUsed,
    NotEligible,
    DailyCap,
    Unconfirmed,
    DisposableEmail,

    // The trial was already taken on this machine, whichever account took it.
    BuildUsed = DeviceUsed,
}

/// <summary>
/// Why a trial request failed, told apart from a refusal.
/// </summary>
public enum TrialsFailure
{
    NotSignedIn,
    /// <summary>The service does not support the request.</summary>
    Unsupported,
    Network,
    Server,
    /// <summary>Shaped differently from what we know.</summary>
    Malformed,
}
