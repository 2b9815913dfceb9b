/*
 * Stacks a glyph, a centred heading and, when given, a wrapped message and a primary button, each
 * created once in the constructor in that vertical order. Callers reach the title, message and
 * button through the get-only properties. MessageBlock and ActionButton stay null when their text
 * is null or empty.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using LorvoLix.Core.Design;

namespace LorvoLix.App.UI.Kit;

/// <summary>
/// LorvoLix.Kit's centered message stack — a pane with nothing in it, never a modal: a
/// glyph, a title, an optional Secondary message, and an optional primary action
/// beneath. Built once (per-instance state, so not a static resource); the caller holds the
/// <see cref="TitleBlock"/> for focus hand-off and any <see cref="ActionButton"/> for its
/// <c>Click</c>. The title is marked as a level-2 heading so a screen reader can land on it.
/// </summary>
public class KrEmptyState : StackPanel
{
    public KrEmptyState(string glyph, string title, string? message = null, string? actionTitle = null)
    {
        HorizontalAlignment = HorizontalAlignment.Stretch;
        Margin = KrLayout.All(32);

        // A quiet glyph in the tertiary text color, so it sits a step back.
        var icon = new KrGlyph(glyph,
            KrType.Size(KrTextStyle.Title) * 1.4,
            KrTheme.IsHighContrast ? SystemColors.WindowTextBrush : KrColors.Brush(KrColor.TertiaryText))
        {
            Margin = KrLayout.Below(12),
        };
        // The glyph is 1.4 times the Title text size, so a Title size of 20 would give 28; high
        // contrast swaps the tertiary tint for window text.
        Children.Add(icon);

        TitleBlock = KrType.Text(title, KrTextStyle.Main, KrColor.Text, wrap: true);
        TitleBlock.TextAlignment = TextAlignment.Center;
        TitleBlock.HorizontalAlignment = HorizontalAlignment.Center;
        AutomationProperties.SetHeadingLevel(TitleBlock, AutomationHeadingLevel.Level2);
        Children.Add(TitleBlock);

        if (!string.IsNullOrEmpty(message))
        {
            MessageBlock = KrType.Text(message, KrTextStyle.Secondary, KrColor.SecondaryText, wrap: true);
            MessageBlock.TextAlignment = TextAlignment.Center;
            MessageBlock.HorizontalAlignment = HorizontalAlignment.Center;
            // The 420 cap keeps a long message wrapping into a narrow centred column rather than
            // spanning a wide pane.
            MessageBlock.MaxWidth = 420;
            MessageBlock.Margin = KrLayout.Above(8);
            Children.Add(MessageBlock);
        }

        if (!string.IsNullOrEmpty(actionTitle))
        {
            // The button is only created and placed here; wiring its Click is left to whoever
            // holds ActionButton.
            ActionButton = new KrButton(actionTitle, KrButtonKind.Primary)
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = KrLayout.Above(16),
            };
            Children.Add(ActionButton);
        }
    }

    public TextBlock TitleBlock { get; }

    public TextBlock? MessageBlock { get; }

    public KrButton? ActionButton { get; }
}
