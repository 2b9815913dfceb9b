/*
 * Names the outcome of an update check and the reason a manifest was refused, and holds what one
 * check found.
 */
namespace LorvoLix.Core.Updates;

/// <summary>
/// The outcome of an update check.
/// </summary>
public enum UpdateCheckOutcome
{
    UpToDate,
    UpdateAvailable,
    /// <summary>Skipped because of a recent check.</summary>
    Throttled,
    /// <summary>A network failure, so nothing to apply.</summary>
    Unavailable,
    /// <summary>Reachable and parseable, but what it says is unusable, so not claiming <see cref="UpToDate"/>.</summary>
    Failed,

    // The same outcomes under the names the App's update check gives them.
    /// <summary>A newer build is out: <see cref="UpdateAvailable"/>.</summary>
    Available = UpdateAvailable,
    /// <summary>The manifest was refused: <see cref="Failed"/>, with the reason in the result's Rejection.</summary>
    Rejected = Failed,
}

/// <summary>Why a manifest was refused. Carried so a diagnostic can say "signature
/// mismatch" instead of "update didn't install": those point at different fixes.</summary>
public enum UpdateManifestRejection
{
    /// <summary>
    /// None is the zero value, so a rejection left unset reads as none. The other members separate
    /// signing, parsing, version, URL and host, integrity, and operating-system refusals.
    /// </summary>
    None,
    NoSigningKey,
    BadSignature,
    MalformedJson,
    BadVersion,
    InsecureUrl,
    UnexpectedHost,
    BadChecksum,
    BadSize,
    BadMinimumOs,
    OsTooOld,
    /// <summary>The same refusal as <see cref="OsTooOld"/>, under the App's name.</summary>
    OperatingSystemTooOld = OsTooOld,
}

/// <summary>What one update check found.</summary>
/// <param name="Update">The newer build, when <paramref name="Outcome"/> is
/// <see cref="UpdateCheckOutcome.UpdateAvailable"/>.</param>
/// <param name="Rejection">Why the manifest was refused, for <see cref="UpdateCheckOutcome.Failed"/>.</param>
/// <param name="CheckedAt">When the feed was asked; null when no check reached it, so the last
/// check time stays as it was.</param>
public sealed record UpdateCheckResult(
    UpdateCheckOutcome Outcome,
    UpdateManifest? Update,
    UpdateManifestRejection Rejection = UpdateManifestRejection.None,
    DateTimeOffset? CheckedAt = null);
