/*
 * Turns a ComboBox into the kit's single-select dropdown. Its whole template is built in code: a
 * rounded chrome, a transparent toggle laid over it, a focus ring and a popup menu, all in one
 * grid cell. Entries are KrDropdownItem rows that carry a value, and Chosen reports that value
 * only for selections the user makes, because Select hides its own changes behind the _selecting
 * flag. Refresh repaints the chrome and the ring whenever hover, enabled, focus or open state
 * changes, and again once the template is applied.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using LorvoLix.Core.Design;

namespace LorvoLix.App.UI.Kit;

/// <summary>
/// The kit's dropdown: a single-select combo box drawn on the kit's own primitives. The closed
/// trigger is a rounded field with the selected entry's text and a chevron; the open menu is a
/// pane of the kit's surface with a drop shadow, holding `KrDropdownItem` rows. A focus ring
/// around the trigger shows while it has keyboard focus and the menu is closed.
/// </summary>
public class KrDropdown : ComboBox
{
    // notr: set while `Select` drives the selection, so that change is not reported as a choice.
    bool _selecting;

    /// <param name="accessibleName">
    /// What a screen reader calls this control. Required, because a combo box left without one
    /// says nothing about itself.
    /// </param>
    public KrDropdown(string accessibleName)
    {
        // Throws for a null, empty or whitespace name, so every instance ends up with an
        // automation name.
        ArgumentException.ThrowIfNullOrWhiteSpace(accessibleName);
        AutomationProperties.SetName(this, accessibleName);
        // Each instance gets its own template built in code, so the colour and motion settings
        // read while building it are the ones in place at construction.
        Template = BuildTemplate();
        // notr: the template's own ring replaces WPF's dashed focus rectangle.
        FocusVisualStyle = null;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Center;
        MinWidth = 180d;
        MinHeight = 32d;
        // notr: typing the start of an entry's label selects it.
        IsTextSearchEnabled = true;
        KrType.Apply(this, KrTextStyle.Body);
        // notr: the trigger's text inherits this colour through the template.
        Foreground = KrTheme.IsHighContrast ? SystemColors.ControlTextBrush : KrColors.Brush(KrColor.High);
        SelectionChanged += (_, _) =>
        {
            // Raises nothing when the selection is cleared or the selected item is not a
            // KrDropdownItem, and nothing while Select is running.
            if (!_selecting && SelectedItem as KrDropdownItem is { } chosen) Chosen?.Invoke(this, chosen.Value);
        };
    }

    /// <summary>The entry that is selected, the moment it changes — the boundary a rebuilding view
    /// listens on instead of asking what the control now holds.</summary>
    public event EventHandler<object?>? Chosen;

    /// <summary>Adds an entry that carries its own `value` — the token the caller dispatches on,
    /// never the label shown for it. Returns the row itself.</summary>
    public KrDropdownItem Add(string label, object? value)
    {
        // The label is shown and matched by type-ahead; the value is never shown.
        var item = new KrDropdownItem(label, value);
        Items.Add(item);
        return item;
    }

    /// <summary>The value of the entry that is selected.</summary>
    public object? Value => (SelectedItem as KrDropdownItem)?.Value;

    /// <summary>Selects the entry whose value equals `value`, or the first entry where there is none.</summary>
    public void Select(object? value)
    {
        _selecting = true;
        // Setting SelectedItem raises SelectionChanged synchronously, so the flag is still set
        // when the handler checks it, and finally clears it even if the setter throws. Static
        // Equals handles null values. With entries valued "a" and "b", Select("c") picks "a"; with
        // no entries, the selection becomes null.
        try { SelectedItem = Items.OfType<KrDropdownItem>().FirstOrDefault(i => Equals(i.Value, value)) ?? Items.OfType<KrDropdownItem>().FirstOrDefault(); }
        finally { _selecting = false; }
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Only these four properties change how the trigger is drawn, so other property changes do
        // not trigger a repaint.
        if (ReferenceEquals(e.Property, IsMouseOverProperty) ||
            ReferenceEquals(e.Property, IsEnabledProperty) ||
            ReferenceEquals(e.Property, IsKeyboardFocusWithinProperty) ||
            ReferenceEquals(e.Property, IsDropDownOpenProperty)) Refresh();
    }

    // notr: the template parts exist only from here on, so the first paint happens here.
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Paints the trigger for the state it already has, since no property change may follow.
        Refresh();
    }

    void Refresh()
    {
        // Before the template is applied, GetTemplateChild finds nothing and Refresh leaves the
        // trigger unpainted.
        if (GetTemplateChild("Chrome") is not Border chrome) return; // notr: template not applied yet
        if (GetTemplateChild("Ring") is not Border ring) return;

        // Hidden rather than Collapsed keeps the ring's space in the grid fixed, so showing it
        // never shifts the layout. The ring also hides while the menu is open.
        ring.Visibility = KrFocus.ShowsRing(this) && !IsDropDownOpen ? Visibility.Visible : Visibility.Hidden;

        if (KrTheme.IsHighContrast)
        {
            // Resets any dimming left from the non-high-contrast branch; a disabled trigger shows
            // through its gray brushes here instead.
            Opacity = 1d;
            chrome.Background = IsMouseOver && IsEnabled ? SystemColors.HighlightBrush : SystemColors.ControlBrush;
            chrome.BorderBrush = IsEnabled ? SystemColors.ControlTextBrush : SystemColors.GrayTextBrush;
            Foreground = !IsEnabled ? SystemColors.GrayTextBrush : IsMouseOver ? SystemColors.HighlightTextBrush : SystemColors.ControlTextBrush;
            return;
        }

        // A disabled trigger is dimmed as a whole to 40%, text and chevron included.
        Opacity = IsEnabled ? 1d : 0.4;
        chrome.BorderBrush = Brushes.Transparent;
        // notr: a stronger tint while the menu is open, a lighter one under the pointer.
        chrome.Background = IsDropDownOpen
            ? KrColors.Tint(KrColor.High, 0.18)
            : IsMouseOver && IsEnabled ? KrColors.Tint(KrColor.High, 0.11) : KrColors.Brush(KrColor.Surface2);
    }

    /// <summary>The trigger: a rounded chrome with the selected text and a chevron, a transparent
    /// toggle over it that opens the menu, the focus ring around it, and the menu popup.</summary>
    static ControlTemplate BuildTemplate()
    {
        var template = new ControlTemplate(typeof(ComboBox));
        // All of the template's children share one grid cell, and later children draw above
        // earlier ones: chrome, then toggle, then ring, then popup.
        var root = new FrameworkElementFactory(typeof(Grid));

        // The names "Chrome" and "Ring" are what Refresh looks up, so renaming them here stops the
        // repaint.
        var chrome = new FrameworkElementFactory(typeof(Border), "Chrome");
        chrome.SetValue(Border.CornerRadiusProperty, KrLayout.Round(7d));
        chrome.SetValue(Border.BorderThicknessProperty, new Thickness(1d));
        chrome.SetValue(Border.PaddingProperty, KrLayout.Pad(12d, 0d));
        chrome.SetValue(UIElement.SnapsToDevicePixelsProperty, true);

        var content = new FrameworkElementFactory(typeof(DockPanel));
        var chevron = new FrameworkElementFactory(typeof(TextBlock));
        chevron.SetValue(TextBlock.TextProperty, "\uE70D");
        chevron.SetValue(TextBlock.FontFamilyProperty, KrIcons.Font);
        chevron.SetValue(TextBlock.FontSizeProperty, 10d);
        // Fixed left-to-right so the glyph is not mirrored in a right-to-left layout.
        chevron.SetValue(FrameworkElement.FlowDirectionProperty, FlowDirection.LeftToRight);
        chevron.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        chevron.SetValue(FrameworkElement.MarginProperty, KrLayout.Before(12d));
        chevron.SetValue(DockPanel.DockProperty, Dock.Right);
        // notr: the chevron is decoration; screen readers skip it.
        chevron.SetValue(AutomationProperties.IsOffscreenBehaviorProperty, IsOffscreenBehavior.Offscreen);
        content.AppendChild(chevron);

        var text = new FrameworkElementFactory(typeof(TextBlock));
        // ComboBox.Text follows the selected entry's TextSearch text, which KrDropdownItem sets to
        // its label.
        text.SetBinding(TextBlock.TextProperty, new Binding("Text") { RelativeSource = RelativeSource.TemplatedParent });
        text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        content.AppendChild(text);

        chrome.AppendChild(content);
        root.AppendChild(chrome);

        // The toggle covers the whole chrome, so a press anywhere on the trigger opens the menu.
        var toggle = new FrameworkElementFactory(typeof(ToggleButton));
        toggle.SetValue(Control.TemplateProperty, TransparentTemplate());
        // Not focusable, so keyboard focus stays on the dropdown itself and the ring keeps
        // tracking it.
        toggle.SetValue(UIElement.FocusableProperty, false);
        toggle.SetValue(ButtonBase.ClickModeProperty, ClickMode.Press);
        // Two-way, so clicking the toggle opens the menu and closing the menu any other way
        // unchecks it.
        toggle.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsDropDownOpen") { RelativeSource = RelativeSource.TemplatedParent, Mode = BindingMode.TwoWay });
        root.AppendChild(toggle);

        var ring = new FrameworkElementFactory(typeof(Border), "Ring");
        var gap = 4d;
        ring.SetValue(Border.BorderThicknessProperty, new Thickness(2d));
        ring.SetValue(Border.BorderBrushProperty, KrFocus.Brush);
        // The ring's corner radius is the chrome's 7 px plus the gap, 11 px, so its corners stay
        // concentric with the chrome's. The negative margin pushes it 4 px outside the chrome on
        // every side.
        ring.SetValue(Border.CornerRadiusProperty, new CornerRadius(7d + gap));
        ring.SetValue(FrameworkElement.MarginProperty, new Thickness(-gap));
        // Clicks pass through the ring to the toggle beneath it.
        ring.SetValue(UIElement.IsHitTestVisibleProperty, false);
        ring.SetValue(UIElement.VisibilityProperty, Visibility.Hidden);
        root.AppendChild(ring);

        root.AppendChild(Popup());
        template.VisualTree = root;
        template.Seal();
        return template;
    }

    /// <summary>The open menu: a rounded pane below the trigger, at least as wide as it, that
    /// scrolls once it reaches 360 px.</summary>
    static FrameworkElementFactory Popup()
    {
        // ComboBox looks for a popup named PART_Popup to run its open-and-close behaviour, so the
        // name must stay.
        var popup = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.Popup), "PART_Popup");
        // Transparency lets the rounded corners and the shadow draw outside the pane's rectangle.
        popup.SetValue(System.Windows.Controls.Primitives.Popup.AllowsTransparencyProperty, true);
        popup.SetValue(System.Windows.Controls.Primitives.Popup.PlacementProperty, PlacementMode.Bottom);
        popup.SetValue(UIElement.FocusableProperty, false);
        popup.SetValue(System.Windows.Controls.Primitives.Popup.PopupAnimationProperty, KrMotion.AnimationsEnabled ? PopupAnimation.Fade : PopupAnimation.None);
        // One-way: the toggle's two-way binding is what opens the menu, and the popup only follows
        // IsDropDownOpen.
        popup.SetBinding(System.Windows.Controls.Primitives.Popup.IsOpenProperty, new Binding("IsDropDownOpen") { RelativeSource = RelativeSource.TemplatedParent });

        // The theme and shadow settings are read once, when this template is built.
        var highContrast = KrTheme.IsHighContrast;
        var pane = new FrameworkElementFactory(typeof(Border));
        pane.SetValue(Border.BackgroundProperty, highContrast ? SystemColors.WindowBrush : KrColors.Opaque(KrColor.Surface1));
        pane.SetValue(Border.BorderBrushProperty, highContrast ? SystemColors.WindowTextBrush : KrColors.Brush(KrColor.Border));
        pane.SetValue(Border.BorderThicknessProperty, new Thickness(1d));
        pane.SetValue(Border.CornerRadiusProperty, KrLayout.Round(8d));
        pane.SetValue(Border.PaddingProperty, KrLayout.All(4d));
        // notr: room around the pane for its shadow.
        pane.SetValue(FrameworkElement.MarginProperty, KrLayout.Edges(8d, 4d, 8d, 16d));
        pane.SetValue(FrameworkElement.MaxHeightProperty, 360d);
        // Bound to the trigger's actual width, so the menu is never narrower than the trigger but
        // can grow wider.
        pane.SetBinding(FrameworkElement.MinWidthProperty, new Binding("ActualWidth") { RelativeSource = RelativeSource.TemplatedParent });
        if (KrLayout.Shadow(KrElevation.Flyout) is { } shadow) pane.SetValue(UIElement.EffectProperty, shadow);

        var scroller = new FrameworkElementFactory(typeof(ScrollViewer));
        scroller.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
        scroller.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        scroller.SetValue(UIElement.FocusableProperty, false);
        // The ItemsPresenter is where the ComboBox places its KrDropdownItem rows.
        scroller.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
        pane.AppendChild(scroller);
        popup.AppendChild(pane);
        return popup;
    }

    /// <summary>A toggle that draws nothing but a transparent surface to catch the click.</summary>
    static ControlTemplate TransparentTemplate()
    {
        var template = new ControlTemplate(typeof(ToggleButton));
        var surface = new FrameworkElementFactory(typeof(Border));
        // A transparent brush, unlike no brush, still takes part in hit testing, so the surface
        // catches clicks.
        surface.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        template.VisualTree = surface;
        template.Seal();
        return template;
    }
}
