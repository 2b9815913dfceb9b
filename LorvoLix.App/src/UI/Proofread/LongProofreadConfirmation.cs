/*
 * Asks the user to confirm a long proofreading job in a modal dialog whose title and message come
 * from the cost estimate. Ask records the window that was in front, shows the dialog on top, and
 * gives that window the focus back once the dialog closes.
 */
using System.Windows;
using LorvoLix.App.Platform;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Proofread;

namespace LorvoLix.App.UI.Proofread;

/// <summary>Warns before a long proofreading job, naming the size and the wait.</summary>
public static class LongProofreadConfirmation
{
    /// <summary>A topmost modal dialog; afterwards the previous foreground window gets the focus back.</summary>
    public static bool Ask(ProofreadCost cost)
    {
        IntPtr previous = FloatingNative.Foreground();
        bool agreed = false;
        // agreed turns true only if the Proofread choice's callback runs. Closing the dialog any
        // other way, including Cancel (which is both the default and the cancel button), leaves
        // the answer false.
        var dialog = Build(cost, onProofread: () => agreed = true);
        dialog.Topmost = true;
        dialog.Loaded += (_, _) => dialog.Activate();
        dialog.ShowDialog();
        FloatingNative.Activate(previous);
        return agreed;
    }

    public static Window Build(ProofreadCost cost, Action onProofread)
        => KrDialog.Build(Loc.L("Proofreading"), cost.Title, cost.Message, null, choices:
        [
            new KrDialogChoice(Loc.L("Proofread"), KrButtonKind.Secondary) { Chosen = onProofread },
            new KrDialogChoice(Loc.L("Cancel"), KrButtonKind.Primary) { IsDefault = true, IsCancel = true },
        ]);
}
