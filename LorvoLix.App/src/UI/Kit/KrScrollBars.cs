/*
 * Builds an implicit ScrollBar style with a hand-made template and installs it in an element's
 * resources, so every scroll bar below that element picks it up. The style sets the 10 px
 * thickness for each orientation. The template holds only a Track; the Track's page buttons and
 * thumb are created when it first loads, and the thumb takes the theme that is current at that
 * moment.
 */
using LorvoLix.Core.Design;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
namespace LorvoLix.App.UI.Kit;

/// <summary>Slim scroll bars. The system default is a 17 px white bar.</summary>
public static class KrScrollBars
{
    /// <summary>Thickness of the bar.</summary>
    /// <value>The kit's slim 10 px bar.</value>
    public const double Size = 10;

    /// <summary>
    /// Replaces the whole `ScrollBar` template for the element's subtree through
    /// an implicit style in its resources.
    /// </summary>
    public static void Apply(FrameworkElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // Keyed by the type, the style is implicit; calling Apply again replaces it with a freshly
        // built one.
        element.Resources[typeof(ScrollBar)] = Style();
    }

    private static Style Style()
    {
        Style style = new(typeof(ScrollBar));
        style.Setters.Add(new Setter(ScrollBar.TemplateProperty, Template()));
        // The default minimum size would keep a 10 px bar from its real range.
        style.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, 0.0));
        style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 0.0));
        Trigger vertical = new() { Property = ScrollBar.OrientationProperty, Value = Orientation.Vertical };
        vertical.Setters.Add(new Setter(FrameworkElement.WidthProperty, Size));
        Trigger horizontal = new() { Property = ScrollBar.OrientationProperty, Value = Orientation.Horizontal };
        horizontal.Setters.Add(new Setter(FrameworkElement.HeightProperty, Size));
        style.Triggers.Add(vertical);
        style.Triggers.Add(horizontal);
        return style;
    }

    private static ControlTemplate Template()
    {
        ControlTemplate template = new(typeof(ScrollBar));
        FrameworkElementFactory root = new(typeof(Grid));
        // A transparent background keeps the whole bar slot hit-testable.
        root.SetValue(Panel.BackgroundProperty, Brushes.Transparent);
        FrameworkElementFactory track = new(typeof(Track), "PART_Track");
        // Reversed for vertical bars so the minimum sits at the top; the template trigger below
        // turns this off for horizontal bars.
        track.SetValue(Track.IsDirectionReversedProperty, true);
        track.SetBinding(
            Track.OrientationProperty,
            new System.Windows.Data.Binding("Orientation") { RelativeSource = RelativeSource.TemplatedParent });
        // The page buttons and the thumb are built once the track has loaded.
        track.AddHandler(
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                // The Thumb check builds the parts only once per track; a later Loaded keeps the
                // parts that already exist.
                if (sender is not Track loadedTrack || loadedTrack.Thumb is not null)
                {
                    return;
                }
                // A transparent template, not a null Template: the system defaults
                // are real scroll buttons, with arrows nobody asked for.
                ControlTemplate clear = Clear();
                // The buttons are not focusable, so clicking the empty track does not move
                // keyboard focus to them.
                loadedTrack.DecreaseRepeatButton = new RepeatButton { Command = ScrollBar.PageUpCommand, Template = clear, Focusable = false };
                loadedTrack.IncreaseRepeatButton = new RepeatButton { Command = ScrollBar.PageDownCommand, Template = clear, Focusable = false };
                // The thumb template, and with it the thumb colour, is built here at first load; a
                // later theme change does not rebuild it.
                loadedTrack.Thumb = new Thumb { Template = ThumbTemplate() };
            }));
        root.AppendChild(track);
        // A horizontal bar runs left to right, so the track is not reversed there.
        Trigger inverted = new() { Property = ScrollBar.OrientationProperty, Value = Orientation.Horizontal };
        inverted.Setters.Add(new Setter(Track.IsDirectionReversedProperty, false, "PART_Track"));
        template.Triggers.Add(inverted);
        template.VisualTree = root;
        return template;
    }

    /// <summary>A RepeatButton template that paints nothing.</summary>
    /// <returns>An empty `ControlTemplate` for `RepeatButton`.</returns>
    private static ControlTemplate Clear()
    {
        ControlTemplate template = new(typeof(RepeatButton));
        FrameworkElementFactory root = new(typeof(Border));
        root.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        template.VisualTree = root;
        return template;
    }

    private static ControlTemplate ThumbTemplate()
    {
        ControlTemplate template = new(typeof(Thumb));
        FrameworkElementFactory root = new(typeof(Border));
        root.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        // With a 2 px margin on each side, the visible thumb in a 10 px bar is 6 px thick.
        root.SetValue(FrameworkElement.MarginProperty, new Thickness(2));
        // High Contrast uses the system window-text brush; the other themes use a 0.32 tint of the
        // text colour from KrColors.
        root.SetValue(Border.BackgroundProperty, KrTheme.IsHighContrast
            ? (Brush)SystemColors.WindowTextBrush
            : KrColors.Tint(KrColor.Text, 0.32));
        template.VisualTree = root;
        return template;
    }
}
