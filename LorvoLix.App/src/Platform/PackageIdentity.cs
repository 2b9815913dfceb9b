/*
 * Tells whether this process runs with a package identity (an MSIX install). A packaged build is
 * installed, updated and removed by Windows, so the app leaves its own update, uninstall entry and
 * "Open with" registration alone there. The answer is asked of Windows once and kept.
 */
using System.Runtime.InteropServices;

namespace LorvoLix.App.Platform;

/// <summary>Whether this build was installed as a Windows package.</summary>
internal static class PackageIdentity
{
    /// <summary>The answer Windows gives a process without a package identity.</summary>
    private const int AppModelErrorNoPackage = 15700;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int length, char[]? name);

    private static readonly Lazy<bool> Packaged = new(() =>
    {
        try
        {
            int length = 0;
            return GetCurrentPackageFullName(ref length, null) != AppModelErrorNoPackage;
        }
        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException)
        {
            // Windows versions before packages existed run everything unpackaged.
            return false;
        }
    });

    public static bool IsPackaged => Packaged.Value;
}
