/*
 * Builds a button whose visuals are a grid holding a bordered chrome, an inner wash layer around
 * the caller's content, and a focus ring laid over both. Hover, press, enabled and keyboard-focus
 * changes, and every preview assignment, all lead to one Refresh that picks a single state and
 * repaints the layers. A preview state replaces the live state only in how the button looks, so
 * input still works normally. High-contrast mode takes its own branch that uses system brushes.
 */
namespace LorvoLix.App.UI;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;

/// <summary>Clickable surface for a home command card.</summary>
public sealed class HomeCardButton : Button
{
    private readonly Border _chrome;
    private readonly Border _wash;
    private readonly Border _ring;
    /// <summary>
    /// Filled cards paint a surface colour and, in high contrast, a text-coloured border; unfilled
    /// rows stay transparent.
    /// </summary>
    private readonly bool _filled;
    private KrControlState? _previewState;

    /// <summary>
    /// Creates either the filled internal-action card or a transparent home-row button. Both
    /// combine one neutral host-state wash with the semantic focus contract.
    /// </summary>
    public HomeCardButton(UIElement content, string name, bool filled = true, double radius = 11)
    {
        _filled = filled;
        _wash = new Border
        {
            CornerRadius = KrLayout.Round(filled ? radius : 0),
            Child = content,
        };
        _chrome = new Border
        {
            CornerRadius = KrLayout.Round(filled ? radius : 0),
            BorderThickness = new Thickness(1),
            SnapsToDevicePixels = true,
            Child = _wash,
        };
        // Unfilled rows have square corners but get a ring with radius 7, inset by 2 so it stays
        // inside the row's edge.
        _ring = KrFocus.Ring(filled ? radius : 7);
        if (!filled)
        {
            _ring.Margin = new Thickness(2);
        }
        Grid surface = new();
        surface.Children.Add(_chrome);
        surface.Children.Add(_ring);
        Content = surface;
        // The template only presents Content, so the grid supplies all visuals; the default focus
        // visual is removed because the ring takes its place.
        Template = KrButton.ContentOnlyTemplate();
        FocusVisualStyle = null;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        AutomationProperties.SetName(this, name);
        Refresh();
    }

    /// <summary>Shows a non-functional preview state without changing input, focus, or activation.</summary>
    public KrControlState? PreviewState
    {
        get => _previewState;
        set
        {
            _previewState = value;
            Refresh();
        }
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == IsMouseOverProperty ||
            e.Property == IsPressedProperty ||
            e.Property == IsEnabledProperty ||
            e.Property == IsKeyboardFocusedProperty)
        {
            Refresh();
        }
    }

    private void Refresh()
    {
        // Base-class property changes can arrive before this constructor assigns the borders, so
        // Refresh does nothing until they exist.
        if (_chrome == null)
        {
            return;
        }
        // Disabled wins over pressed, and pressed wins over hover; a pressed button under the
        // mouse resolves to Pressed.
        KrControlState state =
            _previewState ??
            (!IsEnabled ? KrControlState.Disabled :
             IsPressed ? KrControlState.Pressed :
             IsMouseOver ? KrControlState.Hover :
             KrControlState.Normal);
        // Previewing any other state hides the ring, even when the button really has keyboard
        // focus.
        bool focus = _previewState == KrControlState.Focused ||
                     (_previewState == null && KrFocus.ShowsRing(this));
        _ring.Visibility = focus ? Visibility.Visible : Visibility.Collapsed;

        if (KrTheme.IsHighContrast)
        {
            Opacity = 1;
            _chrome.Background = _filled ? SystemColors.WindowBrush : Brushes.Transparent;
            _chrome.BorderBrush = state is KrControlState.Hover or KrControlState.Pressed ? SystemColors.HighlightBrush
                : _filled ? SystemColors.WindowTextBrush : Brushes.Transparent;
            return;
        }

        Opacity = state == KrControlState.Disabled ? 0.45 : 1;
        _chrome.BorderBrush = Brushes.Transparent;
        // Hover lays an ink tint at 0.04 alpha on the wash and press at 0.08, above the chrome's
        // surface, with the content on top of both.
        double alpha = state switch
        {
            KrControlState.Hover => 0.04,
            KrControlState.Pressed => 0.08,
            _ => 0,
        };
        _chrome.Background = _filled ? KrColors.Brush(KrColor.Surface) : Brushes.Transparent;
        _wash.Background = alpha > 0 ? KrColors.Tint(KrColor.Ink, alpha) : Brushes.Transparent;
    }
}
