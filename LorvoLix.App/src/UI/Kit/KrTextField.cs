/*
 * Turns any WPF input control into a styled field with an accessible name, theme or high-contrast
 * colours, and a template of its own that draws a rounded border, an optional placeholder hint and
 * a focus underline. Style applies the static look and installs the template built by
 * FieldTemplate. A local Sync routine then runs on focus, enable, load and text changes to update
 * the border colour, opacity, underline and hint. Sync finds the template's named parts by name,
 * so the names in FieldTemplate and Sync must match.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Settings;

namespace LorvoLix.App.UI.Kit;

public static class KrTextField
{
    /// <summary>
    /// Returns the same field it was given, so the call can wrap a constructor inline;
    /// accessibleName must be non-blank or the method throws before touching the control.
    /// </summary>
    public static T Style<T>(T field, string accessibleName, string? placeholder = null)
        where T : Control
    {
        ArgumentNullException.ThrowIfNull(field);
        ArgumentException.ThrowIfNullOrWhiteSpace(accessibleName);

        AutomationProperties.SetName(field, accessibleName);
        KrType.Apply(field, KrTextStyle.Body);
        // Read once here; Sync and the template keep the contrast mode that was in effect at
        // styling time.
        var hc = KrTheme.IsHighContrast;
        field.Foreground = hc ? SystemColors.WindowTextBrush : KrColors.Brush(KrColor.Content);
        field.Background = hc ? SystemColors.WindowBrush : KrColors.Brush(KrColor.Surface);
        field.BorderThickness = new(1);
        field.Padding = KrLayout.Pad(KrSpacing.X8, 4);
        field.MinHeight = 32;
        // A multi-line TextBox keeps its own content alignment so its text starts at the top
        // instead of centring.
        if (field is not TextBox { AcceptsReturn: true })
        {
            field.VerticalContentAlignment = VerticalAlignment.Center;
        }
        // The system focus rectangle is removed because the template's underline and the border
        // colour in Sync show focus instead.
        field.FocusVisualStyle = null;
        field.Template = FieldTemplate(field is PasswordBox, placeholder);

        var caret = hc ? SystemColors.WindowTextBrush : KrColors.Brush(KrColor.Content);
        var selection = hc ? SystemColors.HighlightBrush : KrColors.Brush(KrColor.Interactive);
        switch (field)
        {
            case TextBox textBox:
                textBox.CaretBrush = caret;
                textBox.SelectionBrush = selection;
                break;

            case PasswordBox passwordBox:
                passwordBox.CaretBrush = caret;
                passwordBox.SelectionBrush = selection;
                break;
        }

        // Loaded is needed because FindName on the template only finds the underline and
        // placeholder once the template has been applied; the direct call below sets the colours
        // at once.
        var sync = () => Sync();
        field.IsKeyboardFocusWithinChanged += (_, _) => sync();
        field.IsEnabledChanged += (_, _) => sync();
        field.Loaded += (_, _) => sync();
        if (field is TextBox textInput)
        {
            textInput.TextChanged += (_, _) => sync();
        }
        sync();

        return field;

        void Sync()
        {
            var focused = field.IsKeyboardFocusWithin;
            field.BorderBrush = hc
                ? (focused ? SystemColors.HighlightBrush : SystemColors.WindowTextBrush)
                : KrColors.Brush(focused ? KrColor.Interactive : KrColor.Separator);
            // Under high contrast a disabled field stays fully opaque; otherwise it fades to 0.4.
            field.Opacity = field.IsEnabled || hc ? 1 : 0.4;

            if (field.Template.FindName("Underline", field) is Border underline)
            {
                // Hidden rather than Collapsed keeps the underline's layout slot, so showing it
                // does not reflow the field.
                underline.Visibility = focused ? Visibility.Visible : Visibility.Hidden;
            }
            if (field.Template.FindName("Placeholder", field) is TextBlock hint)
            {
                // Only a TextBox with empty text shows the hint; a PasswordBox never has a
                // Placeholder element, so this lookup yields nothing for it.
                hint.Visibility = field is TextBox { Text.Length: 0 } ? Visibility.Visible : Visibility.Hidden;
            }
        }
    }

    /// <summary>
    /// Builds a new sealed template on each call, because the placeholder text is fixed into the
    /// template itself.
    /// </summary>
    private static ControlTemplate FieldTemplate(bool password, string? placeholder)
    {
        var template = new ControlTemplate(password ? typeof(PasswordBox) : typeof(TextBox));

        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, KrLayout.Round(7));
        border.SetValue(Border.SnapsToDevicePixelsProperty, true);
        // Template bindings let the brush Sync assigns to the control's BorderBrush reach the
        // drawn border.
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));

        var content = new FrameworkElementFactory(typeof(Grid));

        if (!password && !string.IsNullOrEmpty(placeholder))
        {
            // The hint is added to the grid before the content host, so it is drawn beneath the
            // typed text.
            var hint = new FrameworkElementFactory(typeof(TextBlock), "Placeholder");
            hint.SetValue(TextBlock.TextProperty, placeholder);
            hint.SetValue(TextBlock.ForegroundProperty,
                KrTheme.IsHighContrast ? SystemColors.GrayTextBrush : KrColors.Brush(KrColor.Quaternary));
            hint.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // The hint uses the control's Padding as its margin so it lines up with where typed
            // text starts.
            hint.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
            hint.SetValue(UIElement.IsHitTestVisibleProperty, false);
            // Marked offscreen for UI Automation, so the hint text is kept apart from the field's
            // own name and value.
            hint.SetValue(AutomationProperties.IsOffscreenBehaviorProperty, IsOffscreenBehavior.Offscreen);
            content.AppendChild(hint);
        }

        // PART_ContentHost is the part name TextBox and PasswordBox look for to host their editing
        // surface; without it no text is shown.
        var host = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
        host.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
        host.SetValue(FrameworkElement.VerticalAlignmentProperty,
            new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
        // The host itself takes no focus, so keyboard focus stays on the field and
        // IsKeyboardFocusWithin tracks it.
        host.SetValue(UIElement.FocusableProperty, false);
        host.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty,
            new TemplateBindingExtension(ScrollViewer.VerticalScrollBarVisibilityProperty));
        host.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty,
            new TemplateBindingExtension(ScrollViewer.HorizontalScrollBarVisibilityProperty));
        content.AppendChild(host);

        var underline = new FrameworkElementFactory(typeof(Border), "Underline");
        underline.SetValue(FrameworkElement.HeightProperty, 2d);
        underline.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Bottom);
        // Only the bottom corners are rounded, matching the border's radius of 7, so the bar
        // follows the field's lower edge.
        underline.SetValue(Border.CornerRadiusProperty, new CornerRadius(0, 0, 7, 7));
        underline.SetValue(Border.BackgroundProperty, KrTheme.IsHighContrast
            ? SystemColors.HighlightBrush
            : KrColors.Brush(KrColor.Interactive));
        underline.SetValue(UIElement.VisibilityProperty, Visibility.Hidden);
        underline.SetValue(UIElement.IsHitTestVisibleProperty, false);
        content.AppendChild(underline);

        border.AppendChild(content);
        template.VisualTree = border;
        template.Seal();
        return template;
    }
}
