/*
 * Builds the wizard's two side illustrations from design tokens. Reading stacks placeholder text
 * lines of rounded pills, one word highlighted, over a bar waveform inside an elevated card under
 * a caption. Benefits lists plan features beside check badges, followed by a footnote. Every
 * helper reads KrTheme.IsHighContrast when it runs and switches to system brushes, so the choice
 * is fixed at construction and an element already built keeps its colours. Each call returns new
 * elements; nothing is cached.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;

namespace LorvoLix.App.UI.Setup;

/// <summary>
/// The pictures the wizard uses, drawn from the same tokens as everything else: a card on the
/// reading background is only ever shown against the background it was drawn for.
/// </summary>
internal static class SetupIllustrations
{
    /// <summary>
    /// A document with one word lit, and the wave it is read by: reading for a person who
    /// follows by ear has to be obvious before it has to be earned.
    /// </summary>
    public static UIElement Reading()
    {
        var document = new StackPanel();
        // Ragged ending, the way a reading pane ends, so nobody mistakes this for a poster.
        var rows = new[] { new[] { 0.34, 0.22, 0.28 }, new[] { 0.18, 0.30, 0.36 }, new[] { 0.40, 0.26 } };
        // Each row lists word widths as fractions of the line; only the second row (r == 1) lights
        // a word, its second, while -1 matches no index and leaves the other rows unlit.
        for (var r = 0; r < rows.Length; r++)
        {
            document.Children.Add(Line(rows[r], litWord: r == 1 ? 1 : -1));
        }
        var wave = Waveform();
        wave.Margin = KrLayout.Above(12);
        document.Children.Add(wave);

        var card = new Border
        {
            Background = KrColors.Brush(KrColor.SurfaceElevated),
            CornerRadius = KrLayout.Round(11),
            Padding = KrLayout.All(KrSpace.Lg),
            // A genuine border only under High Contrast; ordinary mode relies on elevation,
            // because a hairline gives the card a visible edge on its own background.
            BorderBrush = KrTheme.IsHighContrast ? System.Windows.SystemColors.WindowTextBrush : null,
            BorderThickness = new Thickness(KrTheme.IsHighContrast ? 1 : 0),
            Child = document
        };
        KrLayout.Elevate(card, KrElevation.Overlay);

        var caption = KrType.Text(Loc.L("Hear any text on your screen, in Hebrew and English."),
            KrTextStyle.Headline, KrColor.TextPrimary, wrap: true);
        caption.Margin = KrLayout.Below(KrSpace.Xl);
        // The caption sits above the card, and the outer KrCard stretches vertically to fill the
        // space it is given.
        var stack = new StackPanel { Children = { caption, card } };
        return new KrCard(stack, padding: KrSpace.Xl) { VerticalAlignment = VerticalAlignment.Stretch };
    }

    /// <summary>
    /// Each width becomes a star column, and a final filler column takes 1 minus their sum, so the
    /// star total is 1 and each word keeps its drawn fraction of the line: for 0.40 and 0.26, used
    /// is 0.66 and the filler gets 0.34. If the widths ever summed past 1, Math.Max would hold the
    /// filler at zero and the words would share the whole line in proportion instead.
    /// </summary>
    static UIElement Line(double[] widths, int litWord)
    {
        var line = new Grid { Height = 15, Margin = KrLayout.Below(KrSpace.Sm) };
        var used = 0.0;
        for (var i = 0; i < widths.Length; i++)
        {
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(widths[i], GridUnitType.Star) });
            var word = Word(lit: i == litWord);
            Grid.SetColumn(word, i);
            line.Children.Add(word);
            used += widths[i];
        }
        // What is left of the line after the same words, so the lengths stay what they were
        // drawn as instead of two fixed pixels pretending to be the same number.
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0, 1 - used), GridUnitType.Star) });
        return line;
    }

    /// <summary>
    /// An unlit word is a faint pill at an 18% tint that carries its own trailing margin. A lit
    /// word is a stronger pill at 75%, wrapped in an accent-backed rounded border, and the margin
    /// moves to that wrapper so the spacing between words stays the same. Under High Contrast the
    /// lit pill uses HighlightTextBrush on HighlightBrush so it reads against the system highlight.
    /// </summary>
    static UIElement Word(bool lit)
    {
        var hc = KrTheme.IsHighContrast;
        var pill = new Border
        {
            Height = 7,
            CornerRadius = KrLayout.Pill(7),
            VerticalAlignment = VerticalAlignment.Center,
            Background = hc ? (lit ? System.Windows.SystemColors.HighlightTextBrush : System.Windows.SystemColors.WindowTextBrush)
                            : KrColors.Tint(KrColor.TextPrimary, lit ? 0.75 : 0.18)
        };
        if (!lit)
        {
            pill.Margin = KrLayout.After(KrSpace.Sm);
            return pill;
        }
        return new Border
        {
            Background = hc ? System.Windows.SystemColors.HighlightBrush : KrColors.Brush(KrColor.AccentMuted),
            CornerRadius = KrLayout.Round(6),
            Padding = KrLayout.Pad(KrSpace.Xs, 2),
            Margin = KrLayout.After(KrSpace.Sm),
            Child = pill
        };
    }

    /// <summary>
    /// Draws 18 bars in equal star columns, each 4 pixels wide and centred, with a height of 28
    /// times its level but never under 4: level 0.20 gives 5.6, and 1.0 fills the full 28-pixel
    /// row.
    /// </summary>
    internal static FrameworkElement Waveform()
    {
        var levels = new[] { 0.30, 0.55, 0.80, 0.45, 1.0, 0.70, 0.35, 0.60, 0.90, 0.50, 0.25, 0.65, 0.85, 0.40, 0.70, 0.30, 0.50, 0.20 };
        var wave = new Grid { Height = 28 };
        var hc = KrTheme.IsHighContrast;
        var ink = hc ? System.Windows.SystemColors.WindowTextBrush : KrColors.Brush(KrColor.AccentStrong);
        for (var i = 0; i < levels.Length; i++)
        {
            wave.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var bar = new Border
            {
                Width = 4,
                Height = Math.Max(4, 28 * levels[i]),
                CornerRadius = KrLayout.Pill(4),
                Background = ink,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(bar, i);
            wave.Children.Add(bar);
        }
        return wave;
    }

    /// <summary>
    /// What the paid plan opens, named plainly rather than illustrated.
    /// </summary>
    public static UIElement Benefits()
    {
        var panel = new StackPanel();
        var title = KrType.Text(Loc.L("Your subscription unlocks"), KrTextStyle.Headline, KrColor.TextPrimary, wrap: true);
        title.Margin = KrLayout.Below(KrSpace.Lg);
        // Marks the title as a level-2 heading so screen readers can navigate to it.
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level2);
        panel.Children.Add(title);

        foreach (var line in new[]
        {
            Loc.L("Reading your screen aloud"),
            Loc.L("Translation and nikud"),
            Loc.L("The dyslexia reading pane"),
            Loc.L("Premium Hebrew voices"),
        })
        {
            panel.Children.Add(Tick(line));
        }

        var note = KrType.Text(Loc.L("Documents and saving a reading as audio come with the higher plans."),
            KrTextStyle.Footnote, KrColor.TextTertiary, wrap: true);
        note.Margin = KrLayout.Above(KrSpace.Sm);
        panel.Children.Add(note);

        return new KrCard(panel, padding: KrSpace.Xl) { VerticalAlignment = VerticalAlignment.Stretch };
    }

    /// <summary>
    /// The badge docks left and the label, added last, fills the rest. Because the badge is aligned
    /// to the top, a label that wraps grows downward while the tick stays beside its first line.
    /// </summary>
    static UIElement Tick(string text)
    {
        var hc = KrTheme.IsHighContrast;
        var badge = new Border
        {
            Width = 20,
            Height = 20,
            CornerRadius = KrLayout.Pill(20),
            Background = hc ? System.Windows.SystemColors.HighlightBrush : KrColors.Brush(KrColor.StatusSuccessBackground),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = KrLayout.Edges(0, 2, KrSpace.Sm, 0),
            Child = new KrGlyph("\uE73E", 11, hc ? System.Windows.SystemColors.HighlightTextBrush : KrColors.Brush(KrColor.StatusSuccessForeground))
        };
        var label = KrType.Text(text, KrTextStyle.Callout, KrColor.TextPrimary, wrap: true);
        label.FontWeight = System.Windows.FontWeights.Medium;
        var row = new DockPanel { Margin = KrLayout.Below(KrSpace.Md) };
        DockPanel.SetDock(badge, Dock.Left);
        row.Children.Add(badge);
        row.Children.Add(label);
        return row;
    }
}
