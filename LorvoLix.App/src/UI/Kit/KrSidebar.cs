/*
 * Builds a single-selection navigation list with a stripped-down template, so the rows added
 * through Add draw all selection, hover and focus visuals themselves. The constructor sets the
 * accessible name and replaces the template; Add wraps each label in a new row and appends it in
 * order, and that order decides whether a group separator is drawn.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace LorvoLix.App.UI.Kit;

/// <summary>
/// Single-selection navigation list whose rows are <see cref="KrSidebarItem"/>
/// instances; the rows draw their own selection.
/// </summary>
public class KrSidebar : ListBox
{
    public KrSidebar(string accessibleName)
    {
        // An accessible name is required: a null, empty or whitespace-only name throws before any
        // property is set.
        ArgumentException.ThrowIfNullOrWhiteSpace(accessibleName);

        AutomationProperties.SetName(this, accessibleName);
        SelectionMode = SelectionMode.Single;
        Background = KrTheme.IsHighContrast ? SystemColors.WindowBrush : Brushes.Transparent;
        BorderThickness = new Thickness(0);
        Padding = KrLayout.Pad(8, 8);
        // The list draws no focus rectangle of its own; each row shows its own ring.
        FocusVisualStyle = null;
        Template = ListTemplate();
        ScrollViewer.SetHorizontalScrollBarVisibility(
            this, ScrollBarVisibility.Disabled);
    }

    public KrSidebarItem Add(string label, string? glyph = null,
        object? tag = null, bool startsGroup = false)
    {
        // A group separator is requested only when rows already exist, so startsGroup on the first
        // row is ignored: with zero items the new row gets no separator, with three it gets one.
        var item = new KrSidebarItem(label, glyph,
                startsGroup && Items.Count > 0)
        { Tag = tag };
        Items.Add(item);
        return item;
    }

    /// <summary>
    /// Plain host for the items: a border and a non-focusable scroll viewer.
    /// Selection is presented by the items themselves.
    /// </summary>
    private static ControlTemplate ListTemplate()
    {
        var template = new ControlTemplate(typeof(ListBox));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty,
            new TemplateBindingExtension(Control.BackgroundProperty));

        var scroll = new FrameworkElementFactory(typeof(ScrollViewer));
        // The scroll viewer cannot take focus, so Tab and arrow keys land on the rows instead of
        // stopping on the scroller.
        scroll.SetValue(UIElement.FocusableProperty, false);
        scroll.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty,
            ScrollBarVisibility.Disabled);
        scroll.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty,
            ScrollBarVisibility.Auto);
        var presenter = new FrameworkElementFactory(typeof(ItemsPresenter));
        // Binding the presenter's margin to Padding makes the constructor's padding inset the rows
        // inside the scrolled area.
        presenter.SetValue(FrameworkElement.MarginProperty,
            new TemplateBindingExtension(Control.PaddingProperty));
        scroll.AppendChild(presenter);
        border.AppendChild(scroll);

        template.VisualTree = border;
        template.Seal();
        return template;
    }
}
