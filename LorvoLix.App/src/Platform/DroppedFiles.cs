/*
 * Decides which dropped path, if any, is handed on. A dropped path is made absolute first; a
 * Windows shortcut is followed to the file it points at through the resolver the caller passes in,
 * and the result is kept only when it is an existing file of a kind the caller accepts. Opening
 * accepts everything the viewer reads; converting only what can be imported as text.
 */
using LorvoLix.Core.Documents;

namespace LorvoLix.App.Platform;

/// <summary>From files dropped onto a window to the one the app opens or converts.</summary>
internal static class DroppedFiles
{
    /// <summary>Whether the viewer opens this file: documents and pictures of text.</summary>
    public static bool Openable(string path) => DocumentImporter.IsViewable(path);

    /// <summary>Whether this file can be converted: documents with a text to import.</summary>
    public static bool Convertible(string path) => DocumentImporter.IsSupported(path);

    /// <summary>The dropped path made absolute, or null when it is no usable path.</summary>
    public static string? Resolve(string dropped)
    {
        if (string.IsNullOrWhiteSpace(dropped)) return null;
        try { return Path.GetFullPath(dropped); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>The target of a shortcut (.lnk), or null for any other path or an unresolvable shortcut.</summary>
    public static string? Followed(string resolved, Func<string, string?> shortcutTarget)
        => DocumentImporter.ExtensionOf(resolved) == "lnk" ? shortcutTarget(resolved) : null;

    /// <summary>The file to hand on for one dropped path, through a shortcut where it is one, or
    /// null when that is no existing file the <paramref name="supported"/> test accepts.</summary>
    public static string? SupportedPath(string dropped, Func<string, string?> shortcutTarget, Func<string, bool> supported)
    {
        if (Resolve(dropped) is not { } resolved) return null;
        var path = Followed(resolved, shortcutTarget) ?? resolved;
        return File.Exists(path) && supported(path) ? path : null;
    }

    /// <summary>The first dropped file that can be converted, in drop order, or null.</summary>
    public static string? FirstSupported(IEnumerable<string> dropped, Func<string, string?> shortcutTarget)
        => dropped.Select(path => SupportedPath(path, shortcutTarget, Convertible)).FirstOrDefault(path => path is not null);
}
