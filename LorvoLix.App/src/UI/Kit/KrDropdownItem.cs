/*
 * Draws one dropdown entry as a menu row: a rounded border holding a fixed-width tick column and
 * the label, shown through a template that presents only the content. The entry holds its value,
 * and its label feeds type-ahead and the screen-reader name. Refresh repaints the background, the
 * label and the tick whenever highlight, selection or enabled state changes.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using LorvoLix.Core.Design;

namespace LorvoLix.App.UI.Kit;

/// <summary>
/// One entry of a `KrDropdown`, drawn as a menu row rather than the item's own system chrome:
/// a rounded row with the label and a tick before the entry that is chosen.
/// </summary>
public class KrDropdownItem : ComboBoxItem
{
    readonly Border _chrome;
    readonly KrGlyph _check;
    readonly TextBlock _label;

    public KrDropdownItem(string label, object? value)
    {
        Value = value;
        _label = KrType.Text(label, KrTextStyle.Body, KrColor.High, false);
        _label.VerticalAlignment = VerticalAlignment.Center;
        // The tick column is always 16 px wide, so labels line up whether their entry is ticked or
        // not.
        _check = new KrGlyph("\uE73E", 12d, null) { Width = 16d, Margin = KrLayout.After(8d) };
        var row = new DockPanel();
        DockPanel.SetDock(_check, Dock.Left);
        row.Children.Add(_check);
        row.Children.Add(_label);
        _chrome = new Border { CornerRadius = KrLayout.Round(7d), Padding = KrLayout.Pad(8d, 8d), MinHeight = 32d, Child = row };
        Content = _chrome;
        // Replaces the ComboBoxItem's own template with one that draws only the content.
        Template = KrButton.ContentOnlyTemplate();
        FocusVisualStyle = null;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // notr: the text the trigger shows and type-ahead matches against.
        TextSearch.SetText(this, label);
        AutomationProperties.SetName(this, label);
        // Paints the row once every field is assigned.
        Refresh();
    }

    /// <summary>The token the caller dispatches on.</summary>
    public object? Value { get; }

    /// <summary>The text shown for the entry.</summary>
    public string Label => _label.Text;

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (ReferenceEquals(e.Property, IsHighlightedProperty) ||
            ReferenceEquals(e.Property, IsSelectedProperty) ||
            ReferenceEquals(e.Property, IsEnabledProperty)) Refresh();
    }

    void Refresh()
    {
        // notr: property changes arrive before the constructor has built the row.
        if (_chrome is null) return;

        // Hidden rather than Collapsed keeps the tick's 16 px column in place.
        _check.Visibility = IsSelected ? Visibility.Visible : Visibility.Hidden;

        if (KrTheme.IsHighContrast)
        {
            _chrome.Background = IsHighlighted ? SystemColors.HighlightBrush : Brushes.Transparent;
            var text = !IsEnabled ? SystemColors.GrayTextBrush : IsHighlighted ? SystemColors.HighlightTextBrush : SystemColors.WindowTextBrush;
            _label.Foreground = text;
            _check.Foreground = text;
            return;
        }

        _chrome.Background = IsHighlighted ? KrColors.Tint(KrColor.High, 0.07) : Brushes.Transparent;
        _label.Foreground = KrColors.Brush(IsEnabled ? KrColor.High : KrColor.Low);
        // Outside high contrast, the tick's colour does not depend on highlight or enabled state.
        _check.Foreground = KrColors.Brush(KrColor.CodeBlock);
    }
}
