/*
 * Builds two card decorations as plain element trees: a thin bar that fills to a fraction, and a
 * veil with a circular progress ring and a percent label that can be changed later.
 * ConversionOverlay hands back an update delegate that redraws the arc and relabels the percent.
 * It calls that delegate once, so the overlay starts at the given fraction. Both pieces switch to
 * system brushes under high contrast. LinesHeight gives a whole-pixel height for a number of text
 * lines.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Library;
namespace LorvoLix.App.UI;

/// <summary>The pieces a library card is built from: the progress bar under the cover, and the overlay that veils a cover while it converts, with a ring filling around the percent at its center.</summary>
internal static class LibraryCardParts
{
    private const double RingSize = 64;
    private const double RingStroke = 4;

    /// <summary>The conversion overlay for one cover: a veil over the artwork, and at its center a ring filling clockwise, with the percent inside it. <paramref name="update"/> gives it the next fraction.</summary>
    public static LibraryDecor ConversionOverlay(double fraction, out Action<double> update)
    {
        var hc = KrTheme.IsHighContrast;
        // Outside high contrast, the veil and ink always come from the light theme's Ink and Page
        // colours, so the overlay looks the same under any current theme.
        Brush wash = hc ? SystemColors.WindowBrush : KrColors.Brush(KrColor.Ink, KrThemeKind.Light);
        Brush ink = hc ? SystemColors.WindowTextBrush : KrColors.Brush(KrColor.Page, KrThemeKind.Light);
        var root = new LibraryDecor();
        root.Children.Add(new Border { Background = wash, Opacity = hc ? 0.9 : 0.8 });
        // The ring is forced left-to-right so that it fills clockwise even inside a right-to-left
        // layout.
        var wheel = new Grid { Width = RingSize, Height = RingSize, FlowDirection = FlowDirection.LeftToRight };
        // A faint full circle under the arc serves as the ring's track.
        wheel.Children.Add(new Ellipse { Stroke = ink, StrokeThickness = RingStroke, Opacity = hc ? 0.5 : 0.22 });
        var arc = new Path { Stroke = ink, StrokeThickness = RingStroke, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        wheel.Children.Add(arc);
        // the percent, in tabular digits, at the ring's center
        var percent = KrType.Text("", KrTextStyle.Caption, KrColor.Ink);
        KrType.Tabular(percent);
        percent.Foreground = ink;
        percent.HorizontalAlignment = HorizontalAlignment.Center;
        percent.VerticalAlignment = VerticalAlignment.Center;
        wheel.Children.Add(percent);
        root.Children.Add(wheel);
        update = value =>
        {
            // The arc is drawn for at least 0.02 of the circle, 7.2°, so a round-capped dot shows
            // at zero. The percent text still uses the unclamped value.
            arc.Data = Arc(Math.Max(value, 0.02));
            percent.Text = LibraryShelfContent.Percent(value) + "%";
        };
        update(fraction);
        return root;
    }

    /// <summary>The progress arc: from the top, clockwise, to the given fraction of the whole circle.</summary>
    private static Geometry Arc(double fraction)
    {
        // For the 64 ring with a 4 stroke, the radius is (64 - 4) / 2 = 30 around a center of 32,
        // which keeps the whole stroke inside the box.
        const double radius = (RingSize - RingStroke) / 2;
        const double center = RingSize / 2;
        if (fraction >= 0.999)
        {
            // a full circle, as an arc of 360° collapses to nothing
            return new EllipseGeometry(new Point(center, center), radius, radius);
        }
        double angle = fraction * 2 * Math.PI;
        // The angle is measured clockwise from the top, with y growing downward. For a fraction of
        // 0.25, the angle is π/2 and the end point is (62, 32), on the right-hand side.
        var end = new Point(center + radius * Math.Sin(angle), center - radius * Math.Cos(angle));
        var figure = new PathFigure { StartPoint = new Point(center, center - radius), IsClosed = false };
        // The large-arc flag is set past one half, because otherwise the segment would take the
        // short way between the same two points.
        figure.Segments.Add(new ArcSegment(end, new Size(radius, radius), 0, fraction > 0.5, SweepDirection.Clockwise, true));
        var geometry = new PathGeometry(new[] { figure });
        // Every update builds a new geometry and never edits an old one, so each geometry can be
        // frozen.
        geometry.Freeze();
        return geometry;
    }

    /// <summary>The slim progress bar at a cover's foot: a faint track with the filled portion laid over it.</summary>
    public static FrameworkElement ProgressBar(double fraction)
    {
        fraction = Math.Clamp(fraction, 0, 1);
        var root = new LibraryDecor { Height = 4, Margin = KrLayout.Above(2) };
        // The two star columns split the width as fraction to 1 - fraction; 0.3 gives 0.3* and
        // 0.7*. MinWidth 4 keeps a stub of fill visible at zero.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(fraction, GridUnitType.Star), MinWidth = 4 });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - fraction, GridUnitType.Star) });
        var appearance = KrTheme.AppearanceOf(KrTheme.Current);
        var track = new Border { CornerRadius = KrLayout.Pill(4) };
        var fill = new Border { CornerRadius = KrLayout.Pill(4) };
        if (KrTheme.IsHighContrast)
        {
            track.Background = SystemColors.WindowBrush;
            track.BorderBrush = SystemColors.WindowTextBrush;
            track.BorderThickness = new Thickness(1);
            fill.Background = SystemColors.HighlightBrush;
        }
        else
        {
            track.Background = KrColors.Tint(KrColor.Ink, 0.12);
            fill.Background = KrColors.Brush(KrIndicator.BarFill(appearance));
        }
        // The track spans both columns, while the fill stays in column 0 and covers only the
        // filled share.
        Grid.SetColumnSpan(track, 2);
        root.Children.Add(track);
        root.Children.Add(fill);
        return root;
    }

    /// <summary>The height of the given number of lines in the given text style.</summary>
    public static double LinesHeight(KrTextStyle style, int lines) => Math.Ceiling(KrType.FamilyOf(style).LineSpacing * KrType.Size(style) * lines);
}
