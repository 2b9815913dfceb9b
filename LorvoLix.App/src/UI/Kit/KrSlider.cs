/*
 * Renders a slider from a minimal template whose Track gets its repeat buttons and thumb in code:
 * the decrease button carries the fill border and the increase button the plain track border, so
 * the fill ends at the thumb. Refresh restyles the track, fill and thumb parts from the derived
 * state; it runs on enablement, focus and hover changes, on thumb enter, leave and drag events,
 * and when PreviewState is set. Every value change asks the custom automation peer for its name,
 * which appends the spoken value, and raises a name-changed event when that text differs, so
 * screen readers hear the new value.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LorvoLix.Core.Design;

namespace LorvoLix.App.UI.Kit;

/// <summary>
/// Slider with a thin translucent track, a fill up to the thumb, and a
/// circular thumb whose accent centre grows on hover and shrinks while
/// dragged. Keyboard stepping, Home/End, and mouse jump are native
/// (Slider + Track + RepeatButton).
/// </summary>
public partial class KrSlider : Slider
{
    public const double ThumbSize = 20;

    private readonly Border _track;
    private readonly Border _fill;
    private Ellipse? _thumbFace;
    private Ellipse? _thumbCentre;
    private Border? _ring;
    private Thumb? _thumb;
    private bool _built;
    private KrControlState? _previewState;
    /// <summary>
    /// Last name raised to automation; a new name equal to it is not raised again.
    /// </summary>
    private string _lastSpokenName = string.Empty;

    /// <summary>
    /// Maps the current value to the text the accessible peer announces.
    /// Falls back to the current-culture decimal of <see cref="RangeBase.Value"/>.
    /// </summary>
    public Func<double, string>? SpokenValue { get; set; }

    public KrSlider(string accessibleName, double minimum = 0,
        double maximum = 1.0, double value = 0)
    {
        // Track and fill are created once and moved into the repeat buttons each time the template
        // is applied.
        _track = new Border
        {
            Height = 4,
            VerticalAlignment = VerticalAlignment.Center,
            SnapsToDevicePixels = true,
        };
        _fill = new Border
        {
            Height = 4,
            VerticalAlignment = VerticalAlignment.Center,
            SnapsToDevicePixels = true,
        };

        AutomationProperties.SetName(this, accessibleName);
        Minimum = minimum;
        Maximum = maximum;
        // Value is set before the ValueChanged handler is attached, so the starting value is not
        // announced.
        Value = value;
        // Template caps the visible track and thumb; this is the hit height
        // a pointer gets.
        MinHeight = 32;
        FocusVisualStyle = null;
        IsMoveToPointEnabled = true; // direct manipulation: click travels there
        Template = SliderTemplate();
        ValueChanged += (_, _) => AnnounceValue();

        // Until this flag is set, Refresh returns at once for any property change raised during
        // construction.
        _built = true;
        Refresh();
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Without a PART_Track there is nothing to wire and the thumb parts stay null; Refresh
        // skips null parts.
        if (GetTemplateChild("PART_Track") is not Track track)
        {
            return;
        }

        track.DecreaseRepeatButton = TrackButton(Slider.DecreaseLarge, _fill);
        track.IncreaseRepeatButton = TrackButton(Slider.IncreaseLarge, null);
        // The thumb is not focusable, so keyboard focus, and with it the ring decision, stays on
        // the slider itself.
        _thumb = new Thumb
        {
            Width = ThumbSize,
            Height = ThumbSize,
            Focusable = false,
            Template = ThumbTemplate(),
        };
        track.Thumb = _thumb;

        // Applying the thumb's template now creates its named parts, so the FindName lookups below
        // can return them instead of null.
        _thumb.ApplyTemplate();
        _thumbFace = _thumb.Template!.FindName("Face", _thumb) as Ellipse;
        _thumbCentre = _thumb.Template!.FindName("Centre", _thumb) as Ellipse;
        _ring = _thumb.Template!.FindName("Ring", _thumb) as Border;

        // Thumb hover and drag are what produce Hover and Pressed, so each of these events re-runs
        // Refresh.
        _thumb.MouseEnter += (_, _) => Refresh();
        _thumb.MouseLeave += (_, _) => Refresh();
        _thumb.DragStarted += (_, _) => Refresh();
        _thumb.DragCompleted += (_, _) => Refresh();
        Refresh();
    }

    public KrControlState? PreviewState
    {
        get => _previewState;
        set
        {
            _previewState = value;
            Refresh();
        }
    }

    /// <summary>
    /// The value text the accessible peer appends to the slider's name.
    /// </summary>
    public string SpokenText
    {
        get
        {
            // Without a mapping the value gets at most two decimals in the current culture: 0.3333
            // becomes 0.33, and 0.5 in a comma-decimal culture becomes 0,5.
            return SpokenValue?.Invoke(Value) ?? Value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        }
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == IsEnabledProperty
            || e.Property == IsKeyboardFocusedProperty
            || e.Property == IsMouseOverProperty)
        {
            Refresh();
        }
    }

    protected override AutomationPeer OnCreateAutomationPeer() =>
        new KrSliderPeer(this);

    private sealed partial class KrSliderPeer : SliderAutomationPeer
    {
        private KrSlider _slider;

        public KrSliderPeer(KrSlider slider) : base(slider) => _slider = slider;

        public string CurrentName() => GetNameCore();

        protected override string GetNameCore()
        {
            string name = base.GetNameCore();
            string spoken = _slider.SpokenText;
            // The spoken value is appended to the accessible name: name Volume and value 0.5 give
            // "Volume, 0.5"; with no name, only the value is returned.
            return string.IsNullOrEmpty(name) ? spoken : $"{name}, {spoken}";
        }
    }

    private void Refresh()
    {
        if (!_built)
        {
            return;
        }

        // State priority: preview, disabled, dragging (Pressed), thumb hover, normal. Hover counts
        // only over the thumb, not over the track.
        var state = _previewState
                    ?? (!IsEnabled ? KrControlState.Disabled
                        : (_thumb?.IsDragging == true) ? KrControlState.Pressed
                        : (_thumb?.IsMouseOver == true) ? KrControlState.Hover
                        : KrControlState.Normal);

        var showFocus = _previewState == KrControlState.Focused
                        || (_previewState == null && KrFocus.ShowsRing(this));
        if (_ring != null)
        {
            _ring.Visibility = showFocus ? Visibility.Visible : Visibility.Hidden;
            _ring.BorderBrush = KrFocus.Brush;
        }

        // The accent centre grows to 14 on hover and shrinks to 10 while dragged, inside the
        // 20-unit face.
        double diameter = state switch
        {
            KrControlState.Hover => 14,
            KrControlState.Pressed => 10,
            _ => 12,
        };
        if (_thumbCentre != null)
        {
            _thumbCentre.Width = diameter;
            _thumbCentre.Height = diameter;
        }

        _track.CornerRadius = KrLayout.Pill(4);
        _fill.CornerRadius = KrLayout.Pill(4);

        bool disabled = state == KrControlState.Disabled;

        if (KrTheme.IsHighContrast)
        {
            Opacity = 1.0;
            // High contrast keeps full opacity and uses only system brushes; a disabled slider
            // turns fill, centre and outlines GrayText instead of fading.
            var systemHigh = disabled ? SystemColors.GrayTextBrush : SystemColors.HighlightBrush;
            _track.Background = SystemColors.WindowBrush;
            _track.BorderBrush = disabled ? SystemColors.GrayTextBrush : SystemColors.WindowTextBrush;
            _track.BorderThickness = new Thickness(1);
            _fill.Background = systemHigh;
            if (_thumbFace != null)
            {
                _thumbFace.Fill = SystemColors.WindowBrush;
                _thumbFace.Stroke = disabled ? SystemColors.GrayTextBrush : SystemColors.WindowTextBrush;
            }
            if (_thumbCentre != null)
            {
                _thumbCentre.Fill = systemHigh;
            }
            return;
        }

        Opacity = disabled ? 0.4 : 1.0;
        var appearance = KrTheme.AppearanceOf(KrTheme.Current);
        // Track alpha and fill colour depend on the theme's appearance, looked up on every
        // refresh.
        _track.Background = KrColors.Tint(KrColor.TextPrimary, KrIndicator.SliderTrackAlpha(appearance));
        _track.BorderThickness = new Thickness(0);
        _fill.Background = KrColors.Brush(KrIndicator.BarFill(appearance));
        if (_thumbFace != null)
        {
            _thumbFace.Fill = KrTheme.IsDark ? KrColors.Brush(KrColor.Base70) : KrColors.Brush(KrColor.Base10);
            _thumbFace.Stroke = KrColors.Tint(KrColor.TextPrimary, 0.65);
        }
        if (_thumbCentre != null)
        {
            _thumbCentre.Fill = KrColors.Brush(KrColor.Accent);
        }
    }

    private void AnnounceValue()
    {
        // No event is raised until a peer of this type exists for the slider.
        if (UIElementAutomationPeer.FromElement(this) is not KrSliderPeer peer)
        {
            return;
        }
        string name = peer.CurrentName();
        // Changes that produce the same text raise nothing, such as two values that both format to
        // 0.33.
        if (name == _lastSpokenName)
        {
            return;
        }
        peer.RaisePropertyChangedEvent(
            AutomationElementIdentifiers.NameProperty,
            _lastSpokenName,
            name);
        // The stored name becomes the old value of the next event.
        _lastSpokenName = name;
    }

    private ControlTemplate SliderTemplate()
    {
        var template = new ControlTemplate(typeof(Slider));
        var panel = new FrameworkElementFactory(typeof(Grid));
        panel.SetValue(Control.BackgroundProperty, Brushes.Transparent);
        // The template is only a Grid holding a Track named PART_Track; OnApplyTemplate fills the
        // track in.
        var track = new FrameworkElementFactory(typeof(Track), "PART_Track");
        panel.AppendChild(track);
        template.VisualTree = panel;
        return template;
    }

    private RepeatButton TrackButton(RoutedCommand command, Border? fill)
    {
        // The track border is the button's visual; the fill is the button's
        // background on its side, so Track's sizing is unchanged.
        var content = new Grid { Background = System.Windows.Media.Brushes.Transparent };
        if (fill != null)
        {
            // An element can have only one parent, so on a re-applied template the border is
            // detached from the previous button's grid before joining the new one.
            if (fill.Parent is Panel parent)
            {
                parent.Children.Remove(fill);
            }
            content.Children.Add(fill);
        }
        else
        {
            if (_track.Parent is Panel parent)
            {
                parent.Children.Remove(_track);
            }
            content.Children.Add(_track);
        }

        // The repeat buttons take no focus and are skipped by Tab; they only carry the large-step
        // commands Track expects on each side of the thumb.
        return new RepeatButton
        {
            Command = command,
            Focusable = false,
            IsTabStop = false,
            Content = content,
            Template = KrButton.ContentOnlyTemplate(),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
        };
    }

    /// <summary>Thumb made of a stroked face, an accent centre and a focus ring.</summary>
    private static ControlTemplate ThumbTemplate()
    {
        var template = new ControlTemplate(typeof(Thumb));
        var visual = new FrameworkElementFactory(typeof(Grid));
        visual.SetValue(FrameworkElement.WidthProperty, ThumbSize);
        visual.SetValue(FrameworkElement.HeightProperty, ThumbSize);

        var face = new FrameworkElementFactory(typeof(Ellipse), "Face");
        face.SetValue(Shape.StrokeThicknessProperty, 1.0);
        visual.AppendChild(face);

        // Centre = accent core, always rendered; its size follows the state.
        var centre = new FrameworkElementFactory(typeof(Ellipse), "Centre");
        centre.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        centre.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        centre.SetValue(FrameworkElement.WidthProperty, 12.0);
        centre.SetValue(FrameworkElement.HeightProperty, 12.0);
        visual.AppendChild(centre);

        // Keyboard focus ring around the thumb, outside its footprint
        // (never part of hit testing).
        double gap = 4;
        var ring = new FrameworkElementFactory(typeof(Border), "Ring");
        ring.SetValue(Border.BorderThicknessProperty, new Thickness(2));
        // The negative margin extends the ring 4 units past the thumb on each side, 28 across, and
        // a radius of 14 makes that square a circle.
        ring.SetValue(Border.CornerRadiusProperty, new CornerRadius(ThumbSize / 2 + gap));
        ring.SetValue(FrameworkElement.MarginProperty, new Thickness(-gap));
        ring.SetValue(UIElement.IsHitTestVisibleProperty, false);
        // Hidden until Refresh shows it for keyboard focus.
        ring.SetValue(UIElement.VisibilityProperty, Visibility.Hidden);
        visual.AppendChild(ring);

        template.VisualTree = visual;
        return template;
    }
}
