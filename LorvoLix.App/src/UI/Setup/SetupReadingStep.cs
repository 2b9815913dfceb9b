/*
 * Builds a setup step of two equal cards: a word-highlight preview with a colour picker on the
 * left, and on the right a fixed-height sample reading window, an on/off toggle for the pane and a
 * row of text-size chips. Every control writes through Write, which applies the change to the
 * shared settings store and then calls Sync. Sync reads the stored settings back and sets every
 * control, sample and preview from them. While Sync runs the _syncing flag is up, so any Checked
 * or Toggled event that Sync itself raises reaches Write and returns at once instead of writing
 * again. Sync also runs each time the step appears and whenever the colour picker reports a
 * change.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Settings;

namespace LorvoLix.App.UI.Setup;

/// <summary>
/// The highlight and the reading pane, side by side, since LorvoLix presents
/// them as a pair: one chooses *how* text is marked, the other *where* it is
/// read.
/// </summary>
internal sealed class SetupReadingStep : SetupStepView
{
    private const string SizeGroup = "setup-pane-size";

    /// <summary>
    /// One line of the largest size with its line spacing, plus the paddings,
    /// so the sample window keeps the same height whatever size is chosen.
    /// </summary>
    private static readonly double SampleHeight = AppSettings.PaneSizes.Max() * 1.6 + 16 + 2;

    private readonly HighlightWordPreview _highlight = new() { Margin = KrLayout.Below(12) };
    private readonly HighlightColorPicker _colours;
    private readonly ReadingSample _sample = new();
    private readonly KrToggle _pane = new(
        Loc.L("Show a reading pane while reading"), false) { Margin = KrLayout.Below(12) };
    private readonly KrGroupPanel _sizes = new() { Orientation = Orientation.Horizontal };
    private readonly StackPanel _sizeBlock = new();
    /// <summary>
    /// Maps each preset size to its chip, filled by SizeChips, so that Sync can check the one
    /// nearest the stored size.
    /// </summary>
    private readonly Dictionary<double, KrChip> _sizeChips = new();
    /// <summary>
    /// True only while Sync is pushing stored values into the controls; Write tests it to ignore
    /// the events that pushing raises.
    /// </summary>
    private bool _syncing;

    public SetupReadingStep(SetupEnvironment environment) : base(environment)
    {
        // The picker receives the settings store directly, and its Changed event goes straight to
        // Sync rather than through Write, so this step only redraws after the picker's own change.
        _colours = new HighlightColorPicker(environment.Settings);
        _colours.Changed += Sync;

        var highlight = Group(Loc.L("Word highlight"),
            Loc.L("Marks each word as it is read, on screen and in the pane."),
            new UIElement[] { _highlight, _colours });

        // The window is always a fixed, generous size, whatever the font: that
        // makes it a card, and it is the size chip that then changes the text
        // inside.
        _pane.Toggled += (_, on) => Write(s => s.ReadingPaneEnabled = on);
        var window = new SampleWindow(SampleHeight) { Child = _sample, Margin = KrLayout.Below(12) };
        var sample = Group(Loc.L("Reading pane"),
            Loc.L("Large text in a window of its own, while LorvoLix reads."),
            new UIElement[] { window, _pane, SizeChips() });
        // Columns fixes the overall width, so the two cards share it equally whatever their
        // content.
        Content = Columns(highlight, sample);
    }

    public override string StepTitle => Loc.L("Make reading comfortable");
    public override string StepSubtitle => Loc.L("Try it here. You can change it any time in Settings.");
    /// <summary>
    /// Re-reads the settings on every appearance, so values changed on other steps or elsewhere are
    /// shown here.
    /// </summary>
    public override void DidAppear() => Sync();

    /// <summary>A group panel with its own heading and explanation.</summary>
    private static KrCard Group(string title, string detail, params UIElement[] content)
    {
        var panel = new KrGroupPanel();
        AutomationProperties.SetName(panel, title);
        var heading = KrType.Text(title, KrTextStyle.CaptionStrong, KrColor.TextPrimary, wrap: false);
        // The heading level lets screen-reader users move between the two cards by heading, while
        // the panel's own name carries the same title for the group as a whole.
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);
        panel.Children.Add(heading);
        var note = KrType.Text(detail, KrTextStyle.CaptionSmall, KrColor.TextSecondary, wrap: false);
        note.Margin = KrLayout.Edges(0, 2, 0, 12);
        panel.Children.Add(note);
        foreach (var element in content)
            panel.Children.Add(element);
        // Stretch lets the card fill its grid row, which is how the shorter card takes the height
        // of the taller one.
        return new KrCard(panel, 16) { VerticalAlignment = VerticalAlignment.Stretch };
    }

    /// <summary>Two halves of one step: an equal gutter, and each taking the height of the taller one.</summary>
    private static Grid Columns(UIElement start, UIElement end)
    {
        // The width is what the step gives both of them, gutter included.
        var grid = new Grid { Width = 2 * 348 };
        // Two star columns around a fixed 16-unit gutter: of the 2 × 348 = 696 total, each card
        // gets (696 − 16) / 2 = 340.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(start, 0);
        Grid.SetColumn(end, 2);
        grid.Children.Add(start);
        grid.Children.Add(end);
        return grid;
    }

    /// <summary>
    /// Adds the heading and one chip per preset to _sizeBlock, which Sync then enables or disables
    /// as a whole.
    /// </summary>
    private UIElement SizeChips()
    {
        var heading = KrType.Text(Loc.L("Text size"),
            KrTextStyle.BodyStrong, KrColor.TextTertiary, wrap: false);
        heading.Margin = KrLayout.Below(4);
        _sizeBlock.Children.Add(heading);

        AutomationProperties.SetName(_sizes, Loc.L("Text size"));
        foreach (var size in AppSettings.PaneSizes)
        {
            // The visible label is the size as a whole number in the invariant culture, so 14.0
            // shows as "14" on any locale; the cast truncates, so 14.5 would also read "14".
            var chip = new KrChip(((int)size).ToString(System.Globalization.CultureInfo.InvariantCulture),
                SizeGroup, Loc.L("{0} pt", (int)size)) { Margin = KrLayout.After(4) };
            var value = size;
            // Each chip writes its own preset value. Checked also fires when Sync checks a chip,
            // and Write ignores it then.
            chip.Checked += (_, _) => Write(s => s.ReadingPaneFontSize = value);
            _sizeChips[size] = chip;
            _sizes.Children.Add(chip);
        }

        _sizeBlock.Children.Add(_sizes);
        return _sizeBlock;
    }

    /// <summary>
    /// Must raise _syncing first, because setting IsOn and IsChecked below can raise the same
    /// events a user's click does.
    /// </summary>
    private void Sync()
    {
        _syncing = true;
        var s = Environment.Settings.Settings;
        _highlight.Render(s.HighlightColorHex);
        _colours.Sync();

        _pane.IsOn = s.ReadingPaneEnabled;

        // Measure the stored size to the nearest stop rather than assuming one
        // of them: a size changed elsewhere, or carried forward from an older
        // build, may not be one of the presets.
        var nearest = AppSettings.PaneSizes.OrderBy(p => Math.Abs(p - s.ReadingPaneFontSize)).First();
        // Exactly one chip is checked, because nearest is itself one of the keys. OrderBy is
        // stable, so with stops of 16 and 20 a stored 18 is a tie and the stop listed first wins,
        // while a stored 19 checks 20.
        foreach (var (size, chip) in _sizeChips)
            chip.IsChecked = size == nearest;
        // The size chips stay visible but are disabled while the pane is off, because the size is
        // the pane's font size.
        _sizeBlock.IsEnabled = s.ReadingPaneEnabled;

        _sample.Render(s, Environment.License);
        _syncing = false;
    }

    /// <summary>
    /// Every user change comes through here: Mutate applies it, then Sync re-reads the result, so
    /// the controls show what was stored rather than what was clicked.
    /// </summary>
    private void Write(Action<AppSettings> change)
    {
        if (_syncing) return;
        Environment.Settings.Mutate(change);
        Sync();
    }

    /// <summary>
    /// A fixed-height window that shows no more of its content than it is tall.
    ///
    /// <para>
    /// A reading pane is a large font in a window of its own rather than a text
    /// box, and this is that window for a card: its width follows its text,
    /// while its height stays the size the card calls for, so the sample grows
    /// with the size chip rather than overflowing the card.
    /// </para>
    /// </summary>
    private sealed class SampleWindow(double height) : Decorator
    {
        /// <summary>
        /// Reports the child's width but always the fixed height, so the card never changes height
        /// with the text size.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            // Unconstrained in height, so that the paragraph wraps at the given
            // width and runs as long as it needs to.
            Child?.Measure(new Size(constraint.Width, double.PositiveInfinity));
            return new Size(Child?.DesiredSize.Width ?? 0, height);
        }

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            // The child gets at least its own desired height, so tall text is laid out in full and
            // then cut by the clip rather than squeezed.
            Child?.Arrange(new Rect(0, 0, arrangeSize.Width,
                Math.Max(arrangeSize.Height, Child.DesiredSize.Height)));
            return arrangeSize;
        }

        /// <summary>
        /// Clips to the fixed height at the current width, which hides whatever text runs below the
        /// window.
        /// </summary>
        protected override System.Windows.Media.Geometry? GetLayoutClip(Size layoutSlotSize) =>
            new System.Windows.Media.RectangleGeometry(new Rect(0, 0, ActualWidth, height));
    }
}
