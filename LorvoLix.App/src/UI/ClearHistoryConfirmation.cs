/*
 * Asks before reading history is wiped and returns true only when the destructive choice is
 * picked. Ask shows the dialog modally; Build lays out the title, question, detail and two choices
 * through KrDialog. Cancel is marked both default and cancel, so only picking Clear History sets
 * confirmed.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;

namespace LorvoLix.App.UI;

/// <summary>Clearing costs this week's total and every saved reading, so
/// the affirmative verb names what is lost, and Cancel is both the default
/// and the cancel answer.</summary>
public static class ClearHistoryConfirmation
{
	public static bool Ask(Window owner)
	{
		var confirmed = false;
		// An owner that isn't visible is dropped; the dialog is topmost only when the caller gave
		// no owner at all.
		var dialog = Build(owner is { IsVisible: true } ? owner : null, () => confirmed = true);
		dialog.Topmost = owner is null;
		dialog.Loaded += (_, _) => dialog.Activate();
		dialog.ShowDialog();
		return confirmed;
	}

	public static Window Build(Window owner, Action onConfirm)
	{
		return KrDialog.Build(
			Loc.L("Clear history"),
			Loc.L("Clear your reading history?"),
			Loc.L("This deletes every saved reading and this week's totals from this PC. You can't undo this."),
			owner,
			[
				new KrDialogChoice(Loc.L("Clear History"), KrButtonKind.Destructive)
				{
					// Gets its own accessible name, separate from the button's label.
					AutomationName = Loc.L("Clear history"),
					Chosen = onConfirm,
				},
				new KrDialogChoice(Loc.L("Cancel"), KrButtonKind.Secondary) { IsDefault = true, IsCancel = true },
			]);
	}
}
