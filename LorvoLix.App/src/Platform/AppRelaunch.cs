/*
 * Restarts LorvoLix, for a change that only applies at start (the interface language). The
 * single-instance lock is given up first, so the new process starts as the one instance instead of
 * handing its launch back to this closing one; then this one quits the way the tray's Quit does.
 */
using System.Diagnostics;
using System.Windows;

namespace LorvoLix.App.Platform;

/// <summary>Starts a fresh LorvoLix and closes this one.</summary>
internal static class AppRelaunch
{
    /// <summary>How this process quits; the coordinator sets its own Quit, which saves and tidies first.</summary>
    public static Action Quit { get; set; } = static () => Application.Current?.Shutdown();

    /// <summary>False when the new process could not be started; this one then keeps running.</summary>
    public static bool Restart()
    {
        var path = Environment.ProcessPath;
        if (string.IsNullOrEmpty(path)) return false;
        SingleInstanceGuard.Release();
        try
        {
            // Run under dotnet, the process is the host, and the app is its first argument.
            var start = new ProcessStartInfo(path) { UseShellExecute = false };
            if (Path.GetFileNameWithoutExtension(path).Equals("dotnet", StringComparison.OrdinalIgnoreCase)
                && Environment.GetCommandLineArgs() is [var app, ..])
                start.ArgumentList.Add(app);
            Process.Start(start);
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            Diagnostics.Log("[relaunch] the new LorvoLix did not start: " + e.Message);
            // Taken back, so a later launch still finds this one.
            SingleInstanceGuard.TryAcquire();
            return false;
        }
        Quit();
        return true;
    }
}
