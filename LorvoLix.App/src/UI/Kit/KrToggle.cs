/*
 * A labelled on/off switch built on ToggleButton. The constructor puts a label column beside a
 * fixed 40 by 20 track that holds a sliding knob, lays a focus ring over the track, and then
 * paints once. Every visual decision lives in Refresh, which the constructor, the PreviewState
 * setter and OnPropertyChanged all call. Refresh derives one KrControlState from a preview
 * override or from the live enabled, pressed and hover flags, then repaints knob size, position
 * and all colours from it. Only an IsChecked change makes the knob glide. Pointer, press, focus
 * and enabled changes jump it into place. OnToggle raises Toggled after the base has flipped the
 * state.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;

namespace LorvoLix.App.UI.Kit;

/// <summary>A labelled on/off switch. The WPF mirror of SwiftUI's `KrToggle`. No hand-rolled switch: the native `System.Windows.Controls.Primitives.ToggleButton` is the control.</summary>
/// <remarks>
/// <para><b>Composition.</b> The toggle is a `ToggleButton` so WPF's commandless enabled/pressed/hover state comes from the primitive, not from a private `Pressed` property or an `IsPressed := true` the system might not deliver. It draws no chrome of its own — a neighbouring card owns the surface, exactly as the product treats "a switch with no card beside it" as a defect. `Template` is set to `KrButton.ContentOnlyTemplate()` so the primitive gets a keyboard-focus region and a hover/pressed dispatch, but contributes nothing visually.</para>
/// <para><b>Motion.</b> The knob glides with the <c>standardDecel</c> curve when the on/off state changes; preview and pointer-state refreshes jump straight to the final position. What animates is the compositor-friendly <c>TranslateTransform</c>, never a colour.</para>
/// <para><b>High contrast.</b> On / off is never colour alone: the knob (the movement itself) and the Windows Highlight outline both carry the state, so both states stay distinguishable with every custom colour removed.</para>
/// </remarks>
public class KrToggle : ToggleButton
{
    // Track geometry. Named constants rather than a duplicated Krest token, so there is no second spacing backbone and no second color vocabulary.
    private const double TrackWidth = 40, TrackHeight = 20;
    private readonly TextBlock _title;
    private readonly TextBlock? _subtitle;
    private readonly Border _track;
    private readonly Border _knob;
    /// <summary>
    /// Shared with the knob as its RenderTransform, so Refresh moves the knob by changing X alone,
    /// with no relayout of the track.
    /// </summary>
    private readonly TranslateTransform _slide;
    /// <summary>
    /// Overlaid on the track in the same grid cell and shown or collapsed by every Refresh.
    /// </summary>
    private readonly Border _ring;
    /// <summary>
    /// When not null, this replaces the state read from the live flags, and the ring then shows
    /// only if the value is Focused.
    /// </summary>
    private KrControlState? _previewState;
    /// <summary>
    /// Stays false until every part exists, so property changes raised while the object is being
    /// built, such as IsChecked = isOn, cannot reach Refresh early; the constructor's last call
    /// does the first paint.
    /// </summary>
    private bool _built;

    /// <summary>The on/off state.</summary>
    public bool IsOn { get => IsChecked == true; set => IsChecked = value; }

    /// <summary>Previews a state for the testability hook; `null` reads the framework's own state. Never opens a surface.</summary>
    public KrControlState? PreviewState { get => _previewState; set { _previewState = value; Refresh(animate: false); } }

    /// <summary>Fires once per committed tap, with the new state. Not fired by `PreviewState`.</summary>
    public event System.EventHandler<bool>? Toggled;

    /// <summary>Creates a toggle with a title, an optional one-line caption, and its initial state.</summary>
    /// <param name="title">The control's name, the accessible name, and the leading column's first line.</param>
    /// <param name="isOn">The toggle's initial state.</param>
    /// <param name="subtitle">A one-line caption under the title, or `null` for a titles-only switch.</param>
    /// <param name="asRow">When `true`, pads the toggle to the kit's standard 48 pt setting row.</param>
    public KrToggle(string title, bool isOn = false, string? subtitle = null, bool asRow = false)
    {
        // Created first because the knob's initializer below takes it as its RenderTransform.
        _slide = new TranslateTransform();

        // The name is wrapped, not clipped: a long setting title must be readable in full at AX4, never truncated or overlapping the switch.
        _title = KrType.Text(title, KrTextStyle.Body, KrColor.TextPrimary);
        var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        labels.Children.Add(_title);
        // A null or empty caption leaves _subtitle null, and Refresh checks for that before
        // recolouring it.
        if (!string.IsNullOrEmpty(subtitle))
        {
            _subtitle = KrType.Text(subtitle, KrTextStyle.Caption, KrColor.TextSecondary);
            _subtitle.Margin = KrLayout.Above(2);
            labels.Children.Add(_subtitle);
        }

        _knob = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = _slide,
            SnapsToDevicePixels = true
        };

        // WHY: See the type remark. A ring-less track body so KrFocus.Ring sits on top of it rather than inside a chrome border.
        _track = new Border
        {
            Width = TrackWidth,
            Height = TrackHeight,
            CornerRadius = KrLayout.Pill(TrackHeight),
            BorderThickness = new Thickness(1),
            Child = _knob,
            SnapsToDevicePixels = true
        };

        // The same Krest primitive a chrome control wraps its own chrome in: an outer rounded rect drawn *outside* the element's bounds, so the ring never enters the track.
        _ring = KrFocus.Ring(KrRadius.Pill(TrackHeight));

        // Fixed to the track's size, so the ring's negative margin spills outside the switch
        // instead of enlarging the grid.
        var switchBody = new Grid { VerticalAlignment = VerticalAlignment.Center, Width = TrackWidth, Height = TrackHeight };
        switchBody.Children.Add(_track);
        // Added after the track so the ring paints on top of it.
        switchBody.Children.Add(_ring);

        // The touch target is as much of the row as the toggle claims — a whole labelled row, not the 20 pt track.
        Content = new Border
        {
            Background = Brushes.Transparent,
            Padding = asRow ? KrLayout.Pad(16, 12) : new Thickness(0),
            MinHeight = asRow ? 48 : 0,
            Child = KrLayout.Row(labels, switchBody, 12)
        };

        // Only the content built above is drawn, while the primitive still supplies keyboard
        // focus, hover and press.
        Template = KrButton.ContentOnlyTemplate();
        FocusVisualStyle = null; // the Krest ring above is the focus indicator; the platform's dotted visual must not appear on top of it
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // _built is still false here, so this raises no Refresh; the explicit Refresh below places
        // the knob without animation, so a switch that starts on does not slide in.
        IsChecked = isOn;
        AutomationProperties.SetName(this, title);
        // The caption becomes the help text exposed after the name; a titles-only switch sets
        // none.
        if (!string.IsNullOrEmpty(subtitle)) AutomationProperties.SetHelpText(this, subtitle);
        _built = true;
        Refresh(animate: false);
    }

    /// <summary>Fires the `Toggled` event. Not fired by `PreviewState`.</summary>
    protected override void OnToggle()
    {
        // The base flips IsChecked first, which reaches OnPropertyChanged and starts the glide;
        // Toggled then reports the new value. Assigning IsOn or IsChecked from code does not pass
        // through here, so it never raises Toggled.
        base.OnToggle();
        Toggled?.Invoke(this, IsOn);
    }

    /// <summary>
    /// Invoked when a property changes on the `dependency object`.
    /// </summary>
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Guards against changes raised before the constructor has finished building the parts.
        if (!_built) return;
        // The only change that animates: the knob glides to the other end of the track.
        if (ReferenceEquals(e.Property, IsCheckedProperty))
        {
            Refresh(animate: true);
        }
        // The framework's own state must reach the drawing: ButtonBase.IsPressed changing is exactly how a real pointer/keyboard press is reconciled into the component.
        else if (ReferenceEquals(e.Property, IsMouseOverProperty) || ReferenceEquals(e.Property, IsPressedProperty)
              || ReferenceEquals(e.Property, IsEnabledProperty) || ReferenceEquals(e.Property, IsKeyboardFocusedProperty))
        {
            // These changes repaint in place; keyboard focus matters only for the ring's
            // visibility.
            Refresh(animate: false);
        }
    }

    /// <summary>
    /// Creates AutomationPeer.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new KrTogglePeer(this);

    /// <summary>
    /// Precedence: a preview value wins; otherwise disabled beats pressed, pressed beats hover, and
    /// hover beats normal. The live flags never yield Focused, which only the ring reads.
    /// </summary>
    private KrControlState State => _previewState ?? (IsEnabled ? (IsPressed ? KrControlState.Pressed : IsMouseOver ? KrControlState.Hover : KrControlState.Normal) : KrControlState.Disabled);

    private void Refresh(bool animate)
    {
        var state = State;
        var on = IsOn;

        // A Focused preview forces the ring on and any other preview value hides it; with no
        // preview the ring follows KrFocus.ShowsRing.
        _ring.Visibility = (_previewState == KrControlState.Focused || _previewState == null && KrFocus.ShowsRing(this)) ? Visibility.Visible : Visibility.Collapsed;

        // The knob grows under the pointer and stretches on press, the indicator's own press motion.
        var diameter = state is KrControlState.Hover or KrControlState.Pressed ? 14.0 : 12.0;
        // When pressed, the knob stretches to 17 wide while staying 14 high; in every other state
        // its width equals its height.
        var onWidth = state == KrControlState.Pressed ? 17.0 : diameter;
        _knob.Width = onWidth;
        _knob.Height = diameter;
        _knob.CornerRadius = KrLayout.Pill(diameter);

        // The knob's horizontal offset, in layout pixels, from the track's left edge. Both states use the same horizontal inset; the ON knob is just as wide under the pressed scale.
        var inset = (TrackHeight - diameter) / 2 - 1; // the track's 1 pt border
        // At rest the diameter is 12, so inset = (20 − 12) / 2 − 1 = 3. Off sits at X 3 and on
        // sits at 40 − 2 − 3 − 12 = 23, which leaves 3 on each side inside the 1 pt border. When
        // pressed, the diameter is 14, the width 17 and the inset 2, so on sits at 40 − 2 − 2 − 17
        // = 19.
        var offset = on ? TrackWidth - 2 - inset - onWidth : inset;
        if (animate)
        {
            // Reached only from an IsChecked change; KrMotion.Animate drives X toward the new
            // offset.
            KrMotion.Animate(_slide, TranslateTransform.XProperty, offset, KrMotionCurve.StandardDecel);
        }
        else
        {
            // A running or finished animation would keep overriding the base value of X, so it is
            // removed before X is assigned.
            _slide.BeginAnimation(TranslateTransform.XProperty, null);
            _slide.X = offset;
        }

        var disabled = state == KrControlState.Disabled;
        // Uses only system brushes, so on and off read through the Highlight fill, the outline and
        // the knob position.
        if (KrTheme.IsHighContrast)
        {
            // WHY: Forced colours decide their own drawing. Custom alpha has no meaning there — a 0.4 dim can push text below the contrast floor against SystemColors.Window.
            Opacity = 1;
            var ink = disabled ? SystemColors.GrayTextBrush : (Brush)SystemColors.WindowTextBrush;
            _title.Foreground = ink;
            if (_subtitle is not null) _subtitle.Foreground = ink;
            // The Highlight fill is shown only when the switch is on and enabled; a disabled
            // switch that is on shows its state through the knob position alone.
            _track.Background = on && !disabled ? SystemColors.HighlightBrush : SystemColors.WindowBrush;
            // Border colour: GrayText when disabled, Highlight when on or hovered, WindowText
            // otherwise.
            _track.BorderBrush = disabled ? SystemColors.GrayTextBrush
                : on ? SystemColors.HighlightBrush
                : state == KrControlState.Hover ? SystemColors.HighlightBrush : SystemColors.WindowTextBrush;
            // The knob is GrayText when disabled, HighlightText over the Highlight fill when on,
            // and WindowText when off.
            _knob.Background = disabled ? SystemColors.GrayTextBrush : on ? SystemColors.HighlightTextBrush : SystemColors.WindowTextBrush;
        }
        else
        {
            // Dims the whole control, labels included, to 40 percent while disabled.
            Opacity = disabled ? 0.4 : 1;
            // Foregrounds are reset on every pass, so a switch leaving high contrast drops the
            // system brushes the other branch set.
            _title.Foreground = KrColors.Brush(KrColor.TextPrimary);
            if (_subtitle is not null) _subtitle.Foreground = KrColors.Brush(KrColor.TextSecondary);
            if (on)
            {
                // The accent fill lightens with interaction: 1 at rest, 0.9 on hover, 0.8 when
                // pressed.
                var fill = state == KrControlState.Pressed ? 0.8 : state == KrControlState.Hover ? 0.9 : 1;
                _track.Background = KrColors.Tint(KrColor.Accent, fill);
                // A transparent border, so the on track shows no outline beyond its fill.
                _track.BorderBrush = Brushes.Transparent;
                _knob.Background = KrColors.Brush(KrColor.TextOnAccent);
            }
            else
            {
                // Off keeps a stroked knob over a geometry-free body: the track fill washes out in dark appearance, exactly as the theme's separator washes out against a dark surface.
                _track.Background = state switch
                {
                    KrControlState.Hover => KrColors.Tint(KrColor.TextPrimary, 0.06),
                    KrControlState.Pressed => KrColors.Tint(KrColor.TextPrimary, 0.12),
                    _ => Brushes.Transparent
                };
                // When off, the border and the knob share TextSecondary; the track body is tinted
                // only on hover (0.06) or press (0.12).
                _track.BorderBrush = KrColors.Brush(KrColor.TextSecondary);
                _knob.Background = KrColors.Brush(KrColor.TextSecondary);
            }
        }
    }

    /// <summary>
    /// Keeps ToggleButton's automation behaviour, including its toggle pattern, but reports a
    /// localized "toggle switch" control type and KrToggle as the class name.
    /// </summary>
    private sealed class KrTogglePeer(KrToggle owner) : ToggleButtonAutomationPeer(owner)
    {
        protected override string GetLocalizedControlTypeCore() => Loc.L("toggle switch");
        protected override string GetClassNameCore() => nameof(KrToggle);
    }
}
