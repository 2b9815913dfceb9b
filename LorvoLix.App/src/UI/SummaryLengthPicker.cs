/*
 * Asks how short a summary should be, in a modal kit dialog: one choice per summary length, from
 * the shortest to the longest, each with its label and what it keeps, the stored length chosen to
 * begin with. The arrow keys step through the lengths, Enter summarizes with the chosen one, and
 * Esc or Cancel answers null. The window in front before the question gets the focus back.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using LorvoLix.App.Platform;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Summary;

namespace LorvoLix.App.UI;

/// <summary>The question before a summary: which length.</summary>
public static class SummaryLengthPicker
{
    /// <summary>The length chosen, or null when the question was cancelled.</summary>
    public static SummaryLength? Ask(SummaryLength current)
    {
        var previous = FloatingNative.Foreground();
        var chosen = SummaryLengths.All[SummaryLengths.IndexOf(current)];
        SummaryLength? answer = null;

        var options = new StackPanel { Margin = KrLayout.Above(16) };
        var buttons = new Dictionary<SummaryLength, RadioButton>();
        foreach (var length in SummaryLengths.All)
        {
            var label = KrType.Text(length.Label(), KrTextStyle.BodyStrong, KrColor.High, true);
            var detail = KrType.Text(length.Detail(), KrTextStyle.Caption, KrColor.Medium, true);
            var option = new RadioButton
            {
                GroupName = "summary-length",
                Content = new StackPanel { Children = { label, detail } },
                IsChecked = length == chosen,
                Margin = KrLayout.Above(8),
                MaxWidth = KrDialog.ColumnWidth,
            };
            AutomationProperties.SetName(option, length.Label());
            AutomationProperties.SetHelpText(option, length.Detail());
            option.Checked += (_, _) => chosen = length;
            buttons[length] = option;
            options.Children.Add(option);
        }

        var dialog = KrDialog.Build(Loc.L("Summary length"), Loc.L("How short should the summary be?"),
            Loc.L("Arrows to choose, Enter to summarize, Esc to cancel."), null,
            [
                new KrDialogChoice(Loc.L("Cancel"), KrButtonKind.Secondary) { IsCancel = true },
                new KrDialogChoice(Loc.L("Summarize"), KrButtonKind.Primary) { IsDefault = true, Chosen = () => answer = chosen },
            ],
            options);
        dialog.PreviewKeyDown += (_, e) =>
        {
            var step = e.Key switch { Key.Up => -1, Key.Down => 1, _ => 0 };
            if (step == 0) return;
            e.Handled = true;
            buttons[chosen.Moved(step)].IsChecked = true;
        };
        dialog.Topmost = true;
        dialog.Loaded += (_, _) => dialog.Activate();
        dialog.ShowDialog();
        FloatingNative.Activate(previous);
        return answer;
    }
}
