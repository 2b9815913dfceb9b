/*
 * Puts LorvoLix into Explorer's "Open with" list for every file type the viewer reads, or takes it
 * out again, as the ShowInOpenWith setting says. Everything is written under the current user's
 * Software\Classes: one ProgID whose open command passes the file to this program, an
 * OpenWithProgids value under each extension, and the Applications entry that names the program.
 * A packaged install declares its file types in its manifest, and a run under the dotnet host
 * has no program of its own to register, so nothing is written for either.
 * Registry failures are logged and never stop the caller.
 */
using System.Runtime.InteropServices;
using LorvoLix.Core.Documents;
using Microsoft.Win32;

namespace LorvoLix.App.Platform;

/// <summary>The per-user "Open with" entries for the document types LorvoLix reads.</summary>
internal static class OpenWithRegistration
{
    private const string ProgId = "LorvoLix.Document";
    private const string Classes = @"Software\Classes\";

    /// <summary>Registers when <paramref name="show"/> is true, unregisters otherwise.</summary>
    public static void Apply(bool show)
    {
        var exe = Environment.ProcessPath;
        if (PackageIdentity.IsPackaged || exe is null || string.Equals(Path.GetFileNameWithoutExtension(exe), "dotnet", StringComparison.OrdinalIgnoreCase))
            return;
        var application = Classes + @"Applications\" + Path.GetFileName(exe);
        try
        {
            if (show) Register(exe, application);
            else Unregister(application);
            // Explorer caches associations; this tells it to read them again.
            SHChangeNotify(AssociationsChanged, 0, IntPtr.Zero, IntPtr.Zero);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            Diagnostics.Log("[documents] the ‘Open with’ entry could not be " + (show ? "added: " : "removed: ") + ex.Message);
        }
    }

    private static void Register(string exe, string application)
    {
        var command = $"\"{exe}\" \"%1\"";
        using (var progId = Registry.CurrentUser.CreateSubKey(Classes + ProgId))
        {
            progId.SetValue(null, "LorvoLix");
            using var open = progId.CreateSubKey(@"shell\open\command");
            open.SetValue(null, command);
        }
        using (var app = Registry.CurrentUser.CreateSubKey(application))
        {
            app.SetValue("FriendlyAppName", "LorvoLix");
            using (var open = app.CreateSubKey(@"shell\open\command"))
                open.SetValue(null, command);
            using var types = app.CreateSubKey("SupportedTypes");
            foreach (var extension in DocumentImporter.ViewerExtensions)
                types.SetValue("." + extension, string.Empty);
        }
        foreach (var extension in DocumentImporter.ViewerExtensions)
        {
            using var progIds = Registry.CurrentUser.CreateSubKey(Classes + "." + extension + @"\OpenWithProgids");
            progIds.SetValue(ProgId, Array.Empty<byte>(), RegistryValueKind.None);
        }
    }

    private static void Unregister(string application)
    {
        Registry.CurrentUser.DeleteSubKeyTree(Classes + ProgId, throwOnMissingSubKey: false);
        Registry.CurrentUser.DeleteSubKeyTree(application, throwOnMissingSubKey: false);
        foreach (var extension in DocumentImporter.ViewerExtensions)
        {
            using var progIds = Registry.CurrentUser.OpenSubKey(Classes + "." + extension + @"\OpenWithProgids", writable: true);
            progIds?.DeleteValue(ProgId, throwOnMissingValue: false);
        }
    }

    private const int AssociationsChanged = 0x08000000;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);
}
