/*
 * Names the program whose window is in front, for the reading history's "in which app": its
 * description as the program gives it (the name people know it by), else its process name, and
 * the process name as its id. LorvoLix's own windows, and anything that cannot be asked, give
 * nothing.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace LorvoLix.App.Platform;

/// <summary>The foreground program of another process.</summary>
internal static class ForegroundApp
{
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    /// <summary>The front program's name and id, or nulls.</summary>
    public static (string? Name, string? Id) Current()
    {
        try
        {
            var window = GetForegroundWindow();
            if (window == 0 || GetWindowThreadProcessId(window, out var pid) == 0 || pid == Environment.ProcessId)
                return (null, null);
            using var process = Process.GetProcessById((int)pid);
            var id = process.ProcessName;
            string? name = null;
            // An elevated or protected process refuses to show its modules; its process name stands.
            try { name = process.MainModule?.FileVersionInfo.FileDescription; }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }
            return (string.IsNullOrWhiteSpace(name) ? id : name.Trim(), id);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return (null, null);
        }
    }
}
