/*
 * Finds where the app sits inside an update zip and extracts just that part into a staging folder.
 * The app is accepted either at the archive root or inside exactly one top-level folder,
 * identified by LorvoLix.exe. Extraction strips that folder prefix, refuses any entry that would
 * land outside the destination, and overwrites existing files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace LorvoLix.App.Updates;

internal static class ArchiveLayout
{
    const string AppExe = "LorvoLix.exe";

    /// The folder inside the archive that holds the app: "" for the root, "name/" for a
    /// single top-level folder, null when the app isn't there.
    public static string? AppRootPrefix(IEnumerable<string> entryNames, out IReadOnlyList<string> topLevel)
    {
        // Backslashes become slashes so that zips written with either separator compare the same;
        // empty names are dropped.
        var names = entryNames.Select(Normalize).Where(n => n.Length > 0).ToList();
        // Keeps each entry's first segment, with a trailing slash if it is a folder. For example,
        // "app/LorvoLix.exe" and "app/" both give "app/", while "notes.txt" gives "notes.txt".
        // The result is sorted ordinally.
        topLevel = names
            .Select(n => n.Split('/')[0] + (n.Contains('/') ? "/" : ""))
            .Distinct()
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();

        if (names.Contains(AppExe, StringComparer.OrdinalIgnoreCase))
            return "";

        // A single folder entry such as "app/" qualifies only if "app/LorvoLix.exe" exists,
        // compared case-insensitively.
        if (topLevel.Count == 1 && topLevel[0].EndsWith('/'))
        {
            var root = topLevel[0];
            if (names.Contains(root + AppExe, StringComparer.OrdinalIgnoreCase))
                return root;
        }

        return null;
    }

    public static bool ExtractAppRoot(string archive, string destination, out IReadOnlyList<string> topLevel)
    {
        using var zip = ZipFile.OpenRead(archive);
        var prefix = AppRootPrefix(zip.Entries.Select(e => e.FullName), out topLevel);
        if (prefix == null)
            return false;

        var target = Path.GetFullPath(destination);
        // The trailing separator stops a sibling such as "C:\stage2\x" from passing a prefix check
        // against "C:\stage".
        var targetWithSeparator = target.EndsWith(Path.DirectorySeparatorChar)
            ? target
            : target + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(target);

        foreach (var entry in zip.Entries)
        {
            var name = Normalize(entry.FullName);
            if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                continue;

            var relative = name.Substring(prefix.Length);
            // Skips the prefix folder's own entry, which has nothing left after the prefix is
            // stripped.
            if (relative.Length == 0)
                continue;

            var path = Path.GetFullPath(Path.Combine(target, relative));
            // Entries containing ".." or rooted paths resolve outside the destination and abort
            // the whole extraction with an IOException.
            if (!path.StartsWith(targetWithSeparator, StringComparison.OrdinalIgnoreCase))
                throw new IOException("archive entry escapes the staging folder: " + entry.FullName);

            if (relative.EndsWith('/'))
            {
                Directory.CreateDirectory(path);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                entry.ExtractToFile(path, true);
            }
        }

        return true;
    }

    static string Normalize(string entryName) => entryName.Replace('\\', '/');
}
