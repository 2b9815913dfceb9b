/*
 * Asks before the recent-documents list is cleared and returns true only when Clear List is
 * picked. The message counts the documents that are forgotten outright; when the Library holds
 * books, a second line says they stay on the shelf and only lose the place reached in them.
 */
using System.Windows;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Localization;

namespace LorvoLix.App.UI;

/// <summary>Clearing forgets where the reader was in every document, so the dialog says how many
/// documents go and what happens to the Library's own books.</summary>
public static class ClearListConfirmation
{
	/// <param name="withheld">The documents in the list that are not in the Library, which the
	/// clear forgets entirely.</param>
	/// <param name="inLibrary">The Library's books, which stay and only lose their place.</param>
	/// <returns>True when the reader chose to clear.</returns>
	public static bool Ask(int withheld, int inLibrary, Window? owner)
	{
		// One document reads in the singular; any other count names the number.
		var message = withheld == 1
			? Loc.L("This forgets the one document in the list and the place you had reached in it. It can't be undone.")
			: Loc.L("This forgets all {0} documents and the place you had reached in each one. It can't be undone.", withheld);
		// With only Library books in the list, the second wording stands alone.
		if (inLibrary > 0)
			message = withheld > 0
				? message + "\n\n" + Loc.L("Your Library's books stay on the shelf with their audiobooks. This only clears the place you had reached in them.")
				: Loc.L("Your Library's books stay on the shelf with their audiobooks. They only forget where you were.");
		var answer = KrDialog.Ask(
			owner,
			Loc.L("Clear List"),
			Loc.L("Clear the reading list?"),
			message,
			[
				new KrDialogChoice(Loc.L("Clear List"), KrButtonKind.Destructive),
				new KrDialogChoice(Loc.L("Cancel"), KrButtonKind.Secondary) { IsDefault = true, IsCancel = true },
			]);
		return answer == 0;
	}
}
