/*
 * Draws a 32-DIP title strip for the hosting window, with a star-width column for the optional
 * title and an auto-width column for a row of caption buttons chosen from the window's ResizeMode.
 * Loading attaches to the window and builds the children. Unloading unsubscribes from the window,
 * the theme and the title descriptor and forgets the window, so a later load attaches and builds
 * again. State, activation and title events only update the existing glyph, brushes and text,
 * while a theme change discards and rebuilds every child. Each caption button repaints itself from
 * hover, press and the activation flag the strip pushes into it.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;

namespace LorvoLix.App.UI.Kit;

/// <summary>
/// The window-drag strip that replaces the system title bar in a borderless window.
/// Caption buttons — and only the caption buttons — return to standard hit testing through
/// <see cref="WindowChrome.SetIsHitTestVisibleInChrome" />: their glyphs are drawn from icon
/// fonts, not system caption buttons, and would otherwise drag and maximize the window instead of
/// registering as client clicks.
/// </summary>
internal sealed class KrTitleBar : Grid
{
    /// <summary>
    /// Read only inside Build and given no change callback, so toggling it after the strip has
    /// loaded shows only at the next rebuild, such as a theme change.
    /// </summary>
    public static readonly DependencyProperty ShowsTitleProperty = DependencyProperty.Register(
        nameof(ShowsTitle), typeof(bool), typeof(KrTitleBar), new PropertyMetadata(true));

    private const string MinimizeGlyph = "\uE921";
    private const string MaximizeGlyph = "\uE922";
    private const string RestoreGlyph = "\uE923";
    private const string CloseGlyph = "\uE8BB";

    /// <summary>
    /// Set by Attach and cleared by Detach; it doubles as the attached flag, so a second Loaded
    /// without an Unloaded in between does nothing and a later Loaded attaches again.
    /// </summary>
    private Window _window;
    private TextBlock _title;
    /// <summary>
    /// Null when the window's ResizeMode offers no maximize, which is how OnStateChanged knows to
    /// skip glyph swaps.
    /// </summary>
    private KrCaptionButton _maximize;

    public bool ShowsTitle
    {
        get => (bool)GetValue(ShowsTitleProperty);
        set => SetValue(ShowsTitleProperty, value);
    }

    public KrTitleBar()
    {
        Height = KrWindowChrome.CaptionHeight;
        Background = Brushes.Transparent;

        // Loaded and Unloaded can each fire more than once as the strip leaves and rejoins the
        // tree; Attach and Detach pair up through the _window guard.
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
    }

    private void Attach()
    {
        if (_window is not null)
        {
            return;
        }

        // Null while the strip is not inside a Window; then nothing is built or subscribed, and
        // the next Loaded tries again.
        _window = Window.GetWindow(this);
        if (_window is null)
        {
            return;
        }

        Build();
        _window.StateChanged += OnStateChanged;
        _window.Activated += OnActivation;
        _window.Deactivated += OnActivation;
        // A static event, so it keeps the strip reachable until Detach removes the handler.
        KrTheme.Changed += OnThemeChanged;
        // Window.Title raises no CLR change event of its own; the property descriptor hook is how
        // title edits reach OnTitleChanged.
        System.ComponentModel.DependencyPropertyDescriptor.FromProperty(Window.TitleProperty, typeof(Window))
            .AddValueChanged(_window, OnTitleChanged);
    }

    private void Detach()
    {
        if (_window is null)
        {
            return;
        }

        _window.StateChanged -= OnStateChanged;
        _window.Activated -= OnActivation;
        _window.Deactivated -= OnActivation;
        KrTheme.Changed -= OnThemeChanged;
        System.ComponentModel.DependencyPropertyDescriptor.FromProperty(Window.TitleProperty, typeof(Window))
            .RemoveValueChanged(_window, OnTitleChanged);
        _window = null;
    }

    private void Build()
    {
        if (_window is null)
        {
            return;
        }

        // Everything is discarded because Build also serves theme changes, and newly created
        // elements take the current theme's brushes.
        Children.Clear();
        ColumnDefinitions.Clear();
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        _title = null;
        if (ShowsTitle)
        {
            // With no column set, the title sits in column 0, the star column, and trims with an
            // ellipsis instead of pushing the buttons out of view.
            _title = KrType.Text(_window.Title ?? string.Empty, KrTextStyle.BodyStrong, KrColor.TextSecondary, wrap: false);
            _title.VerticalAlignment = VerticalAlignment.Center;
            _title.TextTrimming = TextTrimming.CharacterEllipsis;
            _title.Margin = new Thickness(12, 0, 12, 0);
            Children.Add(_title);
        }

        var caption = new StackPanel { Orientation = Orientation.Horizontal };
        Grid.SetColumn(caption, 1);
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // ResizeMode is read only here: NoResize yields only Close, CanMinimize adds Minimize, and
        // either resize mode also adds Maximize, in the order Minimize, Maximize, Close.
        switch (_window.ResizeMode)
        {
            case ResizeMode.CanMinimize:
            case ResizeMode.CanResize:
            case ResizeMode.CanResizeWithGrip:
                caption.Children.Add(new KrCaptionButton(MinimizeGlyph, Loc.L("Minimize"), false,
                    () => SystemCommands.MinimizeWindow(_window)));
                break;
        }

        _maximize = null;
        if (_window.ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip)
        {
            _maximize = new KrCaptionButton(MaximizeGlyph, Loc.L("Maximize"), false, ToggleMaximize);
            caption.Children.Add(_maximize);
        }

        caption.Children.Add(new KrCaptionButton(CloseGlyph, Loc.L("Close"), true,
            () => SystemCommands.CloseWindow(_window)));

        Children.Add(caption);

        // Calling the handlers directly matches the new maximize glyph and the active colors to
        // the window's current state, without waiting for the next event.
        OnStateChanged(null, EventArgs.Empty);
        OnActivation(null, EventArgs.Empty);
    }

    private void ToggleMaximize()
    {
        if (_window is null)
        {
            return;
        }

        // Decides from the live WindowState at click time, not from the glyph currently shown.
        if (_window.WindowState == WindowState.Maximized)
        {
            SystemCommands.RestoreWindow(_window);
        }
        else
        {
            SystemCommands.MaximizeWindow(_window);
        }
    }

    private void OnStateChanged(object sender, EventArgs e)
    {
        if (_maximize is null || _window is null)
        {
            return;
        }

        var maximized = _window.WindowState == WindowState.Maximized;
        // Example: after maximizing, the button shows the restore glyph, and its tooltip and
        // automation name become the localized Restore Down text.
        _maximize.SetGlyph(maximized ? RestoreGlyph : MaximizeGlyph,
            maximized ? Loc.L("Restore Down") : Loc.L("Maximize"));
    }

    private void OnActivation(object sender, EventArgs e)
    {
        // With no window attached, the strip counts as active, so the inks fall back to the active
        // colors.
        var active = _window?.IsActive ?? true;
        if (_title is not null)
        {
            _title.Foreground = KrColors.Brush(active ? KrColor.TextSecondary : KrColor.TextDisabled);
        }

        // The buttons are found through the StackPanel's children rather than through fields,
        // which reaches Minimize and Close as well as Maximize.
        foreach (var button in Children.OfType<StackPanel>().SelectMany(p => p.Children.OfType<KrCaptionButton>()))
        {
            button.SetActive(active);
        }
    }

    private void OnTitleChanged(object sender, EventArgs e)
    {
        if (_title is not null && _window is not null)
        {
            // _title is null whenever ShowsTitle was false at the last Build, and title changes
            // are then ignored.
            _title.Text = _window.Title ?? string.Empty;
        }
    }

    /// <summary>
    /// A full rebuild rather than a brush swap; the state and activation handlers run again at the
    /// end of Build.
    /// </summary>
    private void OnThemeChanged(object sender, EventArgs e) => Build();
}

/// <summary>
/// One caption button. The standard caption color cycle applies: the close button turns red on
/// hover, every other button fills with the neutral fill color.
/// </summary>
internal sealed class KrCaptionButton : Button
{
    private static readonly Color CloseHover = Color.FromRgb(196, 43, 28);
    private static readonly Color ClosePressed = Color.FromRgb(178, 39, 26);

    /// <summary>
    /// True only for the close button, which gets the fixed fills and a white glyph when hot.
    /// </summary>
    private readonly bool _danger;
    private readonly TextBlock _glyph;
    /// <summary>
    /// Starts true, so a button painted before any SetActive call uses the active ink.
    /// </summary>
    private bool _active = true;

    public KrCaptionButton(string glyph, string name, bool danger, Action click)
    {
        _danger = danger;
        Width = KrWindowChrome.ButtonWidth;
        Height = KrWindowChrome.CaptionHeight;
        // Clicking a caption button leaves keyboard focus where it was, and Tab skips it.
        Focusable = false;
        IsTabStop = false;
        FocusVisualStyle = null;

        // Without this, WindowChrome would treat the button's area as caption, and a click would
        // drag the window.
        WindowChrome.SetIsHitTestVisibleInChrome(this, true);
        // The localized name serves both screen readers and the tooltip; SetGlyph updates the two
        // together.
        AutomationProperties.SetName(this, name);
        ToolTip = name;

        // Left-to-right flow keeps the glyph from being mirrored when the window lays out right to
        // left.
        _glyph = new TextBlock
        {
            Text = glyph,
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FlowDirection = FlowDirection.LeftToRight
        };
        Content = _glyph;

        // A bare template, a Border bound to Background around a centered presenter, drops the
        // default button chrome, so the only hover and press visuals are the backgrounds Paint
        // sets.
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        Template = new ControlTemplate(typeof(Button)) { VisualTree = border };

        Click += (_, _) => click();
        MouseEnter += (_, _) => Paint();
        MouseLeave += (_, _) => Paint();
        // Button has no event for IsPressed changes; this hook repaints when a press starts or
        // ends, which the mouse enter and leave handlers would miss.
        // The hook is held only while the button is in the tree, so removed buttons can be collected.
        EventHandler pressed = (_, _) => Paint();
        var pressedDescriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(IsPressedProperty, typeof(Button));
        Loaded += (_, _) =>
        {
            pressedDescriptor.RemoveValueChanged(this, pressed);
            pressedDescriptor.AddValueChanged(this, pressed);
        };
        Unloaded += (_, _) => pressedDescriptor.RemoveValueChanged(this, pressed);
        Paint();
    }

    public void SetGlyph(string glyph, string name)
    {
        _glyph.Text = glyph;
        AutomationProperties.SetName(this, name);
        ToolTip = name;
    }

    public void SetActive(bool active)
    {
        _active = active;
        Paint();
    }

    private void Paint()
    {
        var hot = IsMouseOver || IsPressed;
        // Both the hovered and pressed states of a danger button use fixed fills that ignore the
        // theme.
        if (_danger && hot)
        {
            Background = KrColors.Frozen(IsPressed ? ClosePressed : CloseHover);
            _glyph.Foreground = Brushes.White;
            return;
        }

        // Other buttons tint the primary text color, passing 0.12 when pressed and 0.07 on hover,
        // and go transparent at rest.
        Background = hot
            ? KrColors.Tint(KrColor.TextPrimary, IsPressed ? 0.12 : 0.07)
            : Brushes.Transparent;
        // The disabled ink appears only when the window is inactive and the button is not hot; for
        // example, hovering Minimize on an inactive window still shows the primary ink.
        _glyph.Foreground = KrColors.Brush(_active || hot ? KrColor.TextPrimary : KrColor.TextDisabled);
    }
}
