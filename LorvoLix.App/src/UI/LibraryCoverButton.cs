/*
 * Wraps any element as the artwork of a button kept at a fixed 17:12 height-to-width ratio. A
 * single grid stacks a shadow, the clipped artwork, a thin edge and a focus ring. The grid carries
 * a scale transform and then a translate transform, which Refresh animates for press and lift.
 * Refresh runs at construction, when IsLifted changes, and when the pressed, focus, enabled or
 * hover state changes. Hovering alone never sets IsLifted; only its setter does.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
namespace LorvoLix.App.UI;

/// <summary>A library cover as a button: the artwork under rounded corners, with a shadow and a faint edge. While lifted it rises on a deeper shadow, while pressed it shrinks a little, and keyboard focus shows its ring.</summary>
internal sealed class LibraryCoverButton : Button
{
    private readonly TranslateTransform _lift = new();
    private readonly ScaleTransform _press = new(1, 1);
    private readonly Border _shadow;
    private readonly Border _edge;
    private readonly Border _ring;
    private bool _isLifted;

    public LibraryCoverButton(FrameworkElement face)
    {
        _shadow = new Border { CornerRadius = KrLayout.Round(11), Background = KrColors.Brush(KrColor.Shadow) };
        var picture = new Border { Child = face };
        KrLayout.ClipToRoundedBounds(picture, 11);
        _edge = new Border { CornerRadius = KrLayout.Round(11), BorderThickness = new Thickness(1), IsHitTestVisible = false };
        _ring = KrFocus.Ring(11);
        // A centered origin makes the press shrink toward the middle instead of the top-left
        // corner.
        var root = new Grid { RenderTransformOrigin = new Point(.5, .5) };
        root.Children.Add(_shadow);
        root.Children.Add(picture);
        root.Children.Add(_edge);
        root.Children.Add(_ring);
        var group = new TransformGroup();
        group.Children.Add(_press);
        group.Children.Add(_lift);
        root.RenderTransform = group;
        Content = root;
        Template = KrButton.ContentOnlyTemplate();
        FocusVisualStyle = null;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        Cursor = Cursors.Hand;
        Refresh();
    }

    /// <summary>The cover's height over its width.</summary>
    public static readonly double Aspect = 17.0 / 12;

    /// <summary>Whether the cover is shown raised.</summary>
    public bool IsLifted
    {
        get => _isLifted;
        set
        {
            // An unchanged value skips Refresh, so the animations are not restarted.
            if (_isLifted == value)
            {
                return;
            }
            _isLifted = value;
            Refresh();
        }
    }

    protected override Size MeasureOverride(Size constraint)
    {
        // The measured height always follows the width, and the constraint's height is ignored.
        // With no width limit the cover is 150 × 212.5.
        double width = double.IsInfinity(constraint.Width) ? 150 : constraint.Width; // an unconstrained width falls back to a default cover width
        base.MeasureOverride(new Size(width, width * Aspect));
        return new Size(width, width * Aspect);
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        // Arranging also takes the height from width × Aspect, ignoring the height it is given.
        base.ArrangeOverride(new Size(arrangeBounds.Width, arrangeBounds.Width * Aspect));
        return new Size(arrangeBounds.Width, arrangeBounds.Width * Aspect);
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == IsPressedProperty || e.Property == IsKeyboardFocusedProperty || e.Property == IsEnabledProperty || e.Property == IsMouseOverProperty)
        {
            Refresh();
        }
    }

    private void Refresh()
    {
        // Returns while the layers are still unset, in case a watched property changes before the
        // constructor has built them.
        if (_ring == null)
        {
            return;
        }
        _ring.Visibility = KrFocus.ShowsRing(this) ? Visibility.Visible : Visibility.Collapsed;
        Cursor = IsEnabled ? Cursors.Hand : null;
        // A disabled cover is never shown lifted, even when IsLifted is true.
        bool lifted = _isLifted && IsEnabled;
        if (KrTheme.IsHighContrast)
        {
            // High contrast drops the shadow and leaves the transforms untouched. Lift and press
            // show as a 2-pixel highlight edge instead.
            _shadow.Effect = null;
            _edge.BorderBrush = lifted || IsPressed ? SystemColors.HighlightBrush : SystemColors.WindowTextBrush;
            _edge.BorderThickness = new Thickness(lifted || IsPressed ? 2 : 1);
            return;
        }
        _edge.BorderBrush = KrColors.Tint(KrColor.Ink, 0.14);
        _shadow.Effect = KrLayout.Shadow(lifted ? KrElevation.Overlay : KrElevation.Flat);
        // A lifted cover rises 2 pixels. With animations off it stays at 0 and the press scale
        // stays at 1, so only the deeper shadow marks the change.
        KrMotion.Animate(_lift, TranslateTransform.YProperty, lifted && KrMotion.AnimationsEnabled ? -2.0 : 0, KrMotionCurve.Hover);
        double press = IsPressed && KrMotion.AnimationsEnabled ? 0.98 : 1;
        KrMotion.Animate(_press, ScaleTransform.ScaleXProperty, press, KrMotionCurve.Hover);
        KrMotion.Animate(_press, ScaleTransform.ScaleYProperty, press, KrMotionCurve.Hover);
    }
}
