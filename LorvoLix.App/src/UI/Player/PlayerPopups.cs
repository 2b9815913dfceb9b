/*
 * Holds two pieces: PlayerFlyout, a floating window that shows a panel beside a button's screen
 * rectangle, and PlayerMenu, a stack of rows along with the builders for the voice and More
 * panels. A flyout starts far off screen and is shown without focus. It is placed on Open and
 * again whenever its size changes, flipping above or below and clamping to the monitor's work
 * area. Every close goes through CloseFlyout: Escape, an outside click seen by the watcher, the
 * materials callback, or losing activation when the panel took focus. A menu raises Chosen before
 * each row's action so the panel that owns it can close first.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LorvoLix.App.Platform;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Player;
using LorvoLix.Core.Settings;
using LorvoLix.App.UI.Kit;
using Point = System.Drawing.Point;
using SystemColors = System.Windows.SystemColors;

namespace LorvoLix.App.UI.Player;

/// <summary>
/// The Player's flyout panel.
///
/// A flyout used to be a <c>Controls.Primitives.Popup</c>. A popup is never activated, so it
/// does not take keyboard focus and is not in the window's focus scope: its content rendered
/// concrete selection colours and lost its parent's language direction, and
/// nothing inside it could be operated from the keyboard.
///
/// This class makes the panel its own ordinary window next to the player. Activation is kept
/// apart from presentation:
/// <list type="bullet">
/// <item><description>
/// TAKING focus stole it from the player reading in another window - so the Esc the player
/// was using to stop had to be swallowed on every panel. A panel that did not ask for
/// keyboard focus is now never activated.
/// </description></item>
/// <item><description>
/// Placement runs again once the panel has measured. Asking before that gave it a height it
/// did not have, so it opened below the cursor and covered the button that had been pressed.
/// </description></item>
/// <item><description>
/// The outside-click check counts the anchor as well as the panel's own bounds, so a click on
/// the button that opened it does not close it from underneath.
/// </description></item>
/// </list>
/// </summary>
internal sealed class PlayerFlyout : Window
{
    /// <summary>
    /// The opening button's rectangle in physical pixels; Place positions against it, and the
    /// outside-click check counts it as inside.
    /// </summary>
    private readonly Rectangle _anchor;
    private readonly bool _opensDown;
    private readonly bool _centred;
    /// <summary>
    /// When false the window is never activated, so it keeps focus off the panel and the
    /// Deactivated close never applies.
    /// </summary>
    private readonly bool _takesFocus;
    private OutsideClickWatcher? _watcher;
    /// <summary>
    /// Set before Close and again in OnClosed, so repeated close requests, including ones arriving
    /// during the close, do nothing.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Set only by the Escape handler, so callers can tell that close apart from the others.
    /// </summary>
    private bool _escaped;

    public PlayerFlyout(string name, UIElement content, Rectangle anchor, bool opensDown, bool centred,
        bool takesFocus, Thickness? padding = null)
    {
        _anchor = anchor;
        _opensDown = opensDown;
        _centred = centred;
        _takesFocus = takesFocus;

        KrFloatingSurface.ConfigureWindow(this);
        WindowStartupLocation = WindowStartupLocation.Manual;

        // Off screen until placement runs, so a panel never flashes at its corner before it has been measured.
        Left = -32000;
        Top = -32000;

        Title = name;
        AutomationProperties.SetName(this, name);

        // A submenu opens from the Speed and Volume commands of a panel whose direction the
        // player may have chosen, so it follows the language the panel was opened in.
        FlowDirection = InterfaceDirection.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        UseLayoutRounding = true;
        Content = KrFloatingSurface.Wrap(content, KrRadius.Lg, padding ?? default);

        // The arrow keys and Tab move between the rows and wrap around inside the panel.
        KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Cycle);
        KeyboardNavigation.SetDirectionalNavigation(this, KeyboardNavigationMode.Cycle);

        // Non-activating so a click on the player, on the speed or on the volume keeps the
        // focus where it was.
        FloatingNative.MakeNonActivating(this);
        // CloseFlyout is handed over as the callback, so this path also closes through the
        // single-close guard.
        KrMaterials.Follow(this, KrBackdrop.None, CloseFlyout);

        // Escape is Stop by default, so it closes this panel and only this panel.
        PreviewKeyDown += OnPreviewKeyDown;

        // The panel has been measured, so its real size is known. Placing it now rather than
        // in the constructor stops the first open sliding down once the content settles.
        SizeChanged += (_, _) => Place();
        // Only a panel that took focus can lose it; a non-activating one never gets here.
        Deactivated += (_, _) =>
        {
            // Pressing Tab out of the row is how a keyboard player leaves the panel, and the
            // window they reached is already active when the close runs. A non-activating
            // panel never receives Deactivated at all.
            if (_takesFocus) CloseFlyout();
        };
    }

    /// <summary>True when the panel took keyboard focus, so losing it is intended.</summary>
    public bool TookFocus => _takesFocus;

    /// <summary>True when the panel was closed with Escape rather than some other way.</summary>
    public bool ClosedWithEscape => _escaped;

    /// <summary>Shows the window and keeps the activation and the presentation apart.</summary>
    public void Open()
    {
        // Visible but never take keyboard focus and hidden off the monitor - the reported
        // white flash at the panel's last place.
        UnfocusedShow.Show(this);
        // Place returns early while the window has no width, so for a panel not yet measured it is
        // the SizeChanged call that positions it.
        Place();

        // A panel that does not take focus stops here, visible but never activated.
        if (!_takesFocus) return;
        // The player is non-activating, so opening the menu must take focus explicitly.
        FloatingNative.Activate(FloatingNative.Handle(this));
        // Both the native activation and WPF's Activate are called, because the player is
        // non-activating and focus must be taken explicitly.
        Activate();

        // Focus the first row directly rather than waiting for a deferred call, so the test
        // that opens a panel sees the state a keyboard player does.
        this.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
    }

    /// <summary>Closes once, no matter how many things ask it to.</summary>
    public void CloseFlyout()
    {
        // Close is reached at most once from here; OnClosed also sets the flag for closes started
        // elsewhere.
        if (_closing) return;
        _closing = true;
        Close();
    }

    /// <summary>
    /// Starts watching for clicks outside the panel and the button it was opened from.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Created here because the native window exists from this point, which the bounds check in
        // IsInside needs.
        _watcher = new OutsideClickWatcher(IsInside, CloseFlyout, Dispatcher);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Marks the window as closing so any later request is ignored, and disposes the watcher so
        // it stops calling back.
        _closing = true;
        _watcher?.Dispose();
        _watcher = null;
        base.OnClosed(e);
    }

    private bool IsInside(int x, int y)
    {
        // The anchor is checked first, so a click on the opening button counts as inside and does
        // not close the panel.
        if (_anchor.Contains(new Point(x, y))) return true;
        // If the window's bounds cannot be read, only the anchor counts as inside.
        return FloatingNative.Bounds(this) is { } bounds && bounds.Contains(new Point(x, y));
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // Handled in the preview pass, so the Escape stops at the panel and closes only it.
        e.Handled = true;
        _escaped = true;
        CloseFlyout();
    }

    private void Place()
    {
        // Without a measured width nothing is moved, and the window stays where it was, off screen
        // on first open.
        if (FloatingNative.Bounds(this) is not { Width: > 0 } size) return;

        // The whole controller works in physical pixels; `PlayerWindow` positions this window
        // with `FloatingNative.MoveTo` the same way. Giving the window a device-independent
        // Left/Top instead scaled it a second time and pushed it off the anchor.
        var monitor = MonitorIdentity.ForBounds(_anchor);
        // A scale of 1.0 is used when no monitor is found for the anchor.
        var scale = monitor?.Scale ?? 1.0;
        // The shadow margin scaled to pixels and dropped in high contrast; subtracting it lines up
        // the visible edge rather than the shadow's edge.
        var overshoot = (int)Math.Round((KrTheme.IsHighContrast ? 0 : KrFloatingSurface.ShadowMargin) * scale);
        // At 150% scale this is a 12-pixel gap.
        var gap = (int)Math.Round(8 * scale);

        var leftToRight = FlowDirection == FlowDirection.LeftToRight;
        // Centred panels sit midway under the anchor: anchor Left 100, Width 40, panel 200 wide
        // gives 100 + 20 - 100 = 20. Otherwise the left edge aligns in left-to-right and the right
        // edge in right-to-left.
        var x = _centred
            ? _anchor.Left + _anchor.Width / 2 - size.Width / 2
            : leftToRight ? _anchor.Left - overshoot
                          : _anchor.Right + overshoot - size.Width;
        var below = _anchor.Bottom + gap - overshoot;
        var above = _anchor.Top - gap + overshoot - size.Height;
        var y = _opensDown ? below : above;

        // With no known monitor the panel is moved with no flip and no clamp.
        if (monitor is not { } m)
        {
            FloatingNative.MoveTo(this, x, y);
            return;
        }

        var area = m.WorkArea;

        // Flip rather than running off the bottom of the screen, and the other way round.
        if (!_opensDown && above + overshoot < area.Top) y = below;
        if (_opensDown && below + size.Height - overshoot > area.Bottom) y = above;

        // Clamps keep the visible panel inside the work area; Math.Max keeps the upper bound at
        // least the lower, so a panel wider than the area sits at its left edge. With area 0 to
        // 1000, overshoot 10 and width 300, x stays within -10 to 710.
        x = Math.Clamp(x, area.Left - overshoot, Math.Max(area.Left - overshoot, area.Right + overshoot - size.Width));
        y = Math.Clamp(y, area.Top - overshoot, Math.Max(area.Top - overshoot, area.Bottom + overshoot - size.Height));
        FloatingNative.MoveTo(this, x, y);
    }
}

/// <summary>
/// A panel's list of rows. Each row is already a button, so this only adds the structure the
/// observed panel drew - headers, rules - and keeps the named-way rule enforced in one place.
/// </summary>
public sealed class PlayerMenu : StackPanel
{
    public PlayerMenu(string name)
    {
        // Every panel is at least this wide, whatever its labels.
        MinWidth = 240;
        AutomationProperties.SetName(this, name);
        // The arrow keys wrap from the last row to the first and back.
        KeyboardNavigation.SetDirectionalNavigation(this, KeyboardNavigationMode.Cycle);
    }

    /// <summary>
    /// Raised whenever a row is chosen, before its action runs, so the panel that owns this
    /// list can close itself.
    /// </summary>
    public event Action? Chosen;

    /// <summary>
    /// Only the rows; headers, info lines and separators are skipped.
    /// </summary>
    public IEnumerable<PlayerMenuRow> Rows => Children.OfType<PlayerMenuRow>();

    public void AddHeader(string text)
    {
        var label = KrType.Text(text, KrTextStyle.Caption, KrColor.FaintText);
        label.Margin = KrLayout.Edges(8, 4, 8, 4);
        // High contrast swaps the faint colour for the system text brush so the header stays
        // readable.
        if (KrTheme.IsHighContrast) label.Foreground = SystemColors.WindowTextBrush;
        Children.Add(label);
    }

    /// <summary>Secondary text. A label rather than a button, so it cannot be activated.</summary>
    public void AddInfo(string text)
    {
        var label = KrType.Text(text, KrTextStyle.Small, KrColor.Text);
        label.Margin = KrLayout.Edges(32, 2, 12, 4);
        if (KrTheme.IsHighContrast) label.Foreground = SystemColors.WindowTextBrush;
        Children.Add(label);
    }

    public void AddSeparator()
    {
        var rule = KrLayout.Hairline();
        rule.Margin = KrLayout.Pad(0, 4);
        if (KrTheme.IsHighContrast) rule.Background = SystemColors.WindowTextBrush;
        Children.Add(rule);
    }

    public PlayerMenuRow AddAction(string label, Action action, bool enabled = true)
    {
        // A disabled row is still added, so the panel keeps its order and shows the action as
        // unavailable.
        return Add(new PlayerMenuRow(label, PlayerMenuRowKind.Action) { IsEnabled = enabled }, action);
    }

    public PlayerMenuRow AddCheck(string label, bool isChecked, Action action)
    {
        return Add(new PlayerMenuRow(label, PlayerMenuRowKind.Check, isChecked), action);
    }

    public PlayerMenuRow AddChoice(string label, bool isChosen, Action action, string? detail = null)
    {
        return Add(new PlayerMenuRow(label, PlayerMenuRowKind.Choice, isChosen, detail), action);
    }

    private PlayerMenuRow Add(PlayerMenuRow row, Action action)
    {
        // Chosen runs before the row's action, so the owner can close the panel before the action
        // opens anything else.
        row.Click += (_, _) =>
        {
            Chosen?.Invoke();
            action();
        };
        Children.Add(row);
        return row;
    }

    // A panel of Buttons is indistinguishable from a page of them to the control's own
    // peer, so the list declares itself a menu.
    protected override AutomationPeer OnCreateAutomationPeer() => new MenuPeer(this);

    private sealed class MenuPeer : FrameworkElementAutomationPeer
    {
        public MenuPeer(PlayerMenu owner) : base(owner)
        {
        }

        /// <summary>
        /// Screen readers are told this is a menu rather than a group of buttons.
        /// </summary>
        protected override AutomationControlType GetAutomationControlTypeCore() =>
            AutomationControlType.Menu;

        protected override string GetClassNameCore() => "PlayerMenu";
    }

    // --- What each panel offers, as data -------------------------------------

    /// <summary>The voice panel: every voice the player can pick, in the observed order.</summary>
    public static PlayerMenu Voices(PlayerInfo? info, Action<TtsEngineKind> select, Action openSettings)
    {
        // The list's accessible name and its visible header are the same text.
        var menu = new PlayerMenu(Loc.L("Choose a voice"));
        menu.AddHeader(Loc.L("Choose a voice"));

        // A null info gives no voice rows, but the header, separator and Settings row are still
        // shown.
        foreach (var voice in info?.Voices ?? [])
        {
            var engine = voice.Engine;
            // A row is marked chosen when its engine equals the player's current engine; picking
            // it passes that engine to select.
            menu.AddChoice(voice.Name, voice.Engine == info?.Engine, () => select(engine), voice.EngineLabel);
        }

        menu.AddSeparator();
        menu.AddAction(Loc.L("Settings…"), openSettings, enabled: true);
        return menu;
    }

    /// <summary>
    /// The More panel, in the observed order.
    /// </summary>
    public static PlayerMenu More(PlayerMoreState state, PlayerMoreActions actions)
    {
        // Fails at once on null actions, before any row refers to them.
        ArgumentNullException.ThrowIfNull(actions);
        var menu = new PlayerMenu(Loc.L("More options"));

        // What the player has left, at the top where nothing about it is hidden. It is left
        // out when this client could not say.
        if (!string.IsNullOrWhiteSpace(state.Balance))
        {
            // The credit section appears only when there is text to show.
            menu.AddHeader(Loc.L("Reading credit left"));
            menu.AddInfo(state.Balance);
            menu.AddSeparator();
        }

        menu.AddCheck(Loc.L("Reading pane"), state.ReadingPaneEnabled, actions.ToggleReadingPane);
        // The export row is shown disabled when the state says export is not possible.
        menu.AddAction(Loc.L("Save Reading as Audio…"), actions.ExportAudio, state.CanExportAudio);

        menu.AddSeparator();
        menu.AddHeader(Loc.L("Player size"));

        // Checked against the preset the player is actually showing, not whatever number was
        // last stored.
        var nearest = AppSettings.SizePresets.MinBy(p => Math.Abs(p.Multiplier - state.Scale)).Multiplier;
        foreach (var (label, value) in AppSettings.SizePresets)
        {
            // Copied per preset so each row's lambda sets its own value.
            var chosen = value;
            // Compared with a tolerance, so a tiny floating-point difference still marks the
            // preset chosen.
            menu.AddChoice(Loc.L(label), Math.Abs(value - nearest) < 1e-9,
                () => actions.SetScale(chosen));
        }

        menu.AddSeparator();
        menu.AddAction(Loc.L("Settings…"), actions.OpenSettings, enabled: true);
        return menu;
    }
}
