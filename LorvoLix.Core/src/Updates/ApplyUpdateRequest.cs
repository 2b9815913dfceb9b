using System;
using System.IO;

namespace LorvoLix.Core.Updates;

/// <summary>
/// The gate <c>--apply-update</c> passes before it overwrites a program folder.
///
/// A command line may aim that copy at a folder that is not a program folder, and the
/// tree that lands there is real damage - a library, the whole of Program Files, a
/// drive. So apply only into a folder that already is a LorvoLix install, and the
/// version installed there is older than the one running. The source is held to the
/// same shape - the staged build this launch came from, not another folder named instead.
/// </summary>
public static class ApplyUpdateRequest
{
    /// <summary>The program the folder has to hold - a folder without it is nothing of ours.</summary>
    public const string AppExe = "LorvoLix.exe";

    public static ApplyUpdateRefusal Check(
        string? target,
        string? runningFrom,
        string? stagingFolder,
        AppVersion thisBuild,
        Func<string, AppVersion?> installedVersion)
    {
        ArgumentNullException.ThrowIfNull(installedVersion);

        if (string.IsNullOrWhiteSpace(target))
            return ApplyUpdateRefusal.NoTarget;

        if (!Path.IsPathFullyQualified(target) ||
            Normalize(target) is not { } targetFolder)
            return ApplyUpdateRefusal.UnusableTarget;

        string? driveRoot = Path.GetPathRoot(Path.GetFullPath(target));
        if (string.IsNullOrEmpty(driveRoot) || Same(TrimSeparators(driveRoot), targetFolder))
            return ApplyUpdateRefusal.UnusableTarget;

        // The parent of the staging folder: removing the whole thing is removing the
        // staged build this launch may have come from, so it has to stay away from the install.
        string? staging = Normalize(stagingFolder);
        string? updates = staging is null ? null : Path.GetDirectoryName(staging) ?? staging;
        if (updates is not null && (IsSameOrInside(targetFolder, updates) || IsSameOrInside(updates, targetFolder)))
            return ApplyUpdateRefusal.TargetOverlapsUpdates;

        if (installedVersion(targetFolder) is not { } installed)
            return ApplyUpdateRefusal.NotAnInstall;

        if (installed >= thisBuild)
            return ApplyUpdateRefusal.NotOlder;

        // With no staging folder to check against there is nothing that could prove the
        // running copy came from the update rather than from some other folder on disk.
        if (staging is null || Normalize(runningFrom) is not { } running || !Same(running, staging))
            return ApplyUpdateRefusal.NotTheStagedBuild;

        return ApplyUpdateRefusal.None;
    }

    /// <summary>True when the refusal is about what the folder is - something on disk to surface.</summary>
    public static bool NamesAnInstall(ApplyUpdateRefusal refusal) => refusal is
        ApplyUpdateRefusal.NotOlder or
        ApplyUpdateRefusal.NotTheStagedBuild;

    private static string? Normalize(string? path)
    {
        try
        {
            return TrimSeparators(Path.GetFullPath(path!));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    // GetFullPath keeps a trailing separator on a root ("C:\"), which would make the
    // separator join below read "C:\\" and miss every hit on the drive.
    private static string TrimSeparators(string path) =>
        path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    // Windows file system - and a guard like this has to agree on which spellings are the
    // same folder.
    private static bool Same(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static bool IsSameOrInside(string path, string folder) =>
        Same(path, folder) ||
        path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}
