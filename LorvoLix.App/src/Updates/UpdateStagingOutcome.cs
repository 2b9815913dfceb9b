/*
 * Names how one download-and-stage pass ended: a newer build staged and ready, or the one step
 * that stopped it (the download, the archive's hash, or the extraction).
 */
namespace LorvoLix.App.Updates;

/// <summary>What <see cref="UpdateService.DownloadAndStageAsync"/> left behind.</summary>
internal enum UpdateStagingOutcome
{
    /// <summary>A build newer than the running one sits in the staging folder.</summary>
    Staged,
    /// <summary>The archive did not arrive; what did is kept to resume.</summary>
    DownloadFailed,
    /// <summary>The archive arrived but its SHA-256 is not the manifest's, so it was discarded.</summary>
    ChecksumMismatch,
    /// <summary>The archive could not be extracted, held no app, or held no newer one.</summary>
    ExtractFailed,
}
