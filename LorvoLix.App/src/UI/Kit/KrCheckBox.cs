/*
 * Builds a check box from a bordered square holding the tick glyph, a focus ring stacked over it,
 * and a caption docked beside it, all set as the control's content. The constructor assembles this
 * tree once and calls Refresh. After that, OnPropertyChanged calls Refresh on every checked,
 * hover, press, enabled or keyboard-focus change, and Refresh recolours the existing parts instead
 * of rebuilding them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LorvoLix.Core.Design;

namespace LorvoLix.App.UI.Kit;

/// <summary>
/// LorvoLix.Kit's check box: an 18-pt square carrying a 12-pt tick when the option holds,
/// with the label set in Body beside it. The tap target is the whole row, not just the 18 pt
/// square, so toggling does not depend on exactly where the mouse lands.
///
/// The tick glyph appears only once the option is on. State changes while open (hover, press,
/// focus, the checked toggle itself, disabling) are handled live in
/// <see cref="OnPropertyChanged"/>.
/// </summary>
public class KrCheckBox : CheckBox
{
    public const double BoxSize = 18;
    private const double BoxRadius = 4;

    private readonly Border _box;
    private readonly KrGlyph _tick;
    private readonly Border _ring;
    /// <summary>
    /// Set last in the constructor; until then OnPropertyChanged skips Refresh, which would
    /// otherwise touch fields that are still null.
    /// </summary>
    private readonly bool _built;

    /// <param name="label">
    /// Text is set in the Body style; anything else is taken as a ready-made
    /// UIElement (a wrapping label, say) to sit beside the box.
    /// </param>
    public KrCheckBox(object label, bool isChecked = false)
    {
        _tick = new KrGlyph("\uE73E", 12, null) { FontWeight = FontWeights.Bold };
        _box = new Border
        {
            Width = BoxSize,
            Height = BoxSize,
            CornerRadius = KrLayout.Round(BoxRadius),
            BorderThickness = new Thickness(1),
            Child = _tick,
            SnapsToDevicePixels = true,
        };
        _ring = KrFocus.Ring(BoxRadius);

        var mark = new Grid
        {
            Width = BoxSize,
            Height = BoxSize,
            VerticalAlignment = VerticalAlignment.Center,
        };
        mark.Children.Add(_box);
        // The ring is added after the box in the same Grid cell, so it draws on top of the box.
        mark.Children.Add(_ring);

        // Read string-or-element before anything is assembled so the accessible name rides along:
        // a plain-string label becomes the peer's name; a ready-made element keeps its own.
        UIElement caption = label as UIElement
            ?? KrType.Text(label?.ToString() ?? string.Empty, KrTextStyle.Body, KrColor.Text, true);
        if (caption is FrameworkElement captionElement)
            captionElement.VerticalAlignment = VerticalAlignment.Center;

        // A transparent rather than null background makes the empty parts of the row hit-testable,
        // so a click anywhere on the row toggles the box.
        var row = new DockPanel
        {
            Background = Brushes.Transparent,
            LastChildFill = true,
        };
        DockPanel.SetDock(mark, Dock.Left);
        mark.Margin = KrLayout.After(8);
        row.Children.Add(mark);
        row.Children.Add(caption);

        Content = row;
        // The content-only template from KrButton and the null FocusVisualStyle remove the stock
        // check box chrome and dashed focus rectangle, leaving _ring as the only focus indicator.
        Template = KrButton.ContentOnlyTemplate();
        FocusVisualStyle = null;
        // This assignment raises OnPropertyChanged while _built is still false, so it does not
        // refresh; the explicit Refresh below paints the initial state.
        IsChecked = isChecked;
        if (label is string text)
            System.Windows.Automation.AutomationProperties.SetName(this, text);

        _built = true;
        Refresh();
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (!_built)
            return; // base ctor may set properties before the fields below are wired
        if (ReferenceEquals(e.Property, IsCheckedProperty)
            || ReferenceEquals(e.Property, IsMouseOverProperty)
            || ReferenceEquals(e.Property, IsPressedProperty)
            || ReferenceEquals(e.Property, IsEnabledProperty)
            || ReferenceEquals(e.Property, IsKeyboardFocusedProperty))
            Refresh();
    }

    private void Refresh()
    {
        bool on = IsChecked == true;

        // The ring follows focus only, never hover.
        _ring.Visibility = KrFocus.ShowsRing(this) ? Visibility.Visible : Visibility.Hidden;
        _tick.Visibility = on ? Visibility.Visible : Visibility.Hidden;

        // The high-contrast path resets Opacity to 1, because the other path may have left it at
        // 0.4, and returns before any theme tint is applied.
        if (KrTheme.IsHighContrast)
        {
            // System colors only; a disabled box draws its edge in gray text.
            Opacity = 1;
            var edge = IsEnabled ? SystemColors.WindowTextBrush : SystemColors.GrayTextBrush;
            _box.Background = on && IsEnabled ? SystemColors.HighlightBrush : SystemColors.WindowBrush;
            // A checked, enabled box takes the highlight color for both fill and edge; otherwise
            // hover draws a highlight edge, and at rest the edge is window text, or gray text when
            // disabled, on a window-colored fill.
            _box.BorderBrush = on && IsEnabled ? SystemColors.HighlightBrush
                : IsMouseOver ? SystemColors.HighlightBrush : edge;
            _tick.Foreground = on && IsEnabled ? SystemColors.HighlightTextBrush : edge;
            return;
        }

        // At rest an unchecked box reads as a quiet outline and a checked one as a solid accent
        // square; a disabled control fades as a whole.
        Opacity = IsEnabled ? 1 : 0.4;
        // Pressed wins over hover: the accent tint runs at 0.8 while pressed, 0.9 while hovered
        // and full strength otherwise, and it is used only for a checked box.
        double strength = IsPressed ? 0.8 : IsMouseOver ? 0.9 : 1;
        if (on)
        {
            _box.Background = KrColors.Tint(KrColor.Accent, strength);
            _box.BorderBrush = System.Windows.Media.Brushes.Transparent;
        }
        else
        {
            // An unchecked box gets a faint text-colored wash, 0.12 while pressed and 0.06 while
            // hovered, over a transparent fill at rest.
            _box.Background = IsPressed ? KrColors.Tint(KrColor.Text, 0.12)
                : IsMouseOver ? KrColors.Tint(KrColor.Text, 0.06)
                : System.Windows.Media.Brushes.Transparent;
            _box.BorderBrush = KrColors.Brush(KrColor.SecondaryText);
        }
        _tick.Foreground = KrColors.Brush(KrColor.AccentText);
    }
}
