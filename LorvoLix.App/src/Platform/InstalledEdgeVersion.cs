/*
 * Finds the installed Edge version string, trying Edge's registry values before the version
 * resource of the executable, and keeps the answer for the rest of the process. The lookup runs on
 * the first call to Detect only.
 */
using Microsoft.Win32;

namespace LorvoLix.App.Platform;

/// <summary>
/// The installed Edge version, read from Edge's own registration or, failing that, from the
/// executable. The result is worked out once and cached.
/// </summary>
internal static class InstalledEdgeVersion
{
    /// <summary>
    /// The registration Edge maintains for itself on every install. The third is the 32-bit view
    /// of a 64-bit machine.
    /// </summary>
    private static readonly string[] BeaconKeys =
    {
        @"Software\Microsoft\Edge\BLBeacon",
        @"SOFTWARE\Microsoft\Edge\BLBeacon",
        @"SOFTWARE\WOW6432Node\Microsoft\Edge\BLBeacon",
    };

    /// <summary>
    /// Where Edge is, for a machine the registration says nothing about.
    /// </summary>
    private static readonly string[] ExeCandidates =
    {
        @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
        @"C:\Program Files\Microsoft\Edge\Application\msedge.exe",
    };

    private static bool _resolved;
    private static string? _cached;

    public static string? Detect()
    {
        // A null answer is cached too, so an Edge installed after the first call is not seen until
        // the process restarts.
        if (_resolved)
            return _cached;
        _resolved = true;
        _cached = FromRegistry() ?? FromExecutable();
        return _cached;
    }

    private static string? FromRegistry()
    {
        // Both hives, because Edge may be installed for either; the current user's is asked first.
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        foreach (var key in BeaconKeys)
        {
            try
            {
                using var subKey = hive.OpenSubKey(key);
                // Six lookups in order: the three keys under the current user, then the same three
                // under the local machine. The first non-empty string "version" value wins, and a
                // value of another type is passed over.
                if (subKey?.GetValue("version") is string v && v.Length > 0)
                    return v;
            }
            catch { /* a registry this user cannot read is the next key, not the end */ }
        }
        return null;
    }

    private static string? FromExecutable()
    {
        // The 32-bit Program Files path is tried first. A missing or unreadable file, or a blank
        // product version, moves on to the next path.
        foreach (var path in ExeCandidates)
        {
            try
            {
                if (!File.Exists(path)) continue;
                var product = System.Diagnostics.FileVersionInfo.GetVersionInfo(path).ProductVersion;
                if (!string.IsNullOrWhiteSpace(product)) return product;
            }
            catch { }
        }
        return null;
    }
}
