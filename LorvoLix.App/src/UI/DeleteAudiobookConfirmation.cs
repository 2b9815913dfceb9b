/*
 * Asks before a book's converted audio file is deleted and returns true only when the destructive
 * choice is picked. The question names the book; the detail says that the document and its place
 * in the Library stay. Cancel is both the default and the cancel answer, as in the other
 * confirmations.
 */
using System.Windows;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Localization;

namespace LorvoLix.App.UI;

/// <summary>Deleting the audio can't be undone, so the affirmative verb names what goes, and
/// Cancel is both the default and the cancel answer.</summary>
public static class DeleteAudiobookConfirmation
{
	/// <returns>True when the reader chose to delete.</returns>
	public static bool Ask(string title, Window? owner)
	{
		// KrDialog.Ask answers 0 for the first choice; closing the dialog any other way gives null.
		var answer = KrDialog.Ask(
			owner,
			Loc.L("Delete Audiobook"),
			Loc.L("Delete the audiobook for “{0}”?", InterfaceDirection.Isolate(title)),
			Loc.L("This deletes the converted audio file from disk. The document itself, and its place in the Library if it's starred, isn't affected. It can't be undone."),
			[
				new KrDialogChoice(Loc.L("Delete Audiobook"), KrButtonKind.Destructive),
				new KrDialogChoice(Loc.L("Cancel"), KrButtonKind.Secondary) { IsDefault = true, IsCancel = true },
			]);
		return answer == 0;
	}
}
