/*
 * Names why a staged update folder is refused before it is applied, with None as the zero value.
 * It also names the state that a swap left the target in.
 */
namespace LorvoLix.Core.Updates;

/// <summary>
/// The ways the staged folder can be refused before the update is applied.
/// </summary>
public enum ApplyUpdateRefusal
{
    None,
    NoTarget,
    UnusableTarget,
    TargetOverlapsUpdates,
    NotAnInstall,
    NotOlder,
    NotTheStagedBuild,
}

/// <summary>
/// What a swap attempt reports. Each value names a different state of the target.
/// </summary>
public enum FolderSwapOutcome
{
    Installed,
    NothingToInstall,
    TargetLocked,
    RolledBack,
    Broken,
    /// <summary>The same state as <see cref="Broken"/>: the copy failed and the parked build could
    /// not be moved back.</summary>
    RestoreFailed = Broken,
}
