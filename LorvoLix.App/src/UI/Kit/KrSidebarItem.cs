/*
 * Draws one navigation row as a rounded chrome border holding an optional glyph and a label,
 * layered under a focus ring, with an optional hairline separator above. The constructor builds
 * this tree once; Refresh then recomputes fill, outline, text weight, colours, opacity and ring
 * visibility from the current state. OnPropertyChanged calls Refresh whenever selection, hover,
 * enablement or keyboard focus changes, and PreviewState overrides the input-derived state.
 * High-contrast themes take a separate branch that uses only system colours.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using LorvoLix.Core.Design;

namespace LorvoLix.App.UI.Kit;

/// <summary>
/// One navigation row. ListBoxItem provides native arrow-key, Home/End,
/// page-navigation, and ScreenReader selection semantics; the visual chrome
/// (tint, ring, separator) is drawn by the item and refreshed on every
/// state change.
/// </summary>
public class KrSidebarItem : ListBoxItem
{
    private const double RowHeight = 36;

    private readonly Border _chrome;
    private readonly Border _ring;
    private readonly TextBlock _label;
    private readonly KrGlyph? _glyph;
    private KrControlState? _previewState;
    private bool _built;

    public KrSidebarItem(string label, string? glyph = null, bool startsGroup = false)
    {
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (glyph != null)
        {
            _glyph = new KrGlyph(glyph, 16)
            {
                Margin = KrLayout.After(12),
            };
            content.Children.Add(_glyph);
        }

        _label = KrType.Text(label, KrTextStyle.Callout,
            KrColor.TextPrimary);
        _label.VerticalAlignment = VerticalAlignment.Center;
        // No ellipsis is added to a long label.
        _label.TextTrimming = TextTrimming.None;
        content.Children.Add(_label);

        _chrome = new Border
        {
            MinHeight = RowHeight,
            CornerRadius = KrLayout.Round(7),
            Padding = KrLayout.Pad(12, 4),
            BorderThickness = new Thickness(1),
            Child = content,
            SnapsToDevicePixels = true,
        };
        _ring = KrFocus.Ring(7);

        // The ring is added after the chrome in the same Grid cell, so it draws over the row's
        // fill.
        var visual = new Grid();
        visual.Children.Add(_chrome);
        visual.Children.Add(_ring);

        // A group separator sits above this item, inside the same ListBoxItem
        // template so automation, tab order, and focus rings are untouched.
        var stack = new StackPanel();
        if (startsGroup)
        {
            stack.Children.Add(WithMargin(KrLayout.Hairline(0)));
        }
        stack.Children.Add(visual);

        Content = stack;
        Template = KrButton.ContentOnlyTemplate();
        FocusVisualStyle = null;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        Margin = KrLayout.Below(2);
        AutomationProperties.SetName(this, label);

        // The parts are all in place only from here on, which is what the flag tells
        // OnPropertyChanged.
        _built = true;
        Refresh();
    }

    public string Label => _label.Text;

    /// <summary>Forces a display state regardless of input.</summary>
    public KrControlState? PreviewState
    {
        get => _previewState;
        // Null returns the row to input-driven state; any other value fixes the look, and Focused
        // also forces the ring on.
        set
        {
            _previewState = value;
            Refresh();
        }
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Property changes raised during base construction, before the parts exist, are ignored;
        // the constructor's own Refresh covers the initial state.
        if (!_built)
        {
            return;
        }

        if (e.Property == IsSelectedProperty
            || e.Property == IsMouseOverProperty
            || e.Property == IsEnabledProperty
            || e.Property == IsKeyboardFocusedProperty)
        {
            Refresh();
        }
    }

    private static Border WithMargin(Border line)
    {
        line.Margin = KrLayout.Edges(12, 8, 12, 8);
        return line;
    }

    private void Refresh()
    {
        // State priority is preview, then disabled, then hover, then normal; Pressed and Focused
        // arise only through PreviewState. Selection is tracked separately, so a row can be both
        // selected and hovered.
        var state = _previewState
                    ?? (!IsEnabled ? KrControlState.Disabled
                        : IsMouseOver ? KrControlState.Hover
                        : KrControlState.Normal);
        var selected = IsSelected;

        // A preview hides the ring unless it is Focused; without a preview KrFocus.ShowsRing
        // decides. Hidden rather than Collapsed keeps the ring's layout space.
        var showFocus = _previewState == KrControlState.Focused
                        || (_previewState == null && KrFocus.ShowsRing(this));
        _ring.Visibility = showFocus ? Visibility.Visible : Visibility.Hidden;

        _label.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;

        if (KrTheme.IsHighContrast)
        {
            // High contrast never varies the row opacity: a faint row is an
            // illegible row. Selection fills with the system highlight pair.
            Opacity = 1.0;
            _chrome.Background = selected
                ? SystemColors.HighlightBrush
                : Brushes.Transparent;
            // Hover shows as a highlight-coloured outline only on unselected rows, since selected
            // rows are already filled with the highlight.
            _chrome.BorderBrush = state == KrControlState.Hover && !selected
                ? SystemColors.HighlightBrush
                : Brushes.Transparent;

            // Disabled wins over selection: a disabled selected row shows gray text on the
            // highlight fill.
            var textBrush = state == KrControlState.Disabled
                ? SystemColors.GrayTextBrush
                : (selected ? SystemColors.HighlightTextBrush : SystemColors.WindowTextBrush);
            _label.Foreground = textBrush;
            if (_glyph != null)
            {
                _glyph.Foreground = textBrush;
            }
            return;
        }

        // Outside high contrast the whole row, separator included, fades to 40% when disabled.
        Opacity = state == KrControlState.Disabled ? 0.4 : 1.0;
        _chrome.BorderBrush = Brushes.Transparent;
        // Selected rows use the accent tint, lighter at 0.85 when pressed; unselected rows get a
        // 6% text tint on hover, 10% when pressed, and no fill otherwise.
        _chrome.Background = selected
            ? KrColors.Tint(KrColor.Accent, state == KrControlState.Pressed ? 0.85 : 1.0)
            : state switch
            {
                KrControlState.Hover => KrColors.Tint(KrColor.TextPrimary, 0.06),
                KrControlState.Pressed => KrColors.Tint(KrColor.TextPrimary, 0.10),
                _ => Brushes.Transparent,
            };

        var ink = selected ? KrColor.SelectedText : KrColor.TextPrimary;
        var brush = KrColors.Brush(ink);
        _label.Foreground = brush;
        if (_glyph != null)
        {
            _glyph.Foreground = brush;
        }
    }
}
