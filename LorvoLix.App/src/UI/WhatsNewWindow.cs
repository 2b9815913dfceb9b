/*
 * Shows, once, on the first launch after an update installed, what the new build brings: the
 * release notes the signed manifest carried, saved beside the staged build before it installed.
 * Show opens a kit dialog without blocking the start, and closes with its one button.
 */
using System.Windows;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Updates;

namespace LorvoLix.App.UI;

/// <summary>The "what's new" panel of a freshly installed build.</summary>
internal static class WhatsNewWindow
{
    /// <summary>
    /// Opens the panel for <paramref name="note"/> and returns it. <paramref name="message"/> is
    /// the line above the notes; null says that LorvoLix was updated to the note's version.
    /// </summary>
    public static Window Show(string? message, WhatsNewNote note)
    {
        ArgumentNullException.ThrowIfNull(note);
        var window = KrDialog.Build(
            Loc.L("What's new in LorvoLix"),
            Loc.L("What's new"),
            message ?? Loc.L("LorvoLix was updated to version {0}.", note.Version.Display),
            null,
            [new KrDialogChoice(Loc.L("OK"), KrButtonKind.Primary) { IsDefault = true, IsCancel = true }],
            UpdatePromptWindow.Notes(note.NotesHebrew, note.NotesEnglish));
        // Nothing else is open yet at start, so nothing would keep it in front.
        window.Topmost = true;
        window.Loaded += (_, _) => window.Activate();
        window.Show();
        return window;
    }
}
