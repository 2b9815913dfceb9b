/*
 * Handles a launch with --apply-update, which names the install folder to replace. It runs a
 * precondition check first; if the check refuses, it changes nothing and may relaunch the named
 * install. Otherwise it waits up to 30 seconds for the running instance's single-instance lock to
 * disappear, then swaps this process's own folder into the target. Every path returns true, so the
 * caller exits after this. The previous build is deleted only once the new build has launched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using LorvoLix.Core.Updates;

namespace LorvoLix.App.Updates;

internal static class UpdateApplier
{
    public const string Switch = "--apply-update";
    const string SingleInstanceMutex = "Local\\LorvoLix.SingleInstance";
    static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(30);

    public static bool TryApply(IReadOnlyList<string> arguments, Action<string>? log = null)
    {
        // The switch may appear anywhere in the arguments, with any letter case.
        if (!arguments.Contains(Switch, StringComparer.OrdinalIgnoreCase))
            return false;

        log ??= Diagnostics.Log;
        var target = TargetFolder(arguments);
        var refusal = ApplyUpdateRequest.Check(
            target,
            AppContext.BaseDirectory,
            UpdateService.DefaultStagingFolder,
            UpdateService.Current,
            folder => UpdateService.ExeVersion(Path.Combine(folder, "LorvoLix.exe")));

        // Also refuses when the check passes but no target folder followed the switch.
        if (refusal != ApplyUpdateRefusal.None || target == null)
        {
            log($"[update] refused to apply an update ({refusal}): asked to replace {target ?? "(nothing)"}, "
                + $"running from {AppContext.BaseDirectory}; nothing was changed");
            // The install is relaunched only for refusals that ApplyUpdateRequest says name an
            // install.
            if (target != null && ApplyUpdateRequest.NamesAnInstall(refusal))
            {
                WaitForPreviousInstanceToExit(log);
                Launch(Path.Combine(target, "LorvoLix.exe"), log);
            }
            return true;
        }

        log("[update] applying into " + target);
        // If the old instance still holds its lock, the swap is skipped and the existing install
        // is started instead.
        if (!WaitForPreviousInstanceToExit(log))
        {
            log("[update] the previous instance did not exit; leaving the install alone");
            Launch(Path.Combine(target, "LorvoLix.exe"), log);
            return true;
        }

        var result = FolderSwap.Apply(AppContext.BaseDirectory, target);
        switch (result.Outcome)
        {
            case FolderSwapOutcome.Installed:
                log("[update] installed");
                // The previous build is kept if the new executable fails to start, so it can be
                // recovered by hand.
                if (Launch(Path.Combine(target, "LorvoLix.exe"), log))
                    FolderSwap.Discard(result.PreviousBuildPath);
                else
                    log("[update] the new build did not start; previous build kept at " + result.PreviousBuildPath);
                break;
            // Nothing is launched here, because the target folder may be missing or only partly
            // present.
            case FolderSwapOutcome.RestoreFailed:
                log($"[update] FAILED and could not restore. The previous build is at {result.PreviousBuildPath} — "
                    + $"rename it back to {target} to recover. ({result.Error})");
                break;
            default:
                log($"[update] not installed: {result.Outcome} ({result.Error}); starting the existing build");
                Launch(Path.Combine(target, "LorvoLix.exe"), log);
                break;
        }

        return true;
    }

    internal static string? TargetFolder(IReadOnlyList<string> arguments)
    {
        // Stops one short of the end so a following value always exists; a trailing switch with no
        // value yields null.
        for (var i = 0; i < arguments.Count - 1; i++)
        {
            if (!string.Equals(arguments[i], Switch, StringComparison.OrdinalIgnoreCase))
                continue;
            var value = arguments[i + 1];
            // A blank value counts as no target.
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        return null;
    }

    /// <summary>
    /// Polls every 250 ms until the mutex can no longer be opened, which returns true, or until 30
    /// seconds have passed, which returns false. An access-denied error means the mutex exists, so
    /// waiting continues. Any other error returns false at once.
    /// </summary>
    static bool WaitForPreviousInstanceToExit(Action<string> log)
    {
        var deadline = DateTime.UtcNow + LockTimeout;
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                if (!Mutex.TryOpenExisting(SingleInstanceMutex, out var mutex))
                    return true;
                mutex.Dispose();
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (Exception error)
            {
                log("[update] could not query the single-instance lock: " + error.Message);
                return false;
            }
            Thread.Sleep(250);
        }
        return false;
    }

    static bool Launch(string exe, Action<string> log)
    {
        try
        {
            // Starts the executable directly, without the shell, using the executable's own folder
            // as the working directory.
            Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                WorkingDirectory = Path.GetDirectoryName(exe) ?? AppContext.BaseDirectory,
                UseShellExecute = false,
            });
            return true;
        }
        catch (Exception error)
        {
            log("[update] could not start " + exe + ": " + error.Message);
            return false;
        }
    }
}
