/*
 * Makes sure Windows hands lorvolix:// addresses to this program, so the browser's return from a
 * Google sign-in reaches LorvoLix: a launch with the callback forwards it to the running instance.
 * The scheme is written under the current user's Software\Classes and rewritten whenever its open
 * command names another program file. A packaged build declares the scheme in its manifest instead.
 */
using Microsoft.Win32;

namespace LorvoLix.App.Platform;

/// <summary>The per-user registration of the sign-in callback scheme.</summary>
internal static class AuthProtocolRegistration
{
    private const string Key = @"Software\Classes\lorvolix";

    /// <summary>True when the scheme leads to this program; false when it could not be registered.</summary>
    public static bool EnsureRegistered()
    {
        if (PackageIdentity.IsPackaged) return true;
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return false;
        // Under the dotnet host the program is the host, and the app is its first argument.
        var command = Path.GetFileNameWithoutExtension(exe).Equals("dotnet", StringComparison.OrdinalIgnoreCase)
                      && Environment.GetCommandLineArgs() is [var app, ..]
            ? $"\"{exe}\" \"{app}\" \"%1\""
            : $"\"{exe}\" \"%1\"";
        try
        {
            using (var existing = Registry.CurrentUser.OpenSubKey(Key + @"\shell\open\command"))
                if (existing?.GetValue(null) as string == command) return true;
            using var scheme = Registry.CurrentUser.CreateSubKey(Key);
            scheme.SetValue(null, "URL:LorvoLix");
            scheme.SetValue("URL Protocol", string.Empty);
            using var open = scheme.CreateSubKey(@"shell\open\command");
            open.SetValue(null, command);
            return true;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            Diagnostics.Log("[account] the sign-in link could not be registered: " + e.Message);
            return false;
        }
    }
}
