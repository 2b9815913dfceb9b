/*
 * Builds the user-facing text for a Google sign-in callback and decides which of the app's windows
 * should come forward afterwards. Message chooses its wording from the callback's kind, whether
 * sign-in actually took effect, and the e-mail if one is known. IsOurs classifies a callback by
 * where its kind falls in the enum. SurfaceToBringForward applies a fixed priority to the three
 * window states it is given.
 */
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Localization;

namespace LorvoLix.App;

internal static class GoogleSignInReport
{
    /// Which of the app's own windows sits on top when the browser hands control back.
    public enum Surface
    {
        None,
        Setup,
        Settings,
        Main,
    }

    /// The message spoken after a sign-in callback arrives.
    public static string Message(GoogleCallback callback, bool signedIn, string? email) => callback.Kind switch
    {
        GoogleCallbackKind.Success when signedIn => string.IsNullOrEmpty(email)
            ? Loc.L("Signed in with Google.")
            : Loc.L("Signed in as {0}.", email!),
        GoogleCallbackKind.Success => Loc.L("Google sign-in didn't complete. Please try again."),
        GoogleCallbackKind.Error when !string.IsNullOrEmpty(callback.Error)
            => Loc.L("Google sign-in didn't complete: {0}", callback.Error!),
        GoogleCallbackKind.Error => Loc.L("Google sign-in didn't complete. Please try again."),
        GoogleCallbackKind.AlreadySignedIn
            => Loc.L("You're already signed in. To use a different account, sign out first, then sign in again."),
        GoogleCallbackKind.Rejected
            => Loc.L("This Google sign-in wasn't started in LorvoLix, or it took too long. Please try again."),
        _ => Loc.L("Google sign-in didn't complete. Please try again."),
    };

    /// <summary>
    /// True only for kinds declared from Success up to, but not including, AlreadySignedIn, so the
    /// answer depends on the declaration order of GoogleCallbackKind.
    /// </summary>
    public static bool IsOurs(GoogleCallback callback)
        => callback.Kind >= GoogleCallbackKind.Success && callback.Kind < GoogleCallbackKind.AlreadySignedIn;

    /// What stands on top: Setup wins over Settings, Settings over the main window.
    public static Surface SurfaceToBringForward(bool issuerIsSetup, bool settingsVisible, bool mainVisible)
    {
        if (issuerIsSetup)
            return Surface.Setup;
        if (settingsVisible)
            return Surface.Settings;
        // When none of the three windows is open or visible, nothing is brought forward and None
        // is returned.
        return mainVisible ? Surface.Main : Surface.None;
    }
}
