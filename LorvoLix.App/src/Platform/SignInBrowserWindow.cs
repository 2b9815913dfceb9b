/*
 * The small window that stands by while a Google sign-in goes on in the system browser: Google
 * refuses to sign in inside an embedded browser, so the page opens in the person's own one and
 * comes back through the lorvolix:// callback. The window says so, can open the page again, and
 * closes itself when the callback arrives (Close) or when the person gives up.
 */
using System.Diagnostics;
using System.Windows;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Localization;

namespace LorvoLix.App.Platform;

/// <summary>The one sign-in waiting window, shown beside the browser.</summary>
internal static class SignInBrowserWindow
{
    private static Window? _open;

    /// <summary>
    /// Opens <paramref name="authorizeUrl"/> in the default browser and shows the waiting window.
    /// Throws when the browser cannot be started.
    /// </summary>
    public static void Open(Uri authorizeUrl)
    {
        Browse(authorizeUrl);
        Close();
        var window = KrDialog.CreateWindow(Loc.L("Sign in with Google"), null);
        var column = KrDialog.Column();
        column.Children.Add(KrDialog.Heading(Loc.L("Finish signing in in your browser")));
        column.Children.Add(KrDialog.Message(Loc.L("Google opened in your browser. When you have signed in there, LorvoLix continues by itself.")));
        var again = KrDialog.Button(Loc.L("Open the Page Again"));
        again.Click += (_, _) =>
        {
            try { Browse(authorizeUrl); }
            catch (Exception e) { Diagnostics.Log("[account] could not reopen the Google sign-in page: " + e.Message); }
        };
        var cancel = KrDialog.Button(Loc.L("Cancel"), KrButtonKind.Secondary, isDefault: true, isCancel: true);
        cancel.Click += (_, _) => window.Close();
        column.Children.Add(KrDialog.Buttons(again, cancel));
        window.Content = column;
        window.Topmost = true;
        window.Closed += (_, _) => { if (_open == window) _open = null; };
        _open = window;
        window.Show();
    }

    /// <summary>Closes the waiting window, when one is open.</summary>
    public static void Close() => _open?.Close();

    private static void Browse(Uri url) =>
        Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
}
