/*
 * Draws a button from a Border chrome and a focus-ring Border stacked in one Grid, shown through a
 * bare template so that Button supplies only behaviour. The public label constructor, Icon and
 * WithContent all go through one private constructor, which lays out the glyph, label or custom
 * content by size. Every visual input (hover, press, enablement, keyboard focus, lit or preview
 * state) ends in Refresh. Refresh picks the fill, border and ink either from the Kit palette or,
 * under high contrast, from system colours. A custom peer adds a read-only Value pattern when
 * AutomationValue is set.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using LorvoLix.Core.Design;

namespace LorvoLix.App.UI.Kit;

/// <summary>
/// The Kit's button: emphases, three sizes, an optional leading glyph, and a
/// focus ring on top of the chrome.
///
/// Built from a Border inside a content-only template; releasing on Space or
/// Enter is WPF's own because this is a Button.
/// </summary>
public class KrButton : Button
{
    /// <summary>
    /// The chrome carries the fill, the border and the inherited ink. The ring is drawn over it and
    /// is only toggled visible or collapsed.
    /// </summary>
    private readonly Border _chrome;
    private readonly Border _ring;
    private readonly TextBlock? _label;
    private readonly KrGlyph? _glyph;
    /// <summary>
    /// When set, this overrides the live state in CurrentState and in the ring logic.
    /// </summary>
    private KrControlState? _previewState;
    /// <summary>
    /// In the normal theme, lit beats the Kind colours and hover or press. In high contrast it
    /// counts as highlighted. It never beats Disabled.
    /// </summary>
    private bool _isLit;

    // Custom content is named by its caller; the peer then reports no
    // children.
    private readonly bool _hasCustomContent;

    /// <summary>
    /// The label doubles as the accessible name, and this path never passes custom content.
    /// </summary>
    public KrButton(string label, KrButtonKind kind = KrButtonKind.Secondary,
        KrButtonSize size = KrButtonSize.Regular, string? glyph = null)
        : this(kind, size, label, glyph, label)
    {
    }

    // Shared construction for the three public shapes (text, glyph, custom
    // content).
    private KrButton(KrButtonKind kind, KrButtonSize size, string? label, string? glyph,
        string accessibleName, UIElement? custom = null)
    {
        // Read by OnCreateAutomationPeer so the peer can keep the custom content's own peers out
        // of the tree.
        _hasCustomContent = custom != null;
        Kind = kind;
        Size = size;

        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        if (glyph != null)
        {
            _glyph = new KrGlyph(glyph, GlyphSize(size));
            // The gap after the glyph is added only when a label follows it, so an icon-only glyph
            // stays centred.
            if (label != null)
            {
                _glyph.Margin = KrLayout.After();
            }
            stack.Children.Add(_glyph);
        }

        if (label != null)
        {
            _label = KrType.Text(label, TextStyle(size));

            // Primary weights up; the rest stay regular.
            _label.FontWeight = kind == KrButtonKind.Primary
                ? System.Windows.FontWeights.SemiBold
                : System.Windows.FontWeights.Normal;
            _label.VerticalAlignment = VerticalAlignment.Center;
            stack.Children.Add(_label);
        }

        if (custom != null)
        {
            stack.Children.Add(custom);
        }

        double minHeight = MinHeightOf(size);

        // An icon-only button is square and padding-free, so its glyph lands
        // centred both ways. Every other shape keeps its horizontal padding.
        bool iconOnly = label == null && custom == null;
        _chrome = new Border
        {
            CornerRadius = KrLayout.Round(7),
            Child = stack,
            MinHeight = minHeight,
            MinWidth = iconOnly ? minHeight : 0,
            Padding = iconOnly ? new Thickness(0) : KrLayout.Pad(HorizontalPadding(size), 0),
            BorderThickness = new Thickness(1),
            SnapsToDevicePixels = true,
        };

        // The ring's radius of 7 matches the chrome's, so the two outlines coincide in the shared
        // Grid cell.
        _ring = KrFocus.Ring(7);

        // One Grid: the ring shares the chrome's bounds.
        var layers = new Grid();
        layers.Children.Add(_chrome);
        layers.Children.Add(_ring);
        Content = layers;

        // Replacing the template drops the default Button chrome. Clearing FocusVisualStyle leaves
        // the Kit ring as the only focus indicator.
        Template = ContentOnlyTemplate();
        FocusVisualStyle = null;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Center;

        AutomationProperties.SetName(this, accessibleName);
        // Applies the first colours. Later changes arrive through OnPropertyChanged, IsLit and
        // PreviewState.
        Refresh();
    }

    /// <summary>
    /// An icon-only button, with its name and tooltip from the one string.
    /// </summary>
    public static KrButton Icon(string glyph, string accessibleName,
        KrButtonKind kind = KrButtonKind.Secondary, KrButtonSize size = KrButtonSize.Small)
    {
        // An icon-only button has no visible text, so this name is its only description. The
        // tooltip repeats it.
        ArgumentException.ThrowIfNullOrWhiteSpace(accessibleName);
        return new KrButton(kind, size, label: null, glyph, accessibleName) { ToolTip = accessibleName };
    }

    /// <summary>
    /// A button whose content is a caller-built element instead of a
    /// label/glyph pair, with the same chrome, ring and emphases as every Kit
    /// button. The caller owns the content's accessibility: the name is this
    /// button's.
    /// </summary>
    public static KrButton WithContent(UIElement content, string accessibleName,
        KrButtonKind kind = KrButtonKind.Secondary, KrButtonSize size = KrButtonSize.Small)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentException.ThrowIfNullOrWhiteSpace(accessibleName);
        // With no label and no glyph, the custom element is the stack's only child. Because custom
        // is non-null, the horizontal padding is kept.
        return new KrButton(kind, size, label: null, glyph: null, accessibleName, content);
    }

    public KrButtonKind Kind { get; }

    /// <summary>
    /// The value this button's automation peer reports, for buttons that carry
    /// a state rather than an action. Setting it never changes the Name.
    /// </summary>
    public string? AutomationValue { get; set; }

    public KrButtonSize Size { get; }

    /// <summary>
    /// The button's visible label, or <c>null</c> for glyph-only and
    /// custom-content buttons, which have no text label to update. Setting it
    /// also updates the automation name.
    /// </summary>
    public string? Label
    {
        get => _label?.Text;
        set
        {
            // A null value is ignored rather than clearing the text, and glyph-only and custom
            // buttons have no label to change. Only a real change also rewrites the automation
            // name.
            if (_label == null || value == null || _label.Text == value)
            {
                return;
            }
            _label.Text = value;
            AutomationProperties.SetName(this, value);
        }
    }

    // Preview seam for showing a fixed state. Never set in product code.
    public KrControlState? PreviewState
    {
        get => _previewState;
        // Refreshes on every set, even when the value is unchanged.
        set { _previewState = value; Refresh(); }
    }

    /// <summary>
    /// Holds the button in its lit look.
    /// </summary>
    public bool IsLit
    {
        get => _isLit;
        set
        {
            // Equal values return early, so repeated sets cost no refresh.
            if (_isLit == value)
            {
                return;
            }
            _isLit = value;
            Refresh();
        }
    }

    /// <summary>Replaces the leading glyph's text, if there is a glyph.</summary>
    public void SetGlyph(string glyph)
    {
        // Does nothing for buttons built without a glyph. No glyph is ever added afterwards.
        if (_glyph != null)
        {
            _glyph.Text = glyph;
        }
    }

    // Hover and press arrive as property changes rather than separate routed
    // events, so every visual input funnels into the one refresh.
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);

        // IsKeyboardFocused is included because it drives the ring, even though CurrentState has
        // no focused branch.
        if (e.Property == IsMouseOverProperty
            || e.Property == IsPressedProperty
            || e.Property == IsEnabledProperty
            || e.Property == IsKeyboardFocusedProperty)
        {
            Refresh();
        }
    }

    protected KrControlState CurrentState
    {
        get
        {
            // The order sets the priority: preview, then Disabled, then Pressed over Hover. So a
            // pressed button under the mouse reports Pressed. Focus never appears here and only
            // affects the ring.
            if (_previewState.HasValue)
            {
                return _previewState.Value;
            }
            if (!IsEnabled)
            {
                return KrControlState.Disabled;
            }
            if (IsPressed)
            {
                return KrControlState.Pressed;
            }
            if (IsMouseOver)
            {
                return KrControlState.Hover;
            }
            return KrControlState.Normal;
        }
    }

    private void Refresh()
    {
        // OnPropertyChanged can reach Refresh before the constructor has built the chrome, and
        // until then there is nothing to paint.
        if (_chrome == null)
        {
            return;
        }

        KrControlState state = CurrentState;
        // A preview state hides the ring unless that state is Focused. Without a preview state,
        // KrFocus.ShowsRing decides.
        _ring.Visibility = (_previewState == KrControlState.Focused
            || (_previewState == null && KrFocus.ShowsRing(this)))
            ? Visibility.Visible
            : Visibility.Collapsed;

        if (KrTheme.IsHighContrast)
        {
            RefreshHighContrast(state);
            return;
        }

        // Opacity persists between refreshes, so each branch sets it. Outside high contrast, 0.4
        // dims a disabled button.
        Opacity = state == KrControlState.Disabled ? 0.4 : 1;
        bool hover = state == KrControlState.Hover;
        bool pressed = state == KrControlState.Pressed;

        // No resting border outside high contrast.
        _chrome.BorderBrush = System.Windows.Media.Brushes.Transparent;

        // A lit control wears its lit look, and never the disabled one.
        if (_isLit && state != KrControlState.Disabled)
        {
            _chrome.Background = KrColors.Brush(KrColor.AccentLight);
            SetInk(KrColors.Brush(KrColor.AccentDark));
            return;
        }

        // For example, a Secondary button under the mouse gets ButtonBg tinted at 0.11, and a
        // pressed Primary gets the accent at 0.8. Destructive falls into the default arm and
        // shares Secondary's fill.
        _chrome.Background = Kind switch
        {
            KrButtonKind.Primary
                => KrColors.Tint(KrColor.Accent, pressed ? 0.8 : hover ? 0.9 : 1),
            KrButtonKind.Plain
                => pressed ? KrColors.Brush(KrColor.SurfaceSecondary)
                    : hover ? KrColors.Tint(KrColor.SurfaceSecondary, 0.6)
                    : System.Windows.Media.Brushes.Transparent,
            KrButtonKind.Subtle
                => pressed ? KrColors.Tint(KrColor.ButtonBg, 0.16)
                    : hover ? KrColors.Tint(KrColor.ButtonBg, 0.09)
                    : System.Windows.Media.Brushes.Transparent,
            _ => pressed ? KrColors.Tint(KrColor.ButtonBg, 0.18)
                : hover ? KrColors.Tint(KrColor.ButtonBg, 0.11)
                : KrColors.Brush(KrColor.SurfaceSecondary),
        };

        // Destructive is a text emphasis, not one of the fills.
        SetInk(KrColors.Brush(Kind switch
        {
            KrButtonKind.Primary => KrColor.AccentText,
            KrButtonKind.Plain => KrColor.TextPrimary,
            KrButtonKind.Destructive => KrColor.Red,
            _ => KrColor.ButtonText,
        }));
    }

    // High contrast uses system colours only: Plain takes the hot-track ink,
    // Subtle the window text, the rest the control pair.
    private void RefreshHighContrast(KrControlState state)
    {
        // Reset because an earlier refresh outside high contrast may have left the opacity at 0.4.
        Opacity = 1; // the disabled look comes from GrayText instead

        // Plain and Subtle keep a clear fill and no border, also when
        // disabled; the other kinds take the GrayText border there.
        bool active = state is KrControlState.Hover or KrControlState.Pressed;
        bool clear = Kind is KrButtonKind.Plain or KrButtonKind.Subtle;
        if (state == KrControlState.Disabled)
        {
            _chrome.Background = clear ? System.Windows.Media.Brushes.Transparent
                : System.Windows.SystemColors.ControlBrush;
            _chrome.BorderBrush = clear ? System.Windows.Media.Brushes.Transparent
                : System.Windows.SystemColors.GrayTextBrush;
            SetInk(System.Windows.SystemColors.GrayTextBrush);
            return;
        }

        // Primary, any hovered or pressed button, and a lit button all take the highlight pair.
        // The border turns HighlightText only when hovered or pressed, so a resting Primary or lit
        // button shows no separate edge.
        if (Kind == KrButtonKind.Primary || active || _isLit)
        {
            _chrome.Background = System.Windows.SystemColors.HighlightBrush;
            _chrome.BorderBrush = active
                ? System.Windows.SystemColors.HighlightTextBrush
                : System.Windows.SystemColors.HighlightBrush;
            SetInk(System.Windows.SystemColors.HighlightTextBrush);
            return;
        }

        // Normal state.
        if (Kind == KrButtonKind.Plain)
        {
            _chrome.Background = System.Windows.Media.Brushes.Transparent;
            _chrome.BorderBrush = System.Windows.Media.Brushes.Transparent;
            SetInk(System.Windows.SystemColors.HotTrackBrush);
            return;
        }
        if (Kind == KrButtonKind.Subtle)
        {
            _chrome.Background = System.Windows.Media.Brushes.Transparent;
            _chrome.BorderBrush = System.Windows.Media.Brushes.Transparent;
            SetInk(System.Windows.SystemColors.WindowTextBrush);
            return;
        }
        // Any other kind, including Secondary and Destructive, uses the control pair with a
        // visible ControlText border. Destructive's red is not used in high contrast.
        _chrome.Background = System.Windows.SystemColors.ControlBrush;
        _chrome.BorderBrush = System.Windows.SystemColors.ControlTextBrush;
        SetInk(System.Windows.SystemColors.ControlTextBrush);
    }

    // The ink is set as the chrome's inherited text foreground and directly
    // on the label and glyph.
    private void SetInk(System.Windows.Media.Brush ink)
    {
        // The attached foreground on the chrome lets text inside custom content inherit the ink.
        // The label and glyph are also set directly.
        System.Windows.Documents.TextElement.SetForeground(_chrome, ink);
        if (_label != null)
        {
            _label.Foreground = ink;
        }
        if (_glyph != null)
        {
            _glyph.Foreground = ink;
        }
    }

    private static KrTextStyle TextStyle(KrButtonSize size) => size switch
    {
        KrButtonSize.Small => KrTextStyle.Meta,
        KrButtonSize.Large => KrTextStyle.Heading,
        _ => KrTextStyle.Body,
    };

    /// <summary>
    /// Small, Regular and Large map to minimum heights of 28, 32 and 40. Icon-only buttons use this
    /// value for their width as well.
    /// </summary>
    private static double MinHeightOf(KrButtonSize size) => size switch
    {
        KrButtonSize.Small => 28,
        KrButtonSize.Large => 40,
        _ => 32,
    };

    private static double HorizontalPadding(KrButtonSize size) => size switch
    {
        KrButtonSize.Small => 12,
        KrButtonSize.Large => 24,
        _ => 16,
    };

    /// <summary>
    /// The glyph size follows the button size: 12, 14 or 16.
    /// </summary>
    private static double GlyphSize(KrButtonSize size) => size switch
    {
        KrButtonSize.Small => 12,
        KrButtonSize.Large => 16,
        _ => 14,
    };

    protected override AutomationPeer OnCreateAutomationPeer()
        => new KrButtonPeer(this, _hasCustomContent);

    /// <summary>
    /// A sealed template that presents the content alone, with no chrome of
    /// its own.
    /// </summary>
    internal static ControlTemplate ContentOnlyTemplate()
    {
        // Targets ContentControl, which Button derives from. Its only tree is a ContentPresenter
        // showing the Grid of chrome and ring. Sealing makes the template immutable before it is
        // assigned.
        var template = new ControlTemplate(typeof(ContentControl))
        {
            VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)),
        };
        template.Seal();
        return template;
    }

    // A button with an AutomationValue also exposes the Value pattern; every
    // other pattern is base's. A custom-content button reports no children:
    // its content is the caller's to name.
    private sealed class KrButtonPeer : ButtonAutomationPeer, System.Windows.Automation.Provider.IValueProvider
    {
        private readonly KrButton _owner;
        private readonly bool _hidesChildren;

        /// <summary>
        /// Value is offered only while AutomationValue is non-null. The check runs on each request,
        /// so setting or clearing AutomationValue later changes what clients find.
        /// </summary>
        public override object? GetPattern(PatternInterface patternInterface)
            => patternInterface == PatternInterface.Value && _owner.AutomationValue != null
                ? this : base.GetPattern(patternInterface);

        /// <summary>
        /// Returning null reports no children, which keeps the caller's custom content out of the
        /// automation tree.
        /// </summary>
        protected override System.Collections.Generic.List<AutomationPeer>? GetChildrenCore()
            => _hidesChildren ? null : base.GetChildrenCore();

        public bool IsReadOnly => true;

        public string Value => _owner.AutomationValue ?? string.Empty;

        /// <summary>
        /// The value is read-only to clients, and any attempt to set it throws.
        /// </summary>
        public void SetValue(string value)
            => throw new InvalidOperationException("The value is read-only.");

        public KrButtonPeer(KrButton owner, bool hidesChildren) : base(owner) => (_owner, _hidesChildren) = (owner, hidesChildren);
    }
}
