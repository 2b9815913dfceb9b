/*
 * Reads where a Windows shortcut (.lnk) points, through the shell's own ShellLink object: the file
 * is loaded with IPersistFile and its target asked of IShellLinkW, without resolving or searching,
 * so a broken shortcut never shows a "searching" dialog. Anything that fails answers null.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace LorvoLix.App.Platform;

/// <summary>The target of a shell shortcut file.</summary>
internal static class ShellShortcut
{
    /// <summary>The full path the shortcut names, or null when it can't be read or names nothing.</summary>
    public static string? Target(string shortcutPath)
    {
        object? link = null;
        try
        {
            link = new ShellLink();
            ((IPersistFile)link).Load(shortcutPath, 0);
            var target = new StringBuilder(MaxPath);
            ((IShellLinkW)link).GetPath(target, target.Capacity, IntPtr.Zero, 0);
            return target.Length > 0 ? target.ToString() : null;
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or UnauthorizedAccessException or FileNotFoundException or ArgumentException)
        {
            Diagnostics.Log("[documents] a shortcut could not be followed: " + ex.Message);
            return null;
        }
        finally
        {
            if (link is not null) Marshal.ReleaseComObject(link);
        }
    }

    private const int MaxPath = 32767;

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink { }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int maxPath, IntPtr findData, uint flags);
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("0000010B-0000-0000-C000-000000000046")]
    private interface IPersistFile
    {
        void GetClassID(out Guid classId);
        [PreserveSig] int IsDirty();
        void Load([MarshalAs(UnmanagedType.LPWStr)] string fileName, uint mode);
    }
}
