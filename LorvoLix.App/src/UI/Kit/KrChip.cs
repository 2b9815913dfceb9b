/*
 * Draws a RadioButton as a pill chip: the constructor stacks a label inside a bordered chrome with
 * a focus ring layered over it in one grid cell. Every change to checked, hover, pressed, enabled
 * or keyboard-focus state ends in Refresh, which repaints all three parts. Refresh first settles
 * on one visual state, where PreviewState overrides the live flags. It then takes either a
 * high-contrast path using system colours or a themed path using accent tints and opacity.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using LorvoLix.Core.Design;

namespace LorvoLix.App.UI.Kit;

/// <summary>A toggle chip choosing one value among a named group, with RadioButton semantics,
/// drawn as a pill.</summary>
public class KrChip : RadioButton
{
    private readonly Border _chrome;
    private readonly Border _ring;
    private readonly TextBlock _label;
    private KrControlState? _previewState;
    /// <summary>
    /// Stays false until every part exists, so property changes raised during construction never
    /// reach Refresh while _ring, _label or _chrome are still unassigned.
    /// </summary>
    private bool _built;

    public KrChip(string label, string group, string? accessibleName = null)
    {
        _label = KrType.Text(label, KrTextStyle.ButtonLabel, tabular: false);
        _label.HorizontalAlignment = HorizontalAlignment.Center;
        _label.VerticalAlignment = VerticalAlignment.Center;

        _chrome = new Border
        {
            MinHeight = 28,
            CornerRadius = KrLayout.Pill(28),
            Padding = KrLayout.Pad(12, 4),
            BorderThickness = new Thickness(1),
            Child = _label,
            SnapsToDevicePixels = true,
        };
        _ring = KrFocus.Ring(KrRadius.Pill(28));

        var stack = new Grid();
        stack.Children.Add(_chrome);
        stack.Children.Add(_ring);

        GroupName = group;
        Content = stack;
        Template = KrButton.ContentOnlyTemplate();
        FocusVisualStyle = null;
        AutomationProperties.SetName(this, accessibleName ?? label);

        _built = true;
        Refresh();
    }

    public KrControlState? PreviewState
    {
        get => _previewState;
        // Setting a preview repaints at once; null hands the chip back to its live state.
        set { _previewState = value; Refresh(); }
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (_built && (ReferenceEquals(e.Property, IsCheckedProperty)
            || ReferenceEquals(e.Property, IsMouseOverProperty)
            || ReferenceEquals(e.Property, IsPressedProperty)
            || ReferenceEquals(e.Property, IsEnabledProperty)
            || ReferenceEquals(e.Property, IsKeyboardFocusedProperty)))
            Refresh();
    }

    private void Refresh()
    {
        // Disabled outranks pressed, and pressed outranks hover, so a disabled chip under the
        // pointer still paints as disabled.
        var state = _previewState ?? (!IsEnabled ? KrControlState.Disabled
                                      : IsPressed ? KrControlState.Pressed
                                      : IsMouseOver ? KrControlState.Hover
                                      : KrControlState.Rest);
        var selected = IsChecked == true;
        // A preview of any state other than Focused hides the ring even when the chip really holds
        // keyboard focus.
        var ring = _previewState == KrControlState.Focused || (_previewState is null && KrFocus.ShowsRing(this));
        _ring.Visibility = ring ? Visibility.Visible : Visibility.Hidden;
        _label.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;

        if (KrTheme.IsHighContrast)
        {
            // Reset because the themed path may have left opacity at .4 or .75, while high
            // contrast marks state through system colours instead.
            Opacity = 1;
            var chosen = selected || state is KrControlState.Hover or KrControlState.Pressed;
            _chrome.Background = chosen ? SystemColors.HighlightBrush : SystemColors.ControlBrush;
            _chrome.BorderBrush = chosen ? SystemColors.HighlightBrush : SystemColors.ControlTextBrush;
            // A selected but disabled chip keeps the highlight fill, and only its text turns gray.
            _label.Foreground = state == KrControlState.Disabled ? SystemColors.GrayTextBrush
                : chosen ? SystemColors.HighlightTextBrush : SystemColors.ControlTextBrush;
            return;
        }

        Opacity = state switch
        {
            KrControlState.Disabled => .4,
            KrControlState.Pressed => .75,
            _ => 1.0,
        };
        // On dark themes an unselected chip carries its own edge; the selected fill never needs one.
        var dark = KrTheme.IsDark && !selected;
        // Example: an unselected chip at rest on a dark theme gets a transparent fill and a 35 %
        // accent edge; hovering keeps the edge and adds an 11 % accent fill.
        _chrome.BorderBrush = dark ? KrColors.Tint(KrColor.Accent, .35) : Brushes.Transparent;
        _chrome.Background = selected ? KrColors.Brush(KrColor.AccentBackground)
            : state == KrControlState.Hover ? KrColors.Tint(KrColor.Accent, .11)
            : dark ? Brushes.Transparent
            : KrColors.Brush(KrColor.ControlBackground);
        _label.Foreground = KrColors.Brush(selected ? KrColor.AccentForeground : KrColor.Accent);
    }
}
