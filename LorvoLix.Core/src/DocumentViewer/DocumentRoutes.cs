using LorvoLix.Core.Documents;

namespace LorvoLix.Core.DocumentViewer;

/// <summary>Whether a file belongs in the reader or should go to whatever Windows has for it.</summary>
public static class DocumentRoutes
{
    /// <summary>Formats that can execute code rather than be read. They must never reach the shell.</summary>
    static readonly HashSet<string> Runnable = new(StringComparer.OrdinalIgnoreCase)
    {
        "exe", "com", "bat", "cmd", "msi", "msp", "msix", "msixbundle", "appx", "appxbundle",
        "appref-ms", "ps1", "psm1", "psd1", "ps1xml", "vbs", "vbe", "js", "jse", "wsf", "wsh",
        "hta", "scr", "pif", "cpl", "msc", "reg", "lnk", "url", "inf", "jar", "dll", "sys",
        "drv", "ocx", "application", "gadget", "scf", "settingcontent-ms", "library-ms",
        "search-ms", "diagcab", "xll", "xbap", "py", "pyw", "sh", "rb", "pl", "vb", "ws",
        "chm", "iso", "img", "vhd", "vhdx",
    };

    public static DocumentRoute Of(string path) =>
        DocumentImporter.IsViewable(path) ? DocumentRoute.Viewer : DocumentRoute.ExternalApp;

    /// <summary>Can the reader hand this to Windows to start the app registered for its type?
    /// Folders, missing files, files without an extension and anything that executes code are rejected.</summary>
    public static bool IsOpenableDocument(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || Directory.Exists(path) || !File.Exists(path))
            return false;

        var extension = DocumentImporter.ExtensionOf(path);
        return extension.Length > 0 && !Runnable.Contains(extension);
    }
}
