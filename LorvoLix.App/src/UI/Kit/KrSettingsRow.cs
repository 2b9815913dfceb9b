/*
 * Builds the rows that go inside a settings section. KrSettingsRow places an optional icon tile
 * and the labels on the leading side and an optional trailing element on the other, joined by
 * KrLayout.Row. KrSettingsLinkRow is a Button whose content is a KrSettingsRow with a chevron in
 * the trailing column and a focus ring laid over it. Its Refresh method works out one control
 * state from the live properties or a pinned preview and repaints the row from that state.
 * KrSettingsIcon supplies the tile that both row types use.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using LorvoLix.Core.Design;

namespace LorvoLix.App.UI.Kit;

/// <summary>
/// One settings row: at least 48 high, a title on the leading edge with an optional subtitle below
/// it, an optional leading icon tile and an optional trailing element. The separators between rows
/// belong to the section, not to the row, so a lone row carries no line of its own.
/// </summary>
public class KrSettingsRow : Border
{
    public KrSettingsRow(string title, string? subtitle = null, UIElement? trailing = null, string? glyph = null)
    {
        var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

        TitleBlock = KrType.Text(title, KrTextStyle.Body, KrColor.LabelPrimary, wrap: true);
        labels.Children.Add(TitleBlock);

        // A null or empty subtitle leaves SubtitleBlock null and adds nothing below the title.
        if (!string.IsNullOrEmpty(subtitle))
        {
            SubtitleBlock = KrType.Text(subtitle!, KrTextStyle.Callout, KrColor.LabelTertiary, wrap: true);
            SubtitleBlock.Margin = KrLayout.Above(2);
            labels.Children.Add(SubtitleBlock);
        }

        // The leading icon tile, 12 away from the labels; the tile's geometry lives in
        // KrSettingsIcon so every row draws it the same way.
        UIElement content = labels;

        // Without a glyph the labels are the whole content. With one, the tile is docked to the
        // leading edge and the labels, added last, fill the rest of the DockPanel.
        if (glyph is not null)
        {
            var tile = KrSettingsIcon.Tile(glyph);
            DockPanel.SetDock(tile, Dock.Left);
            tile.Margin = KrLayout.After(12);

            var face = new DockPanel();
            face.Children.Add(tile);
            face.Children.Add(labels);
            content = face;
        }

        // The trailing element keeps its own name when it has one; when a control has neither a
        // name nor a label, the row's title labels it.
        if (trailing is FrameworkElement framed)
        {
            // The trailing element sits on the row's middle, like the labels.
            framed.VerticalAlignment = VerticalAlignment.Center;

            // Only a Control with neither a name nor LabeledBy is changed. A non-Control element
            // is only centred.
            if (framed is Control control &&
                string.IsNullOrEmpty(AutomationProperties.GetName(control)) &&
                AutomationProperties.GetLabeledBy(control) is null)
            {
                AutomationProperties.SetLabeledBy(control, TitleBlock);
            }
        }

        Trailing = trailing;
        Padding = KrLayout.Pad(16, 12);
        MinHeight = 48;

        // A transparent background still hit-tests, so the empty stretch between label and control
        // takes the click.
        Background = Brushes.Transparent;

        Child = KrLayout.Row(content, trailing, 16);
    }

    /// <summary>
    /// The row's title as drawn.
    /// </summary>
    public TextBlock TitleBlock { get; }

    /// <summary>
    /// The row's subtitle as drawn, if it has one.
    /// </summary>
    public TextBlock? SubtitleBlock { get; }

    /// <summary>
    /// The trailing element itself, so a test can ask it for its state.
    /// </summary>
    public UIElement? Trailing { get; }
}

/// <summary>
/// A settings row that opens something: a trailing chevron, and the whole row is the press target
/// rather than the chevron alone. Its face is a <see cref="KrSettingsRow" />.
///
/// Its control states are normal, hover, pressed, focused and disabled. <see cref="PreviewState" />
/// pins one of them for snapshot capture.
/// </summary>
public class KrSettingsLinkRow : Button
{
    private readonly Border _chrome;
    private readonly Border _ring;
    private readonly KrGlyph _chevron;
    private KrControlState? _previewState;

    public KrSettingsLinkRow(string title, string? subtitle = null, string? glyph = null)
    {
        // The face is built with no trailing element, so the chevron can go into its trailing
        // column below.
        var face = new KrSettingsRow(title, subtitle, null, glyph);

        // The chevron goes into the row's trailing column, 12 from the labels.
        _chevron = new KrGlyph(KrIcons.ChevronForward, 12, KrColors.Brush(KrColor.LabelTertiary))
        {
            Margin = KrLayout.Before(12),
        };

        // The chevron is added only when the row's child is a Grid, which depends on what
        // KrLayout.Row builds. Otherwise the row has no chevron.
        if (face.Child is Grid grid)
        {
            Grid.SetColumn(_chevron, 1);
            grid.Children.Add(_chevron);
        }

        // Refresh paints this row's Background and label colours to show the control state.
        _chrome = face;

        // The ring shares the grid cell with the row and is drawn on top. Its margin of 2 keeps it
        // inside the row's edges.
        _ring = KrFocus.Ring(0);
        _ring.Margin = new Thickness(2);
        _ring.CornerRadius = KrLayout.Round(7);

        var content = new Grid();
        content.Children.Add(_chrome);
        content.Children.Add(_ring);
        Content = content;
        Template = KrButton.ContentOnlyTemplate();

        // The row draws its own focus ring.
        FocusVisualStyle = null;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;

        // The title becomes the button's name and the subtitle its help text, because the content
        // is a visual tree rather than plain text.
        AutomationProperties.SetName(this, title);
        if (!string.IsNullOrEmpty(subtitle))
        {
            AutomationProperties.SetHelpText(this, subtitle);
        }

        Refresh();
    }

    /// <summary>
    /// Pins the drawn control-state for snapshot capture; null restores the live tracking.
    /// </summary>
    public KrControlState? PreviewState
    {
        get => _previewState;
        set
        {
            // Setting the value repaints at once, whether it pins a state or returns to live
            // tracking.
            _previewState = value;
            Refresh();
        }
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);

        // Only these four properties change the drawn state. Other property changes skip Refresh.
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
        // Property changes can reach Refresh before the constructor has assigned the row.
        if (_chrome is null)
        {
            return;
        }

        // A pinned state wins. Otherwise disabled comes first, then pressed over hover over
        // normal. For example, an enabled button that is pressed with the mouse over it gives
        // Pressed. Focused is never chosen live: the ring below shows focus.
        var state = _previewState ??
            (IsEnabled
                ? (IsPressed ? KrControlState.Pressed : IsMouseOver ? KrControlState.Hover : KrControlState.Normal)
                : KrControlState.Disabled);

        // Pinning any state other than Focused hides the ring. Hidden rather than Collapsed keeps
        // the ring's layout space.
        _ring.Visibility = _previewState == KrControlState.Focused || (_previewState is null && KrFocus.ShowsRing(this))
            ? Visibility.Visible
            : Visibility.Hidden;

        // A disabled row fades to 0.4, except in High Contrast.
        Opacity = state == KrControlState.Disabled && !KrTheme.IsHighContrast ? 0.4 : 1;

        if (KrTheme.IsHighContrast)
        {
            // Hover and pressed take the system highlight fill and text colours, and disabled
            // takes GrayText. The early return skips the tinted fills below.
            var systemInverted = state is KrControlState.Hover or KrControlState.Pressed;
            _chrome.Background = systemInverted ? SystemColors.HighlightBrush : Brushes.Transparent;
            var tone = state == KrControlState.Disabled
                ? SystemColors.GrayTextBrush
                : systemInverted ? SystemColors.HighlightTextBrush : SystemColors.WindowTextBrush;
            if (_chrome is KrSettingsRow row)
            {
                row.TitleBlock.Foreground = tone;
                if (row.SubtitleBlock is not null)
                {
                    row.SubtitleBlock.Foreground = tone;
                }
            }

            _chevron.Foreground = tone;
            return;
        }

        // The hover and pressed fills are the primary label colour at 4% and 8%.
        _chrome.Background = state switch
        {
            KrControlState.Hover => KrColors.Tint(KrColor.LabelPrimary, 0.04),
            KrControlState.Pressed => KrColors.Tint(KrColor.LabelPrimary, 0.08),
            _ => Brushes.Transparent,
        };
    }
}

/// <summary>
/// The leading icon tile of a settings row, shared by every row so the geometry cannot drift.
/// </summary>
public static class KrSettingsIcon
{
    /// <summary>
    /// High Contrast is checked on every call, so each new tile follows the current theme.
    /// </summary>
    public static Border Tile(string glyph) => new()
    {
        Width = 32,
        Height = 32,
        CornerRadius = KrLayout.Round(7),

        // A faint fill behind the glyph, none in High Contrast.
        Background = KrTheme.IsHighContrast ? Brushes.Transparent : KrColors.Brush(KrColor.FillQuaternary),
        Child = new KrGlyph(glyph, 16, KrColors.Brush(KrColor.LabelPrimary)),
        VerticalAlignment = VerticalAlignment.Center,
    };
}
