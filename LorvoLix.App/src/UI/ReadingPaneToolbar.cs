/*
 * Builds the format row above the reading pane and keeps it in step with settings that the host
 * pushes in through Update. Clicks, toggles and font chips never change settings directly; they
 * raise ActionRequested or PaperToggled, and the host is expected to answer with a fresh state.
 * Update sets a re-entrancy flag so that toggles and chips changed by code do not send requests
 * back. The font picker is a popup of chips beneath a button that is rebuilt whenever the shown
 * label changes. Without page controls the bar shows only the size and font clusters, aligned top
 * right.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Highlight;
using LorvoLix.Core.Licensing;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Settings;

namespace LorvoLix.App.UI;

/// <summary>
/// What the format row shows. Built from settings and the feature table so the bar renders and
/// the tests check the same decisions - the font list is ReadingPage's, and line focus opens
/// only when dyslexia mode is on and the user entitled.
/// </summary>
public sealed record ReadingPaneToolbarState(double FontSize, string FontName, IReadOnlyList<(string Name, string Label)> Fonts, bool DyslexiaEntitled, bool DyslexiaOn, bool LineFocusOn, bool PaperOn)
{
    /// <summary>
    /// Example: a size of 14.4, dyslexia off and entitled false give a state whose
    /// LineFocusAvailable is false, whatever LineFocusEnabled holds.
    /// </summary>
    public static ReadingPaneToolbarState From(AppSettings settings, bool dyslexiaEntitled) => new(
        settings.ReadingPaneFontSize, settings.ReadingPaneFontName, ReadingPage.FontChoices(dyslexiaEntitled),
        dyslexiaEntitled, settings.DyslexiaModeEnabled, settings.LineFocusEnabled, settings.ReadingPanePaper);

    /// <summary>In dyslexia mode and unlocked.</summary>
    public bool LineFocusAvailable => ReadingPage.LineFocusAvailable(DyslexiaEntitled, DyslexiaOn);
}

public sealed class ReadingPaneToolbar : Border
{
    private const string FontGlyph = "\uE8D2";                  // Segoe Fluent "Font"
    private const string FontChipGroup = "reading-pane-font";
    private const double SizeReadoutWidth = 48;

    /// <summary>
    /// The string carries a font name only for ChooseFont; the other actions pass null.
    /// </summary>
    public event Action<ReadingPaneAction, string?>? ActionRequested;
    /// <summary>
    /// Carries the new paper state, unlike the other toggles, which only ask for a flip.
    /// </summary>
    public event Action<bool>? PaperToggled;

    private readonly KrButton _smaller = KrButton.Icon("\uE738", Loc.L("Smaller text"), KrButtonKind.Plain, KrButtonSize.Small);
    private readonly KrButton _larger = KrButton.Icon("\uE710", Loc.L("Larger text"), KrButtonKind.Plain, KrButtonSize.Small);
    private readonly TextBlock _size = KrType.Text(string.Empty, KrTextStyle.Caption, KrColor.TextSecondary, false);
    private readonly Border _fontSlot = new();
    private readonly StackPanel _fontList = new();
    private readonly Popup _fontPopup = new();
    private readonly KrToggle _dyslexia = new(Loc.L("Dyslexia mode"), false, null, false);
    private readonly KrToggle _lineFocus = new(Loc.L("Line focus"), false, null, false);
    private readonly KrToggle _paper = new(Loc.L("Paper background"), false, null, false);
    /// <summary>
    /// Mirrors the children of _fontList in the same order, and each chip's Tag holds its font
    /// name.
    /// </summary>
    private readonly List<KrChip> _chips = new();

    /// <summary>
    /// The last state applied, which lets OnChipChecked ignore a chip that names the current font.
    /// </summary>
    private ReadingPaneToolbarState? _state;
    /// <summary>
    /// Caches the label on the font button so it is only rebuilt when the label changes.
    /// </summary>
    private string? _fontLabelShown;
    /// <summary>
    /// True only inside Update, so events raised by setting IsOn or IsChecked in code are ignored.
    /// </summary>
    private bool _updating;

    public ReadingPaneToolbar() : this(true) { }

    public ReadingPaneToolbar(bool showsPageControls)
    {
        _size.TextAlignment = TextAlignment.Center;
        _size.MinWidth = SizeReadoutWidth;
        _size.VerticalAlignment = VerticalAlignment.Center;

        // These clicks are not gated by _updating, since only the user can raise them.
        _smaller.Click += (_, _) => ActionRequested?.Invoke(ReadingPaneAction.ShrinkText, null);
        _larger.Click += (_, _) => ActionRequested?.Invoke(ReadingPaneAction.GrowText, null);
        _dyslexia.Toggled += (_, _) => { if (!_updating) ActionRequested?.Invoke(ReadingPaneAction.ToggleDyslexia, null); };
        _lineFocus.Toggled += (_, _) => { if (!_updating) ActionRequested?.Invoke(ReadingPaneAction.ToggleLineFocus, null); };
        _paper.Toggled += (_, on) => { if (!_updating) PaperToggled?.Invoke(on); };

        foreach (var toggle in new[] { _dyslexia, _lineFocus, _paper })
        {
            ToolTipService.SetShowOnDisabled(toggle, true);
            toggle.VerticalAlignment = VerticalAlignment.Center;
        }

        // Empty until the first Update - the bar is built eagerly and the chips
        // are data (licence, settings).
        BuildFontPopup();

        var size = Cluster(_smaller, _size, _larger);
        var font = Cluster(_fontSlot);

        var bar = new ToolbarPanel { HorizontalAlignment = HorizontalAlignment.Center };
        AutomationProperties.SetName(bar, Loc.L("Reading pane controls"));
        KeyboardNavigation.SetTabNavigation(bar, KeyboardNavigationMode.Local);

        Child = bar;
        bar.Children.Add(size);
        // The compact layout drops the mode toggles, and returns before the padding and bottom
        // border are set. The toggles still exist, are listed in Controls and are updated.
        if (!showsPageControls)
        {
            // Overrides the margin that Cluster gives, so the compact bar sits flush.
            size.Margin = font.Margin = new(0);
            _size.MinWidth = 40;

            bar.Children.Add(new Border
            {
                Width = 1,
                Height = 16,
                Margin = KrLayout.Pad(8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Background = KrTheme.IsHighContrast
                    ? SystemColors.WindowTextBrush
                    : KrColors.Brush(KrColor.Stroke)
            });
            bar.Children.Add(font);

            HorizontalAlignment = HorizontalAlignment.Right;
            VerticalAlignment = VerticalAlignment.Top;
            return;
        }

        var modes = Cluster(_dyslexia, _lineFocus, _paper);
        _dyslexia.Margin = _lineFocus.Margin = KrLayout.After(16);

        bar.Children.Add(font);
        bar.Children.Add(modes);

        Padding = KrLayout.Pad(12, 4);
        BorderThickness = new(0, 0, 0, 1);
    }

    /// <summary>
    /// Only the full layout gives the bar a bottom border thickness, so the brush set here shows
    /// only there.
    /// </summary>
    public bool ShowsSeparator
    {
        set => BorderBrush = value ? KrColors.Brush(KrColor.Stroke) : null;
    }

    /// <summary>
    /// FontButton is null until the first Update creates the button.
    /// </summary>
    public IReadOnlyList<Control> Controls => [_smaller, _larger, FontButton, _dyslexia, _lineFocus, _paper];

    /// <summary>Surfaced for the tests, not the window - the popup content holds the reference.</summary>
    public IReadOnlyList<KrChip> FontChips => _chips;

    public void Update(ReadingPaneToolbarState state)
    {
        _updating = true;
        try
        {
            _state = state;
            // Rounds for display, so 13.6 reads as "14 pt". The same string becomes the help text
            // of both size buttons, so a screen reader hears the current size.
            var size = InterfaceDirection.Isolate(Loc.L("{0} pt", (int)Math.Round(state.FontSize)));
            _size.Text = size;
            _smaller.IsEnabled = ReadingPage.CanShrink(state.FontSize);
            _larger.IsEnabled = ReadingPage.CanGrow(state.FontSize);

            AutomationProperties.SetHelpText(_smaller, size);
            AutomationProperties.SetHelpText(_larger, size);

            // A font missing from the list yields a default tuple whose Label is null, so the raw
            // font name is shown instead.
            var fontLabel = Loc.L(state.Fonts.FirstOrDefault(f => f.Name == state.FontName).Label ?? state.FontName);
            if (fontLabel != _fontLabelShown)
                SetFontButton(fontLabel);
            RebuildChips(state);

            _dyslexia.IsEnabled = state.DyslexiaEntitled;
            // Forced off when the user is not entitled, even if the setting is on.
            _dyslexia.IsOn = state.DyslexiaOn && state.DyslexiaEntitled;
            Explain(_dyslexia, state.DyslexiaEntitled ? null : PremiumFeatureCopy.LockedMessage(PremiumFeature.DyslexiaPane));

            // Enabled only when dyslexia mode is on and entitled, and its tooltip then tells the
            // user why it is locked.
            _lineFocus.IsEnabled = state.LineFocusAvailable;
            _lineFocus.IsOn = state.LineFocusOn && state.LineFocusAvailable;
            Explain(_lineFocus, state.LineFocusAvailable ? null : Loc.L("Line focus works in dyslexia mode."));

            _paper.IsOn = state.PaperOn;
        }
        finally
        {
            _updating = false;
        }
    }

    public void OpenFonts()
    {
        _fontPopup.FlowDirection = FlowDirection;
        _fontPopup.IsOpen = true;
        // The selected choice, not the first.
        var current = _chips.FirstOrDefault(c => c.IsChecked == true) ?? _chips.FirstOrDefault();
        // The chosen chip, or the first one if none is checked, is focused through the dispatcher
        // instead of at once. With no chips nothing is focused.
        Dispatcher.BeginInvoke(() => current?.Focus(), System.Windows.Threading.DispatcherPriority.Input);
    }

    private KrButton? FontButton => _fontSlot.Child as KrButton;

    /// <summary>
    /// A new button replaces the old one. If the old one held keyboard focus, focus moves to the
    /// new one so keyboard users keep their place.
    /// </summary>
    private void SetFontButton(string fontLabel)
    {
        var wasFocused = FontButton?.IsKeyboardFocusWithin == true;
        var button = new KrButton(fontLabel, KrButtonKind.Plain, KrButtonSize.Small, FontGlyph);
        AutomationProperties.SetName(button, Loc.L("Pane font"));
        AutomationProperties.SetHelpText(button, fontLabel);

        AutomationProperties.SetItemStatus(button, fontLabel);

        button.ToolTip = Loc.L("Pane font");
        button.Click += (_, _) => OpenFonts();
        _fontSlot.Child = button;
        _fontLabelShown = fontLabel;
        if (wasFocused) button.Focus();
    }

    private void BuildFontPopup()
    {
        _fontList.Orientation = Orientation.Vertical;
        AutomationProperties.SetName(_fontList, Loc.L("Pane font"));
        KeyboardNavigation.SetDirectionalNavigation(_fontList, KeyboardNavigationMode.Cycle);
        KeyboardNavigation.SetTabNavigation(_fontList, KeyboardNavigationMode.Cycle);

        // Esc is caught in preview so that the list closes the popup and sends focus back to the
        // button.
        _fontList.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            CloseFonts();
            e.Handled = true;
        };

        _fontPopup.Child = KrFloatingSurface.Surface(_fontList, 11, KrLayout.All(8));
        _fontPopup.PlacementTarget = _fontSlot;
        _fontPopup.Placement = PlacementMode.Bottom;

        // Transient - Esc and a selection close it.
        _fontPopup.StaysOpen = false;
        _fontPopup.AllowsTransparency = true;
        _fontPopup.Focusable = false;
    }

    /// <summary>
    /// Chips are rebuilt only when the names or their order differ. For example, two fonts named A
    /// and B against chips tagged A and B keep the existing chips, while a change in entitlement
    /// that alters the list rebuilds them.
    /// </summary>
    private void RebuildChips(ReadingPaneToolbarState state)
    {
        if (_chips.Count != state.Fonts.Count || !_chips.Select(c => c.Tag as string).SequenceEqual(state.Fonts.Select(f => f.Name)))
        {
            _chips.Clear();
            _fontList.Children.Clear();
            foreach (var (name, label) in state.Fonts)
            {
                var chip = new KrChip(Loc.L(label), FontChipGroup)
                {
                    Tag = name,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Margin = KrLayout.Below(4)
                };
                chip.Checked += (_, _) => OnChipChecked(chip);
                chip.Click += (_, _) => CloseFonts();
                _chips.Add(chip);
                _fontList.Children.Add(chip);
            }
        }

        // Sets the check marks. During Update this raises Checked, which OnChipChecked ignores.
        foreach (var chip in _chips)
            chip.IsChecked = (string?)chip.Tag == state.FontName;
    }

    private void OnChipChecked(KrChip chip)
    {
        // A user click on the font already in use sends nothing.
        if (_updating || chip.Tag is not string name || name == _state?.FontName) return; // IsChecked setter
        ActionRequested?.Invoke(ReadingPaneAction.ChooseFont, name);
    }

    private void CloseFonts()
    {
        // Returning early keeps focus from jumping to the button when nothing was open.
        if (!_fontPopup.IsOpen) return;
        _fontPopup.IsOpen = false;

        // Focus returns to the button.
        FontButton?.Focus();
    }

    /// <summary>
    /// Passing null clears both the tooltip and the help text.
    /// </summary>
    private static void Explain(Control control, string? why)
    {
        control.ToolTip = why;
        AutomationProperties.SetHelpText(control, why ?? string.Empty);
    }

    /// <summary>
    /// Every cluster gets the same padding, which the compact layout resets to zero.
    /// </summary>
    private static StackPanel Cluster(params UIElement[] children)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = KrLayout.Pad(12, 4)
        };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    private sealed class ToolbarPanel : WrapPanel
    {
        protected override AutomationPeer OnCreateAutomationPeer() => new KrGroupPeer(this);
    }
}
