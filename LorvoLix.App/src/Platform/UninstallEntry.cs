/*
 * Keeps the per-user uninstall entry's version, date and size values matching the running build of
 * an unpackaged install. The public Refresh finds the install folder from the process path and
 * first probes the entry read-only with IsStale. It opens the key for writing only when that probe
 * says a change is due. The internal Refresh checks IsStale again and then writes. An entry is
 * stale only when its InstallLocation resolves to the running folder and its DisplayVersion is
 * missing, unparsable or different; any failure on the public path is logged and swallowed.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using LorvoLix.App.Platform;

namespace LorvoLix.App.Platform;

/// <summary>
/// Keeps the per-user <em>Apps &amp; features</em> entry under
/// HKCU\...\Uninstall in step with the running build. An update replaces the
/// install folder in place, so the entry would otherwise keep showing the
/// version it was first written with.
///
/// <para>Only the version, date and size values are refreshed, and only when
/// the folder the entry names really is the folder running. Packaged installs
/// are left alone.</para>
/// </summary>
internal static class UninstallEntry
{
    /// <summary>
    /// Used verbatim inside the registry key name below, so it must match the key the entry lives
    /// under or OpenSubKey finds nothing and Refresh does nothing.
    /// </summary>
    internal const string AppId = "{12B0D3CB-F3A7-465F-841B-E3593E84B1AC}";

    internal const string EntryPath =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppId + "_is1";

    private const string InstallLocation = "InstallLocation";
    private const string DisplayVersion = "DisplayVersion";

    /// <summary>
    /// Brings <em>Apps &amp; features</em> in line with the running build.
    /// Leaves the entry alone when it already matches and when this build has
    /// no version (a local build), so it never stamps the wrong number.
    /// </summary>
    public static void Refresh()
    {
        if (PackageIdentity.IsPackaged)
            return;
        try
        {
            var appFolder = AppFolder(Environment.ProcessPath);
            if (appFolder is null)
                return; // run under dotnet: there is no installed folder to own

            var running = LorvoLix.App.Updates.UpdateService.Current;
            string previous;
            // The read-only probe comes first so the common case, an entry already current, never
            // asks for write access.
            using (var probe = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(EntryPath))
            {
                if (probe is null || !IsStale(probe, appFolder, running))
                    return;
                // Kept only for the log line; a missing or non-string DisplayVersion shows as
                // "nothing".
                previous = probe.GetValue(DisplayVersion) as string ?? "nothing";
            }

            using var entry = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(EntryPath, writable: true);
            if (entry is not null && Refresh(entry, appFolder, running, DateTime.Now))
                Diagnostics.Log("[update] Apps & features now shows " + running +
                    " (it said " + previous + ")");
        }
        catch (Exception ex)
        {
            // Updating the entry must never change whether the program starts.
            Diagnostics.Log("[update] could not bring the Apps & features entry up to date: " + ex.Message);
        }
    }

    /// <summary>
    /// Rewrites the version, date and size values.
    /// Returns whether anything was changed.
    /// </summary>
    internal static bool Refresh(Microsoft.Win32.RegistryKey entry, string appFolder,
        LorvoLix.Core.Updates.AppVersion running, DateTime today)
    {
        if (!IsStale(entry, appFolder, running))
            return false;

        // The size is measured before anything is written; a null size leaves the old
        // EstimatedSize in place while the version values are still updated.
        var size = TrySizeInKilobytes(appFolder);
        entry.SetValue("MajorVersion", running.Major, Microsoft.Win32.RegistryValueKind.DWord);
        entry.SetValue("MinorVersion", running.Minor, Microsoft.Win32.RegistryValueKind.DWord);
        entry.SetValue("VersionMajor", running.Major, Microsoft.Win32.RegistryValueKind.DWord);
        entry.SetValue("VersionMinor", running.Minor, Microsoft.Win32.RegistryValueKind.DWord);
        if (size is int kb)
            entry.SetValue("EstimatedSize", kb, Microsoft.Win32.RegistryValueKind.DWord);
        // InstallDate is eight invariant-culture digits, year then month then day, so the stored
        // text does not depend on the user's locale.
        entry.SetValue("InstallDate", today.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
            Microsoft.Win32.RegistryValueKind.String);
        entry.SetValue(DisplayVersion, running.ToString(), Microsoft.Win32.RegistryValueKind.String);
        return true;
    }

    /// <summary>
    /// True exactly when the entry names this folder and records a different
    /// version. A missing or empty <c>InstallLocation</c> is left alone.
    /// </summary>
    internal static bool IsStale(Microsoft.Win32.RegistryKey entry, string appFolder,
        LorvoLix.Core.Updates.AppVersion running)
    {
        if (running == default)
            return false;
        // GetValue gives null for a missing value and a non-string kind fails the pattern, so both
        // count as not this install; SameFolder runs only on a non-blank recorded path.
        if (entry.GetValue(InstallLocation) is not string recorded ||
            string.IsNullOrWhiteSpace(recorded) || !SameFolder(recorded, appFolder))
            return false;
        // A DisplayVersion that is missing or fails TryParse counts as stale, as does any parsed
        // value unequal to running.
        return !LorvoLix.Core.Updates.AppVersion.TryParse(
            entry.GetValue(DisplayVersion) as string, out var shown) || shown != running;
    }

    /// <summary>Paths may differ in case and in a trailing separator.</summary>
    internal static bool SameFolder(string a, string b) =>
        string.Equals(Normalized(a), Normalized(b),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// GetFullPath may throw on an invalid path, which the public Refresh catches. For example
    /// "C:\Apps\Quavolio\ " and "c:\apps\quavolio" both normalize to the same folder, so SameFolder treats
    /// them as equal.
    /// </summary>
    private static string Normalized(string folder) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder.Trim()));

    /// <summary>
    /// The folder's size in the unit "EstimatedSize" uses (KiB), rounded up.
    /// Null when the folder cannot be read.
    /// </summary>
    internal static int? TrySizeInKilobytes(string folder)
    {
        try
        {
            // Walks every subfolder; an empty folder sums to 0 bytes and yields 0.
            var bytes = new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories)
                .Sum(file => file.Length);
            // Rounds up to whole KiB: 1025 bytes gives (1025 + 1023) / 1024 = 2. Totals above
            // int.MaxValue KiB are clamped so the cast cannot wrap.
            return (int)Math.Min(int.MaxValue, (bytes + 1023) / 1024);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The size is optional; the version values are still refreshed.
            return null;
        }
    }

    /// <summary>
    /// The install folder, or null when this run is not an installed copy
    /// (<c>dotnet LorvoLix.dll</c> has no folder to own).
    /// </summary>
    internal static string? AppFolder(string? processPath)
    {
        // Only a process file named LorvoLix.exe, in any case, counts as installed;
        // "D:\Tools\LorvoLix\LorvoLix.exe" gives "D:\Tools\LorvoLix", while a null or empty
        // path gives null.
        if (string.IsNullOrEmpty(processPath) ||
            !string.Equals(Path.GetFileName(processPath), "LorvoLix.exe",
                StringComparison.OrdinalIgnoreCase))
            return null;
        return Path.GetDirectoryName(processPath);
    }
}
