/*
 * Replaces an install folder with a staged build by renaming the old tree aside instead of
 * deleting it, and keeps it there until the new tree is fully copied. Apply moves the target to a
 * stamped sibling and copies the staged tree in, letting SetupInstall decide which files stay out.
 * It then copies the uninstaller files back from the parked copy, and any failure deletes the
 * partial copy and moves the parked folder back. The result carries the parked path so Discard can
 * remove it later.
 */
namespace LorvoLix.Core.Updates;

public readonly record struct FolderSwapResult(
    FolderSwapOutcome Outcome,
    string? PreviousBuildPath = null,
    string? Error = null);

public static class FolderSwap
{
    /// <summary>
    /// Puts the staged build in place of <paramref name="target"/>.
    ///
    /// Nothing is deleted before the new tree is fully in place: the existing
    /// folder is renamed aside first, so a failure part-way through puts it
    /// back whole. The setup's uninstaller files are carried over from the
    /// renamed-aside copy into the new one.
    /// </summary>
    public static FolderSwapResult Apply(string staged, string target, DateTimeOffset? now = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(staged);
        ArgumentException.ThrowIfNullOrWhiteSpace(target);

        // An absent or empty staging folder returns here, before the target is touched.
        if (!Directory.Exists(staged) || !Directory.EnumerateFileSystemEntries(staged).Any())
            return new(FolderSwapOutcome.NothingToInstall);

        var stamp = (now ?? DateTimeOffset.UtcNow).ToString("yyyyMMddHHmmss");
        // Trailing separators are trimmed so the parked folder is a sibling of the target. For
        // example, "app/" becomes "app.old-" plus the stamp, not a folder inside the one being
        // moved.
        var parked = target.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + ".old-" + stamp;

        var hadTarget = Directory.Exists(target);
        if (hadTarget)
        {
            try
            {
                Directory.Move(target, parked);
            }
            catch (Exception ex)
            {
                // The rename is the first change on disk, so if it fails the install is left as it
                // was and nothing needs restoring.
                return new(FolderSwapOutcome.TargetLocked, Error: ex.Message);
            }
        }

        try
        {
            // With no previous install there is nothing to carry over, so installedBySetup is
            // false.
            var setup = hadTarget ? SetupInstall.UninstallerFiles(parked) : Array.Empty<string>();
            var installedBySetup = setup.Count > 0;
            CopyTree(staged, target, relative => SetupInstall.KeepsOut(relative, installedBySetup));
            // These are copied after the tree and with overwrite, so the parked uninstaller files
            // replace any staged file of the same name.
            foreach (var name in setup)
                File.Copy(Path.Combine(parked, name), Path.Combine(target, name), overwrite: true);
        }
        catch (Exception ex)
        {
            // The half-copied target is removed first because Directory.Move fails when its
            // destination already exists.
            TryDelete(target);
            if (!hadTarget)
                return new(FolderSwapOutcome.RolledBack, Error: ex.Message);

            try
            {
                Directory.Move(parked, target);
                return new(FolderSwapOutcome.RolledBack, Error: ex.Message);
            }
            catch (Exception restore)
            {
                // Broken leaves the previous build at the parked path, and the result reports that
                // path so the build can still be found.
                return new(FolderSwapOutcome.Broken, PreviousBuildPath: parked, Error: ex.Message + "; restore also failed: " + restore.Message);
            }
        }

        // PreviousBuildPath is null on a first install, and Discard treats null as nothing to do.
        return new(FolderSwapOutcome.Installed, PreviousBuildPath: hadTarget ? parked : null);
    }

    /// <summary>
    /// Removes a previous build once the new one is known to run. Failure is
    /// the caller's to ignore: a leftover <c>.old-*</c> folder is harmless.
    /// </summary>
    public static void Discard(string? parked)
    {
        if (string.IsNullOrWhiteSpace(parked)) return;
        TryDelete(parked);
    }

    /// <summary>
    /// Copies everything but what <paramref name="keepOut"/> excludes,
    /// overwriting whatever is already there. A relative path is passed with
    /// the directory separator it would have on this platform.
    /// </summary>
    private static void CopyTree(string source, string destination, Func<string, bool> keepOut)
    {
        // Directories are created before files so that every file's parent exists. Source
        // directories that hold no copied file are recreated too.
        Directory.CreateDirectory(destination);

        foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, directory)));

        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, file);
            if (!keepOut(relative))
            {
                var target = Path.Combine(destination, relative);
                File.Copy(file, target, overwrite: true);
            }
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch
        {
            // A stale folder is harmless; failing the update over it is worse.
        }
    }
}
