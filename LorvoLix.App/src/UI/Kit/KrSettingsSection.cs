/*
 * Stacks a semi-bold title, a rounded group and an optional footer, in that order. Rows go into an
 * inner panel inside the group's Border. Add puts a KrHairline between neighbouring rows, and Rows
 * filters those separators back out, so callers see only the rows they added.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using LorvoLix.Core.Design;

namespace LorvoLix.App.UI.Kit;

/// <summary>
/// A rounded group of related rows with a small heading above it and an optional footer: the group
/// has the grouped background, an 11 radius and 1px separators between rows. In High Contrast a
/// WindowText border frames the group.
/// </summary>
public class KrSettingsSection : StackPanel
{
    private readonly Border _group;
    /// <summary>
    /// Holds rows and separators interleaved: row, line, row, line, row.
    /// </summary>
    private readonly StackPanel _rows = new();

    public KrSettingsSection(string title, string? footer = null)
    {
        Title = KrType.Text(title, KrTextStyle.Body, KrColor.LabelPrimary, wrap: true);
        Title.FontWeight = FontWeights.SemiBold;

        Title.Margin = KrLayout.Edges(4, 0, 4, 8);
        // Marked as a heading so assistive tools can move from section to section.
        AutomationProperties.SetHeadingLevel(Title, AutomationHeadingLevel.Level2);
        Children.Add(Title);

        // The High Contrast border is WindowText, always.
        var highContrast = KrTheme.IsHighContrast;

        _group = new Border
        {
            Background = KrColors.Brush(KrColor.GroupedBackground),
            CornerRadius = KrLayout.Round(11),
            BorderBrush = highContrast ? SystemColors.WindowTextBrush : Brushes.Transparent,
            BorderThickness = new Thickness(highContrast ? 1 : 0),
            Child = _rows,
            SnapsToDevicePixels = true,
        };

        // Rows are clipped to the group's rounded corners.
        KrLayout.ClipToRoundedBounds(_rows, 11);
        Children.Add(_group);

        // A null or empty footer adds no child and leaves Footer null.
        if (!string.IsNullOrEmpty(footer))
        {
            Footer = KrType.Text(footer!, KrTextStyle.Callout, KrColor.LabelTertiary, wrap: true);

            // 8 between the group and its footer.
            Footer.Margin = KrLayout.Edges(4, 8, 4, 0);
            Children.Add(Footer);
        }
    }

    public TextBlock Title { get; }

    public TextBlock? Footer { get; }

    /// <summary>
    /// The rows the section holds, in order, without the separators between them.
    /// </summary>
    public IReadOnlyList<UIElement> Rows =>
        [.. _rows.Children.OfType<UIElement>().Where(child => child is not KrHairline)];

    /// <summary>
    /// Appends a row and, when it is not the first, the inset 1px separator above it.
    /// </summary>
    public T Add<T>(T row)
        where T : UIElement
    {
        ArgumentNullException.ThrowIfNull(row);

        // A separator is added only when something is already in the group, so three rows get two
        // separators and the first row never has one above it.
        if (_rows.Children.Count > 0)
        {
            _rows.Children.Add(new KrHairline());
        }

        _rows.Children.Add(row);
        return row;
    }

    /// <summary>
    /// One row separator in the separator tone, inset 16 on its leading side. It is decorative and
    /// takes no clicks.
    /// </summary>
    private sealed class KrHairline : Border
    {
        public KrHairline()
        {
            Height = 1;
            Background = KrColors.Brush(KrColor.Separator);
            Margin = KrLayout.Before(16);
            SnapsToDevicePixels = true;
            IsHitTestVisible = false;
        }

        protected override AutomationPeer OnCreateAutomationPeer() => new KrDecorativePeer(this);
    }
}
