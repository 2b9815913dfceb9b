/*
 * Knows the files the setup program leaves in an install folder: its uninstaller, named
 * unins000.exe, unins000.dat and unins000.msg (the number counts up when a folder is installed
 * over more than once). A folder swap carries these over from the old build, and keeps any the
 * staged build holds out of a setup-made install.
 */
using System.Text.RegularExpressions;

namespace LorvoLix.Core.Updates;

/// <summary>The setup program's own files in an install folder.</summary>
public static partial class SetupInstall
{
    [GeneratedRegex(@"^unins\d{3}\.(exe|dat|msg)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex UninstallerName();

    /// <summary>True for an uninstaller file at the top of the folder.</summary>
    public static bool IsUninstallerFile(string relativePath) =>
        Path.GetDirectoryName(relativePath) is null or "" && UninstallerName().IsMatch(Path.GetFileName(relativePath));

    /// <summary>The uninstaller files at the top of <paramref name="installFolder"/>, by name; empty
    /// for a folder the setup program did not make.</summary>
    public static IReadOnlyList<string> UninstallerFiles(string installFolder) =>
        Directory.Exists(installFolder)
            ? Directory.EnumerateFiles(installFolder).Select(Path.GetFileName).OfType<string>()
                .Where(name => UninstallerName().IsMatch(name)).Order(StringComparer.OrdinalIgnoreCase).ToArray()
            : [];

    /// <summary>
    /// True when a staged file must not be copied into the install: in a folder the setup made,
    /// the setup's own uninstaller is kept, so a staged one stays out.
    /// </summary>
    public static bool KeepsOut(string relativePath, bool installedBySetup) =>
        installedBySetup && IsUninstallerFile(relativePath);
}
