/*
 * Asks whether to get a newer build that the update check found. Ask shows a kit dialog naming the
 * running and the new version, with the new build's release notes under the question in the
 * interface's language (the other language when that one is empty), and returns the answer once
 * the window has closed. Closing it any other way than with a button answers Later.
 */
using System.Windows;
using System.Windows.Controls;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Updates;

namespace LorvoLix.App.UI;

/// <summary>What the listener answered to the offer of a newer build.</summary>
internal enum UpdatePromptAnswer
{
    /// <summary>Not now: nothing is downloaded, and the next check offers it again.</summary>
    Later,
    /// <summary>Download the build (unless it is already staged) and install it.</summary>
    GetUpdate,
}

/// <summary>The offer of a newer build, with what it brings.</summary>
internal static class UpdatePromptWindow
{
    /// <summary>The tallest the release notes grow before they scroll.</summary>
    private const double NotesHeight = 220;

    /// <summary>Shows the offer modally over <paramref name="owner"/> (or unowned) and returns the answer.</summary>
    public static UpdatePromptAnswer Ask(Window? owner, string runningVersion, UpdateManifest manifest)
    {
        var answer = UpdatePromptAnswer.Later;
        var parent = owner is { IsVisible: true } ? owner : null;
        var dialog = KrDialog.Build(
            Loc.L("Update LorvoLix"),
            Loc.L("A new version of LorvoLix is available"),
            Loc.L("Version {0} is ready to download. You have version {1}. LorvoLix closes while it installs, and opens again on the new version.",
                manifest.Version.Display, runningVersion),
            parent,
            [
                new KrDialogChoice(Loc.L("Get the Update"), KrButtonKind.Primary)
                {
                    IsDefault = true,
                    Chosen = () => answer = UpdatePromptAnswer.GetUpdate,
                },
                new KrDialogChoice(Loc.L("Later"), KrButtonKind.Secondary) { IsCancel = true },
            ],
            Notes(manifest.NotesHebrew, manifest.NotesEnglish));
        // Unowned, nothing keeps it above the listener's other windows.
        dialog.Topmost = parent is null;
        dialog.Loaded += (_, _) => dialog.Activate();
        dialog.ShowDialog();
        return answer;
    }

    /// <summary>
    /// The release notes in the interface's language, falling back to the other; null when the
    /// build carries none, so the dialog shows no empty box.
    /// </summary>
    internal static UIElement? Notes(string hebrew, string english)
    {
        var preferred = Loc.Language == AppLanguage.Hebrew ? hebrew : english;
        var text = preferred.Length > 0 ? preferred : Loc.Language == AppLanguage.Hebrew ? english : hebrew;
        if (text.Length == 0) return null;
        var notes = KrType.Text(text, KrTextStyle.Body, KrColor.TextSecondary, wrap: true);
        notes.MaxWidth = KrDialog.ColumnWidth;
        return new ScrollViewer
        {
            Content = notes,
            MaxHeight = NotesHeight,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = KrLayout.Above(12),
            Focusable = false,
        };
    }
}
