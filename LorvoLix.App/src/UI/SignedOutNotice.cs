/*
 * Builds the signed-out notice as a kit dialog whose Sign In choice only sets a flag. The caller's
 * callback runs from the window's Closed event, so it starts only after the notice is gone.
 */
using System;
using System.Windows;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Localization;

namespace LorvoLix.App.UI;

/// <summary>
/// The "you are signed out" notice. A kit dialog with two buttons, "Sign In…" and "Later":
/// Sign In is the default, "Later" closes quietly.
/// </summary>
public static class SignedOutNotice
{
    /// <summary>Builds the notice; <paramref name="onSignIn"/> runs when Sign In wins, after the
    /// window closes.</summary>
    public static Window Build(Action onSignIn)
    {
        // Set by the Sign In choice and read on close; it stays false when the dialog ends through
        // Later, the cancel key or the close box.
        bool signIn = false;
        var notice = KrDialog.Build(Loc.L("You're Signed Out"), Loc.L("You're Signed Out"),
            Loc.L("LorvoLix is signed out on this computer, so the cloud voices are off until you sign in again. Your subscription is not affected."),
            null,
            new[]
            {
                new KrDialogChoice(Loc.L("Sign In…"), KrButtonKind.Primary) { IsDefault = true, Chosen = () => signIn = true },
                new KrDialogChoice(Loc.L("Later"), KrButtonKind.Secondary) { IsCancel = true },
            });
        notice.Closed += (_, _) => { if (signIn) onSignIn(); };
        // The notice shows on its own line in the taskbar.
        notice.ShowInTaskbar = true;
        return notice;
    }
}
