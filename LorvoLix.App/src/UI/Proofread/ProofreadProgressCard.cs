/*
 * Shows how far a proofread walk has got: a heading, a line naming the part in progress, and a
 * Stop button. The button raises StopRequested once and disables itself, and IsStopping stays true
 * for the card's life; the owner closes the card when the walk ends. Report turns (done, total)
 * into the line: done 3 of 12 reads part 4 of 12, done 12 of 12 is capped to part 12 of 12, and a
 * total of 1 or less shows the plain text.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;

namespace LorvoLix.App.UI.Proofread;

/// <summary>
/// What the player sees while a document is being proofread (TASKS_04).
///
/// A walk can take minutes, and a card that only says "Proofreading…" left a
/// long document reading as a crash - the player could not tell it was still
/// working on part 4 of 12, and could not stop it. It now names the part and
/// carries the way out.
///
/// Stopping does not throw the work away: whatever came back for the parts
/// that finished is kept.
/// </summary>
public sealed class ProofreadProgressCard : ContentControl
{
    private readonly TextBlock _line;

    public ProofreadProgressCard()
    {
        // Gives screen readers a name for the card itself, apart from its heading.
        AutomationProperties.SetName(this, Loc.L("Proofreading"));

        var body = new StackPanel { Width = 320 };
        var heading = KrType.Text(Loc.L("Proofreading"), KrTextStyle.Body, KrColor.Text, true);
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level1);
        body.Children.Add(heading);

        // Starts with the plain text until the first Report arrives.
        _line = KrType.Text(Loc.L("Proofreading…"), KrTextStyle.Small, KrColor.Text, true);
        _line.Margin = KrLayout.Above(4);
        body.Children.Add(_line);

        StopButton = new KrButton(Loc.L("Stop"), KrButtonKind.Secondary, KrButtonSize.Regular)
        {
            Margin = KrLayout.Above(16),
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        StopButton.Click += (_, _) =>
        {
            // Guards against a second click arriving before the disabled state takes effect, so
            // the event fires only once.
            if (IsStopping) return;
            IsStopping = true;
            StopButton.IsEnabled = false;
            StopRequested?.Invoke();
        };
        body.Children.Add(StopButton);

        Content = body;
    }

    /// <summary>The player asked for the walk to stop. The card stays up until it actually has.</summary>
    public event Action? StopRequested;

    public bool IsStopping { get; private set; }

    /// <summary>
    /// The current progress text, readable without going through the visual tree.
    /// </summary>
    internal string Line => _line.Text;
    internal KrButton StopButton { get; }

    /// <summary>What the card says about how far the walk has got. One part is said plainly.</summary>
    public void Report(int done, int total) =>
        _line.Text = total > 1
            ? Loc.L("Proofreading… part {0} of {1}", Math.Min(done + 1, total), total)
            : Loc.L("Proofreading…");
}
