/*
 * Draws one equal-width column per step, each holding a thin pip and, when the names fit, a name
 * label, with an optional step caption below the row. The constructor clamps its inputs first, and
 * every later part uses the clamped Current and Total. KrStepProgressRules decides each step's
 * state and the caption text. The spoken name is fixed in the constructor and read back by the
 * automation peer.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using LorvoLix.Core.Design;

namespace LorvoLix.App.UI.Kit;

/// <summary>
/// LorvoLix.Kit's step progress row for guided windows. Purely visual.
///
/// Each step is a hairline pip, not a spinner: steps already reached (finished and in hand) get
/// the indicator fill, pending ones a faint text tint. In high contrast reached steps use the
/// highlight color, and pending ones the window color with a window-text outline.
/// </summary>
public class KrStepProgress : StackPanel
{
    private readonly string _spoken;

    /// <param name="current">The 1-based step in hand; clamped into 1...total.</param>
    /// <param name="total">The number of steps; smaller values clamp to 1.</param>
    /// <param name="names">
    /// Optional per-step captions in Kit's caption style, beneath each pip. Count it to
    /// <paramref name="total"/> or it is ignored.
    /// </param>
    /// <param name="showsCaption">Renders the "Step 2 of 3" caption beneath the row.</param>
    public KrStepProgress(int current, int total, IReadOnlyList<string>? names = null,
        bool showsCaption = true)
    {
        // Clamping comes first: total 0 gives one step, and current 5 of 3 becomes 3, so Current
        // always indexes a real step.
        int steps = Math.Max(total, 1);
        Current = Math.Clamp(current, 1, steps);
        Total = steps;
        bool highContrast = KrTheme.IsHighContrast;
        // Names are used only when their count equals the clamped step count; a list of the wrong
        // length is dropped entirely rather than partly drawn.
        bool namesFit = names is not null && names.Count == steps;

        // Star-wide columns so the pips spread across the width the host gives them.
        var track = new Grid();
        for (int step = 1; step <= steps; step++)
        {
            track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Any state other than Pending counts as reached, so both finished steps and the step
            // in hand are filled.
            var state = KrStepProgressRules.StateOf(step, Current);
            bool reached = state != KrStepState.Pending;

            // Two units of side margin per cell leave a four-unit gap between neighbouring pips.
            var cell = new StackPanel { Margin = KrLayout.Pad(2, 0) };

            // Only a pending pip in high contrast gets the one-pixel window-text outline; reached
            // pips, and all pips outside high contrast, have no edge.
            var pip = new Border
            {
                Height = 4,
                CornerRadius = KrLayout.Pill(4),
                Background = highContrast
                    ? (reached ? SystemColors.HighlightBrush : SystemColors.WindowBrush)
                    : (reached ? KrColors.Brush(KrIndicator.BarFill(KrTheme.AppearanceOf(KrTheme.Current)))
                               : KrColors.Tint(KrColor.Text, 0.12)),
                BorderBrush = highContrast ? SystemColors.WindowTextBrush : Brushes.Transparent,
                BorderThickness = new Thickness(highContrast && !reached ? 1 : 0),
                SnapsToDevicePixels = true,
            };
            cell.Children.Add(pip);

            if (namesFit)
                cell.Children.Add(StepLabel(names![step - 1], state, highContrast));

            Grid.SetColumn(cell, step - 1);
            track.Children.Add(cell);
        }
        Children.Add(track);

        // The caption is computed even when it is not shown, because the spoken name below is
        // built from it.
        string caption = KrStepProgressRules.Caption(Current, Total);
        if (showsCaption)
        {
            var text = KrType.Text(caption, KrTextStyle.Caption, KrColor.TertiaryText, wrap: true);
            KrType.Tabular(text);
            text.Margin = KrLayout.Edges(2, 4, 0, 0);
            if (highContrast)
                text.Foreground = SystemColors.WindowTextBrush;
            Children.Add(text);
        }

        // Own peer, announced as the caption plus the current step's name when names are given.
        _spoken = namesFit ? caption + ", " + names![Current - 1] : caption;
        // With names "Choose", "Import", "Finish" and current 2, the spoken text is the caption
        // followed by ", Import"; without fitting names it is the caption alone.
        AutomationProperties.SetName(this, _spoken);
    }

    /// <summary>The 1-based step in hand, clamped into <c>1...Total</c>.</summary>
    public int Current { get; }

    public int Total { get; }

    /// <summary>
    /// The peer reads _spoken through a lambda; the field is readonly and set in the constructor,
    /// so the announcement never changes after construction.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new KrTextPeer(this, () => _spoken);

    /// <summary>
    /// Caption-styled step name beneath a pip; a finished step carries a small check glyph
    /// ahead of its name, and the step in hand is set in semibold.
    /// </summary>
    private static UIElement StepLabel(string name, KrStepState state, bool highContrast)
    {
        var row = new DockPanel { Margin = KrLayout.Above(4), LastChildFill = true };

        var foreground = highContrast
            ? SystemColors.WindowTextBrush
            : KrColors.Brush(state switch
            {
                KrStepState.Done => KrColor.SecondaryText,
                KrStepState.ThisOne => KrColor.Text,
                _ => KrColor.TertiaryText,
            });

        // Only finished steps get the leading check, docked left and top-aligned so it stays
        // beside the first line when a long name wraps.
        if (state == KrStepState.Done)
        {
            var check = new KrGlyph("\uE73E", 10, foreground)
            {
                Margin = KrLayout.After(4),
                VerticalAlignment = VerticalAlignment.Top,
            };
            DockPanel.SetDock(check, Dock.Left);
            row.Children.Add(check);
        }

        var label = KrType.Text(name, KrTextStyle.Caption, KrColor.Text, wrap: true);
        label.Foreground = foreground;
        if (state == KrStepState.ThisOne)
            label.FontWeight = FontWeights.SemiBold;
        row.Children.Add(label);

        return row;
    }
}
