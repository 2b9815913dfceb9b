/*
 * Builds one row of the player's pop-up menus as a Button whose content is two layers: a rounded
 * chrome holding the check, label and optional detail columns, and a separate focus ring above it.
 * The constructor assembles the visuals once and then calls Refresh, as do the property-change
 * override and the PreviewState setter, so all drawing goes through that one method. Refresh
 * settles on a single control state, then paints either system high-contrast colours or tinted
 * washes. A nested automation peer presents the row as a menu item and, on non-Action rows,
 * answers the toggle pattern.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;

namespace LorvoLix.App.UI.Player;

/// <summary>What the <c>⋯</c> menu shows.</summary>
public readonly record struct PlayerMoreState(string Balance, bool ReadingPaneEnabled, bool CanExportAudio, double Scale);

/// <summary>What the <c>⋯</c> menu does when a row is invoked.</summary>
public sealed record PlayerMoreActions(Action ToggleReadingPane, Action ExportAudio, Action<double> SetScale, Action OpenSettings);

/// <summary>One activatable row of the player's chrome menus.
/// <para>A checkmark slot, the label and a trailing detail column. The row is a <see cref="Button"/>;
/// a <see cref="PlayerMenuRowKind.Check"/> row also exposes the toggle pattern to automation.</para></summary>
public sealed class PlayerMenuRow : Button
{
    /// <summary>The row's label and, optionally, a dim detail at the trailing edge.
    /// <see cref="PlayerMenuRowKind.Check"/> makes this a toggle row, checked or not.</summary>
    public PlayerMenuRow(string label, PlayerMenuRowKind kind, bool isChecked = false, string? detail = null)
    {
        // Kind and IsChecked are get-only and set only here, so a row keeps the check value it was
        // built with for its whole life.
        Kind = kind;
        IsChecked = isChecked;

        // The checkmark slot: one column wide whether or not the row is checked, so the labels of
        // an unchecked row and a checked row line up with each other.
        _check = new KrGlyph("\ue73e", 12) { Width = 24, HorizontalAlignment = HorizontalAlignment.Left };
        // The glyph shows only for a Check row built checked; an Action row given isChecked true
        // still keeps it collapsed.
        _check.Visibility = kind == PlayerMenuRowKind.Check && isChecked ? Visibility.Visible : Visibility.Collapsed;
        _label = KrType.Text(label, KrTextStyle.Body, KrColor.TextPrimary);
        _label.VerticalAlignment = VerticalAlignment.Center;

        var content = new Grid();
        // Check | label | detail.
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The star column takes all leftover width, which pushes the detail column to the trailing
        // edge.
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.Children.Add(_check);
        Grid.SetColumn(_label, 1);
        content.Children.Add(_label);
        // With a null or empty detail, _detail stays null and the third column holds nothing, so
        // Refresh must null-check it.
        if (!string.IsNullOrEmpty(detail))
        {
            _detail = KrType.Text(detail, KrTextStyle.Toast, KrColor.TextSecondary);
            _detail.VerticalAlignment = VerticalAlignment.Center;
            _detail.Margin = KrLayout.Before(16);
            Grid.SetColumn(_detail, 2);
            content.Children.Add(_detail);
        }

        // The chrome sits inside a full-size layer, beside the focus ring — the ring is a separate
        // child, not a border on this one, because a border on the chrome would resize it by its own
        // thickness.
        _chrome = new Border
        {
            Child = content,
            CornerRadius = KrLayout.Round(7),
            MinHeight = 32,
            Padding = KrLayout.Edges(8, 0, 12, 0),
            SnapsToDevicePixels = true,
        };
        // The ring is added after the chrome, so it is drawn on top of the chrome's fill.
        _ring = KrFocus.Ring(7);
        var layers = new Grid();
        layers.Children.Add(_chrome);
        layers.Children.Add(_ring);
        Content = layers;
        Template = KrButton.ContentOnlyTemplate();
        // Clearing FocusVisualStyle removes WPF's default focus rectangle, leaving _ring as the
        // only focus mark.
        FocusVisualStyle = null;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // The detail is read after a comma, for example label "Speed" with detail "1.5×" gives
        // "Speed, 1.5×".
        AutomationProperties.SetName(this, string.IsNullOrEmpty(detail) ? label : $"{label}, {detail}");
        Refresh();
    }

    /// <summary>Which row kind this is.</summary>
    public PlayerMenuRowKind Kind { get; }

    /// <summary>The checked value the row was created with.</summary>
    public bool IsChecked { get; }

    /// <summary>Draws the row as if it had that state, for as long as it's set.</summary>
    public KrControlState? PreviewState
    {
        get => _previewState;
        // Each assignment redraws at once, and setting null returns the row to its live state.
        set { _previewState = value; Refresh(); }
    }

    /// <summary>Redraws on hover, press, enabled and keyboard-focus changes.</summary>
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Only these four properties change what Refresh draws; others pass through without a
        // redraw.
        if (e.Property == IsMouseOverProperty || e.Property == IsPressedProperty || e.Property == IsEnabledProperty || e.Property == IsKeyboardFocusedProperty)
        {
            Refresh();
        }
    }

    /// <summary>Draws the row from its current state: the chrome's fill, the foregrounds and the ring.</summary>
    private void Refresh()
    {
        if (_chrome is null)
        {
            return; // Property changes can arrive from the base constructor, before the fields are assigned.
        }

        // A preview overrides everything; otherwise disabled beats pressed beats hover, so a
        // disabled row under a pressed mouse still draws Disabled.
        var state = PreviewState
            ?? (!IsEnabled ? KrControlState.Disabled : IsPressed ? KrControlState.Pressed : IsMouseOver ? KrControlState.Hover : KrControlState.Rest);
        // A Focused preview forces the ring on and any other preview hides it even with real
        // focus; with no preview, KrFocus.ShowsRing decides.
        _ring.Visibility = PreviewState == KrControlState.Focused || (PreviewState is null && KrFocus.ShowsRing(this)) ? Visibility.Visible : Visibility.Collapsed;
        // Focused never comes from live input, and a Focused preview is not highlighted, so it
        // draws as rest plus the ring.
        var highlighted = state is KrControlState.Hover or KrControlState.Pressed;

        if (KrTheme.IsHighContrast)
        {
            // At rest the row reads as text over the frame with no plate of its own; a hovered or
            // pressed row takes the highlight colours.
            Opacity = 1;
            _chrome.Background = highlighted ? SystemColors.HighlightBrush : Brushes.Transparent;
            var ink = state == KrControlState.Disabled ? SystemColors.GrayTextBrush
                : highlighted ? SystemColors.HighlightTextBrush : SystemColors.WindowTextBrush;
            _label.Foreground = ink;
            _check.Foreground = KrTheme.IsHighContrast ? ink : KrColors.Brush(KrColor.Accent);
            if (_detail is not null)
            {
                // The detail takes the label's brush here instead of a dimmer secondary one.
                _detail.Foreground = ink;
            }
            // Returning keeps the tinted washes and theme brushes below from overwriting the
            // system colours.
            return;
        }

        // 0.07 the hover wash, 0.12 the pressed wash.
        _chrome.Background = state == KrControlState.Pressed ? KrColors.Tint(KrColor.TextPrimary, 0.12)
            : state == KrControlState.Hover ? KrColors.Tint(KrColor.TextPrimary, 0.07)
            : Brushes.Transparent;

        // Foregrounds by role: the label in the primary text colour, the check in the accent.
        // A disabled row dims as a whole.
        Opacity = state == KrControlState.Disabled ? 0.4 : 1;
        // Foregrounds are reassigned on every refresh even though state doesn't change them, so a
        // row last drawn with system brushes gets its theme brushes back.
        _label.Foreground = KrColors.Brush(KrColor.TextPrimary);
        _check.Foreground = KrColors.Brush(KrColor.Accent);
        if (_detail is not null)
        {
            _detail.Foreground = KrColors.Brush(KrColor.TextSecondary);
        }
    }

    /// <summary>Wraps the native <see cref="ButtonAutomationPeer"/> and adds the toggle pattern a
    /// <see cref="PlayerMenuRowKind.Check"/> row needs to announce its value.</summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new RowPeer(this);

    private readonly Border _chrome;
    private readonly Border _ring;
    private readonly KrGlyph _check;
    private readonly TextBlock _label;
    /// <summary>
    /// Null when the row was built without a detail.
    /// </summary>
    private readonly TextBlock? _detail;

    /// <summary>
    /// Null means the row draws from its live mouse, press and enabled state.
    /// </summary>
    private KrControlState? _previewState;

    /// <summary>The row's automation face: a menu item, with the toggle pattern on a
    /// <see cref="PlayerMenuRowKind.Check"/> row.</summary>
    private sealed class RowPeer(PlayerMenuRow owner) : ButtonAutomationPeer(owner), IToggleProvider
    {
        /// <summary>
        /// Screen readers announce the row as a menu item, not as a button.
        /// </summary>
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.MenuItem;

        protected override string GetClassNameCore() => nameof(PlayerMenuRow);

        // The row's parts are not exposed as automation elements of their own.
        protected override List<AutomationPeer>? GetChildrenCore() => null;

        /// <summary>
        /// Only non-Action rows answer the toggle pattern; every other request goes to the base
        /// button peer.
        /// </summary>
        public override object? GetPattern(PatternInterface patternInterface)
            => patternInterface == PatternInterface.Toggle && owner.Kind != PlayerMenuRowKind.Action ? this : base.GetPattern(patternInterface);

        /// <summary>
        /// Reports the value fixed at construction, so the announced state changes only when the
        /// row is rebuilt.
        /// </summary>
        public ToggleState ToggleState => owner.IsChecked ? ToggleState.On : ToggleState.Off;

        public void Toggle()
        {
            // A disabled row ignores Toggle; an enabled one raises its Click as a real click
            // would, leaving the state change to the click handler.
            if (owner.IsEnabled)
            {
                owner.OnClick();
            }
        }
    }
}

/// <summary>A <see cref="PlayerMenuRow"/>'s kind.</summary>
public enum PlayerMenuRowKind
{
    /// <summary>A row that does something when invoked.</summary>
    Action,

    /// <summary>A toggle row, announced to assistive technology through the toggle pattern and its
    /// checked state.</summary>
    Check,

    /// <summary>A row picked from several, such as a voice or a player size: marked and announced
    /// as a checked row when it is the chosen one.</summary>
    Choice = Check,
}
