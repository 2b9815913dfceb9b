/*
 * Builds a pill-shaped radio button whose look is repainted by a single Refresh method. Refresh
 * works from the live checked, enabled, pressed, hover and focus state, or from a preview state
 * set from outside. A toggling chip gets a group name of its own, and its OnToggle flips the check
 * instead of only setting it. A grouped chip keeps normal radio behaviour within the group name it
 * is given. The _built flag holds Refresh back until the constructor has made every part.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
namespace LorvoLix.App.UI;

/// <summary>A single chip of the library's filter row: a pill-shaped capsule that fills with the accent when checked and shows a focus ring from the keyboard. A chip either toggles on its own, or belongs to a group of mutually exclusive chips.</summary>
public sealed class LibraryChip : RadioButton
{
    private const double ChipHeight = 28;

    private readonly Border _chrome;
    private readonly Border _ring;
    private readonly TextBlock _label;
    private readonly KrGlyph _glyph;
    private readonly bool _toggles;
    private KrControlState? _previewState;
    private bool _built;

    public LibraryChip(string label, string? glyph, string group, bool toggles, string? accessibleName = null)
    {
        _toggles = toggles;
        var content = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Without a glyph, _glyph stays null, and SetInk checks for that.
        if (glyph != null)
        {
            _glyph = new KrGlyph(glyph, KrType.Size(KrTextStyle.Body)) { Margin = KrLayout.After(4) };
            content.Children.Add(_glyph);
        }
        _label = KrType.Text(label, KrTextStyle.Body, KrColor.Ink);
        _label.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(_label);
        _chrome = new Border { MinHeight = ChipHeight, CornerRadius = KrLayout.Pill(ChipHeight), Padding = KrLayout.Pad(12, 4), BorderThickness = new Thickness(1), Child = content, SnapsToDevicePixels = true };
        // The ring uses the pill radius for the chip's height, so it follows the capsule's rounded
        // ends.
        _ring = KrFocus.Ring(KrRadius.Pill(ChipHeight));
        var root = new Grid();
        root.Children.Add(_chrome);
        root.Children.Add(_ring);
        // A fresh Guid gives each toggling chip a group name no other chip shares, so checking
        // another chip never unchecks it. In that case the group argument is ignored.
        GroupName = toggles ? "library-toggle-" + Guid.NewGuid().ToString("N") : group;
        Content = root;
        Template = KrButton.ContentOnlyTemplate();
        FocusVisualStyle = null;
        VerticalAlignment = VerticalAlignment.Center;
        // Screen readers get accessibleName when it is given, and the visible label otherwise.
        AutomationProperties.SetName(this, accessibleName ?? label);
        // _built is set only here, so property changes raised while the constructor sets
        // GroupName, Content and the rest never reach Refresh.
        _built = true;
        Refresh();
    }

    public string Label
    {
        get => _label.Text;
        // Setting the label changes only the text. The weight and colour stay as the last Refresh
        // left them.
        set => _label.Text = value;
    }

    /// <summary>A fixed state the capsule shows in place of the live mouse and focus state.</summary>
    public KrControlState? PreviewState
    {
        get => _previewState;
        set
        {
            // Setting the preview state to null returns the chip to its live state.
            _previewState = value;
            Refresh();
        }
    }

    protected override void OnToggle()
    {
        if (_toggles)
        {
            IsChecked = !IsChecked.GetValueOrDefault(); // a lone chip flips on and off instead of staying checked like a radio button
        }
        else
        {
            base.OnToggle();
        }
    }

    /// <summary>
    /// A toggling chip presents itself to automation as a toggle button rather than a radio button.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => _toggles ? new ToggleButtonAutomationPeer(this) : base.OnCreateAutomationPeer();

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (!_built)
        {
            return;
        }
        if (e.Property == IsCheckedProperty || e.Property == IsMouseOverProperty || e.Property == IsPressedProperty || e.Property == IsEnabledProperty || e.Property == IsKeyboardFocusedProperty)
        {
            Refresh();
        }
    }

    private void Refresh()
    {
        // A preview state overrides everything. Otherwise disabled beats pressed, pressed beats
        // hover, and hover beats resting. Focused is never derived here; it comes only as a
        // preview value.
        var state = _previewState ?? (!IsEnabled ? KrControlState.Disabled : IsPressed ? KrControlState.Pressed : IsMouseOver ? KrControlState.Hover : KrControlState.Resting);
        bool on = IsChecked == true;
        // A Focused preview forces the ring on, and any other preview hides it. With no preview,
        // the decision is left to KrFocus.ShowsRing.
        bool ringShown = _previewState == KrControlState.Focused || (_previewState == null && KrFocus.ShowsRing(this));
        _ring.Visibility = ringShown ? Visibility.Visible : Visibility.Collapsed;
        _label.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;

        if (KrTheme.IsHighContrast)
        {
            Opacity = 1;
            bool lit = on || state is KrControlState.Hover or KrControlState.Pressed;
            _chrome.Background = lit ? SystemColors.HighlightBrush : SystemColors.ControlBrush;
            _chrome.BorderBrush = lit ? SystemColors.HighlightBrush : SystemColors.ControlTextBrush;
            // Disabled gray text takes precedence over the lit colours.
            SetInk(state == KrControlState.Disabled ? SystemColors.GrayTextBrush : lit ? SystemColors.HighlightTextBrush : SystemColors.ControlTextBrush);
            return;
        }

        // The chip fades to 0.4 opacity when disabled and to 0.75 while pressed.
        Opacity = state == KrControlState.Disabled ? 0.4 : state == KrControlState.Pressed ? 0.75 : 1;
        var ghostEdge = KrTheme.IsDark && !on;
        _chrome.BorderBrush = ghostEdge ? KrColors.Tint(KrColor.Ink, 0.35) : Brushes.Transparent; // a faint edge, so an unchecked chip still reads against a dark page
        // A checked chip takes the Focus colour, and a hovered one an 11% ink tint. Otherwise the
        // chip is transparent on a dark page, where the ghost edge outlines it, and Light
        // elsewhere.
        _chrome.Background = on ? KrColors.Brush(KrColor.Focus)
            : state == KrControlState.Hover ? KrColors.Tint(KrColor.Ink, 0.11)
            : ghostEdge ? Brushes.Transparent : KrColors.Brush(KrColor.Light);
        SetInk(KrColors.Brush(on ? KrColor.Dark : KrColor.Ink));
    }

    private void SetInk(Brush ink)
    {
        _label.Foreground = ink;
        if (_glyph != null)
        {
            _glyph.Foreground = ink;
        }
    }
}
