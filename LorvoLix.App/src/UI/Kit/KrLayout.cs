/*
 * The kit's layout vocabulary. Above, Below, Before and After give a margin on one side only,
 * Before and After on the leading and trailing side, which WPF mirrors in a right-to-left layout.
 * Pad, Edges and All spell out the rest, Round and Pill give corner radii. Row sets a stretching
 * element beside a trailing one in a two-column grid, Hairline draws the one-pixel separator, and
 * Shadow and Elevate turn an elevation's numbers from KrElevations into a drop shadow, which High
 * Contrast and KrElevation.None leave out. KrSpace names the spacing steps the setup pictures use.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using LorvoLix.Core.Design;

namespace LorvoLix.App.UI.Kit;

/// <summary>Margins, paddings, radii and the few layout pieces every screen repeats.</summary>
public static class KrLayout
{
    /// <summary>Room above an element; by default the spacing within a control.</summary>
    public static Thickness Above(double space = KrSpacing.S) => new(0, space, 0, 0);

    public static Thickness Below(double space = KrSpacing.S) => new(0, 0, 0, space);

    /// <summary>Room on the leading side: the left, or the right in a right-to-left layout.</summary>
    public static Thickness Before(double space = KrSpacing.S) => new(space, 0, 0, 0);

    /// <summary>Room on the trailing side.</summary>
    public static Thickness After(double space = KrSpacing.S) => new(0, 0, space, 0);

    /// <summary>The same room on the left and right, and the same on the top and bottom.</summary>
    public static Thickness Pad(double horizontal, double vertical) => new(horizontal, vertical, horizontal, vertical);

    /// <summary>Each side on its own, in the order leading, top, trailing, bottom.</summary>
    public static Thickness Edges(double leading, double top, double trailing, double bottom) => new(leading, top, trailing, bottom);

    public static Thickness All(double space) => new(space);

    public static CornerRadius Round(double radius) => new(radius);

    /// <summary>Fully round ends for an element <paramref name="height"/> tall.</summary>
    public static CornerRadius Pill(double height) => new(KrRadius.Pill(height));

    /// <summary>
    /// <paramref name="content"/> stretching beside <paramref name="trailing"/>, which keeps its
    /// own width, <paramref name="gap"/> after the content. The grid always has the two columns,
    /// so a trailing element can be placed in column 1 later.
    /// </summary>
    public static Grid Row(UIElement content, UIElement? trailing, double gap = KrSpacing.M, double stretch = 1)
    {
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(stretch, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(content, 0);
        row.Children.Add(content);
        if (trailing is not null)
        {
            // The gap is added to the trailing element's own margin rather than replacing it.
            if (trailing is FrameworkElement framed)
            {
                var margin = framed.Margin;
                framed.Margin = new Thickness(margin.Left + gap, margin.Top, margin.Right, margin.Bottom);
            }
            Grid.SetColumn(trailing, 1);
            row.Children.Add(trailing);
        }
        return row;
    }

    /// <summary>
    /// A one-pixel rule in the separator colour, with <paramref name="spacing"/> above and below.
    /// It is decorative: it takes no clicks and screen readers pass over it.
    /// </summary>
    public static Border Hairline(double spacing = KrSpacing.S) => new KrRule
    {
        Height = 1,
        Background = KrColors.Brush(KrColor.Separator),
        Margin = new Thickness(0, spacing, 0, spacing),
        SnapsToDevicePixels = true,
        IsHitTestVisible = false,
    };

    /// <summary>
    /// The drop shadow of an elevation, or null where nothing is drawn: under High Contrast, which
    /// draws no shadows, and for <see cref="KrElevation.None"/>.
    /// </summary>
    public static DropShadowEffect? Shadow(KrElevation elevation)
    {
        if (elevation == KrElevation.None || KrTheme.IsHighContrast)
        {
            return null;
        }
        var shadow = new DropShadowEffect
        {
            Color = Colors.Black,
            BlurRadius = elevation.BlurRadius(),
            ShadowDepth = elevation.OffsetY(),
            // Straight down.
            Direction = 270,
            Opacity = elevation.Opacity(),
        };
        shadow.Freeze();
        return shadow;
    }

    /// <summary>Gives the element its elevation's shadow, or takes the shadow away.</summary>
    public static T Elevate<T>(T element, KrElevation elevation) where T : UIElement
    {
        element.Effect = Shadow(elevation);
        return element;
    }

    /// <summary>Clips the element to its bounds with rounded corners, following its size.</summary>
    public static void ClipToRoundedBounds(FrameworkElement element, double radius)
    {
        void Clip() => element.Clip = new RectangleGeometry(
            new Rect(0, 0, element.ActualWidth, element.ActualHeight), radius, radius);
        element.SizeChanged += (_, _) => Clip();
        Clip();
    }

    /// <summary>The hairline's border, hidden from screen readers.</summary>
    private sealed class KrRule : Border
    {
        protected override AutomationPeer OnCreateAutomationPeer() => new KrDecorativePeer(this);
    }
}

/// <summary>The spacing steps by their short names, the same steps as <see cref="KrSpacing"/>.</summary>
public static class KrSpace
{
    public const double Xs = KrSpacing.Xs;
    public const double Sm = KrSpacing.S;
    public const double Md = KrSpacing.M;
    public const double Lg = KrSpacing.L;
    public const double Xl = KrSpacing.Xl;
}
