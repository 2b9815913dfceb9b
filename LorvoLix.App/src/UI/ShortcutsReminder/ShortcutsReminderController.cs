/*
 * Runs a floating bubble window and a pop-up pane window that lists shortcuts and lights the keys
 * in use. Mouse handlers on the bubble read each press as a click that toggles the pane or a
 * hold-and-move that drags the bubble, which is then clamped onto a monitor and reported through
 * OnMoved. Opening the pane polls the keypad, rebuilds the board, seats the pane beside the bubble
 * and starts outside-click and raw-key watches; closing disposes them and fades the pane out. Lamp
 * state lives in one ShortcutsReminderLights object that the key handlers, the unlight timer and
 * every redraw share. Theme and display changes arrive through static events, so Dispose must run
 * to unsubscribe them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using LorvoLix.App.Platform;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Models;
using LorvoLix.Core.Settings;
using LorvoLix.Core.ShortcutsReminder;
using Microsoft.Win32;

namespace LorvoLix.App.UI.ShortcutsReminder;

/// <summary>
/// The key helper on the desktop: a floating bubble that opens a pane listing
/// the app's shortcuts, lighting each one up as it's used. Both the bubble and
/// the pane are floating, non-activating windows placed in physical pixels on
/// the bubble's monitor; the pane's board comes from
/// <c>ShortcutsReminderViews</c>.
/// </summary>
internal sealed class ShortcutsReminderController : IDisposable
{
  /// <summary>
  /// Move within this much of the press point and it is still a press - a
  /// jittery finger must not drag the bubble.
  /// </summary>
  private const double ClickSlop = 5;

  /// <summary>
  /// Holding the bubble longer than this and then moving it picks it up to
  /// carry it; a press let go any sooner toggles the pane.
  /// </summary>
  public static readonly TimeSpan HoldDuration = TimeSpan.FromSeconds(0.35);

  /// <summary>
  /// Until the pane first opens, the board is built as if no keypad were connected, because the
  /// keypad is only polled in Open.
  /// </summary>
  public ShortcutsReminderController(AppSettings settings, bool includesReadText) {
    _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    _includesReadText = includesReadText;
    _content = ShortcutsReminderContent.Make(settings, includesReadText, keypadConnected: false);
    Kit.KrTheme.Changed += OnThemeChanged;
    SystemEvents.DisplaySettingsChanged += OnDisplaysChanged;
  }

  /// <summary>
  /// The pane's hide action was used: the owner turns the widget off.
  /// </summary>
  public Action? OnHide { get; set; }

  /// <summary>
  /// The bubble was put down after a drag: where it now rests, clamped onto a
  /// monitor, so the place can be remembered.
  /// </summary>
  public Action<PointD>? OnMoved { get; set; }

  /// <summary>
  /// Whether a keypad is connected, asked each time the pane opens so the pane
  /// lists what is plugged in now.
  /// </summary>
  public Func<bool> KeypadConnected { get; set; } = () => false;

  /// <summary>
  /// The bubble's window, or null while the widget is hidden.
  /// </summary>
  internal Window? BubbleWindow => _bubble;

  /// <summary>
  /// The pane's window, once the pane has been opened.
  /// </summary>
  internal Window? CardWindow => _card;

  /// <summary>
  /// The pane's key lamps.
  /// </summary>
  internal ShortcutsReminderLights Lights => _lights;

  /// <summary>
  /// The single lamp state for the pane; ShortcutUsed, OnKey and the unlight timer change it, and
  /// RedrawCard reads it.
  /// </summary>
  private readonly ShortcutsReminderLights _lights = new(clock: null);

  /// <summary>
  /// Created lazily by ScheduleUnlight and reused, so there is at most one pending unlight tick.
  /// </summary>
  private System.Windows.Threading.DispatcherTimer? _unlight;

  /// <summary>
  /// Always assigned in the constructor before any use, then rebuilt by RefreshContent.
  /// </summary>
  private ShortcutsReminderContent _content = null!;
  private bool _includesReadText;

  /// <summary>
  /// Polled when the pane opens.
  /// </summary>
  private bool _keypadConnected;
  /// <summary>
  /// _isOpen gates key handling and redraws; _isMoving is true only between BeginMove and EndMove;
  /// _pressed is true from a bubble press until release or capture loss.
  /// </summary>
  private bool _isOpen;
  private bool _isMoving;
  private bool _pressed;

  /// <summary>
  /// Moved past the slop while pressed: the press is not a click.
  /// </summary>
  private bool _clickCancelled;

  /// <summary>
  /// Tick count of the press gesture's start.
  /// </summary>
  private long _pressedAt;

  /// <summary>
  /// Press point relative to the bubble, in WPF units, used only for the slop test.
  /// </summary>
  private Point _pressPoint;

  /// <summary>
  /// Cursor position at the press in screen pixels; FollowPointer measures the drag from it.
  /// </summary>
  private PointD _pressScreen;

  /// <summary>
  /// Where the bubble stood when pressed, in physical pixels.
  /// </summary>
  private PointD _pressOrigin;

  /// <summary>
  /// Null while the widget is hidden; after Close the pane window stays, hidden, and only Hide
  /// drops it.
  /// </summary>
  private Window? _bubble;
  private Window? _card;

  /// <summary>
  /// The click and key watches exist only while the pane is open.
  /// </summary>
  private OutsideClickWatcher? _clickAway;

  private RawKeyboardWatcher? _keys;

  /// <summary>
  /// The settings in force. Kept so a display change can re-place the widget
  /// without the caller having to push again.
  /// </summary>
  private AppSettings _settings;

  /// <summary>
  /// The lamps lit at the last redraw, handed to the next board.
  /// </summary>
  private IReadOnlySet<HotkeyAction> _shownLit = new HashSet<HotkeyAction>();

  /// <summary>
  /// Whether the bubble is on screen.
  /// </summary>
  public bool IsShown => _bubble?.IsVisible ?? false;

  /// <summary>
  /// Whether the pane is up
  /// </summary>
  public bool IsOpen => _isOpen;

  /// <summary>
  /// Take on new settings: hide the widget when it is turned off, otherwise
  /// show the bubble and, when asked to reveal, open the pane.
  /// </summary>
  public void Apply(AppSettings settings, bool includesReadText, bool reveal = false)
  {
    // Settings are stored before RefreshContent so the board reflects them; the keypad value
    // reused is the one polled at the last Open.
    _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    _includesReadText = includesReadText;
    RefreshContent();
    if (!settings.ShortcutsReminderEnabled)
    {
      Hide();
      return;
    }
    Show();
    // Reveal only opens, so a repeated Apply never toggles an open pane shut.
    if (reveal && !_isOpen) Open();
  }

  /// <summary>
  /// A shortcut fired or was let go: light or unlight its lamp while the pane
  /// is open.
  /// </summary>
  public void ShortcutUsed(HotkeyAction action, uint key, bool pressed)
  {
    // While the pane is closed, uses are ignored, so nothing lights behind a hidden pane.
    if (!_isOpen) return;
    // Fired and Released report whether any lamp changed, and only then is the board rebuilt.
    var changed = pressed ? _lights.Fired(action, key) : _lights.Released(action);
    if (changed) RedrawCard();
    // Rescheduled even without a change, so a timer still runs for whatever lamp expires next.
    ScheduleUnlight();
  }

  private void ScheduleUnlight()
  {
    _unlight?.Stop();
    // NextExpiry is the wait until the next lamp goes out; with none left or the pane closed, no
    // timer runs.
    if (!_isOpen || _lights.NextExpiry is not { } due) return;
    _unlight ??= new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal);
    // The extra 10 ms lands the tick just past the expiry, so Expire finds the lamp due: a 250 ms
    // wait becomes 260 ms.
    _unlight.Interval = due + TimeSpan.FromMilliseconds(10);
    // Detaching first keeps exactly one handler on the reused timer.
    _unlight.Tick -= OnUnlight;
    _unlight.Tick += OnUnlight;
    _unlight.Start();
  }

  private void OnUnlight(object? sender, EventArgs e)
  {
    _unlight?.Stop();
    // Each tick expires due lamps and reschedules, and the chain ends once NextExpiry is null.
    if (_lights.Expire()) RedrawCard();
    ScheduleUnlight();
  }

  /// <summary>
  /// Raise the bubble, placing it before it becomes visible.
  /// </summary>
  private void Show()
  {
    // The bubble window is made once and reused until Hide closes it.
    _bubble ??= MakeBubble();
    if (_bubble.IsVisible) return;
    // PlaceBubble needs real bounds, which exist only once the window is shown, so the bubble is
    // shown transparent, moved, then made opaque to hide the jump from its first spot.
    _bubble.Opacity = 0;
    _bubble.Show();
    PlaceBubble();
    _bubble.Opacity = 1;
  }

  private void Hide()
  {
    // Close runs first so the watches and timer are released before the windows go; both fields
    // are nulled because a closed WPF window cannot be shown again.
    Close();
    _bubble?.Close();
    _bubble = null;
    _card?.Close();
    _card = null;
  }

  private Window MakeBubble()
  {
    var window = NewFloatingWindow(Loc.L("Key helper"));
    // The bubble's look depends on _isOpen and _isMoving, so RedrawBubble rebuilds it whenever
    // either changes.
    window.Content = ShortcutsReminderViews.Bubble(_isOpen, _isMoving, Toggle);
    window.PreviewMouseLeftButtonDown += OnBubbleDown;
    window.PreviewMouseMove += OnBubbleMove;
    window.PreviewMouseLeftButtonUp += OnBubbleUp;
    // Losing the capture ends the gesture; a carried bubble is put down where it is.
    window.LostMouseCapture += (_, _) =>
    {
      var wasMoving = _isMoving;
      _pressed = false;
      if (wasMoving) EndMove();
    };
    return window;
  }

  private static Window NewFloatingWindow(string title)
  {
    // Windows start at the work area's top-left corner only until the placement code moves them in
    // physical pixels.
    var window = new Window { Title = title, WindowStartupLocation = WindowStartupLocation.Manual };
    window.Focusable = false;
    window.Left = SystemParameters.WorkArea.Left;
    window.Top = SystemParameters.WorkArea.Top;
    KrFloatingSurface.ConfigureWindow(window);
    FloatingNative.MakeNonActivating(window);
    return window;
  }

  private void RedrawBubble()
  {
    if (_bubble is null) return;
    _bubble.Content = ShortcutsReminderViews.Bubble(_isOpen, _isMoving, Toggle);
  }

  private void Toggle()
  {
    if (_isOpen) Close();
    else Open();
  }

  /// <summary>
  /// Open the pane and arm what it needs: an outside click closes it, and the
  /// keys light their caps. A click on the bubble or the visible pane is not
  /// outside.
  /// </summary>
  private void Open()
  {
    // The pane opens only beside a visible bubble.
    if (_bubble is not { } b || !b.IsVisible) return;
    // The keypad is polled before RefreshContent so this opening lists what is plugged in now.
    _keypadConnected = SafeKeypad();
    RefreshContent();
    _isOpen = true;
    // Each opening starts dark: lamps are cleared and the previous lit set is emptied before the
    // first redraw.
    _lights.Clear();
    _card ??= NewFloatingWindow(Loc.L("Key shortcuts"));
    _shownLit = new HashSet<HotkeyAction>();
    RedrawCard();
    // A hidden pane is shown transparent and laid out first, so PlaceCard reads its measured size
    // before AnimateCard fades it in.
    if (!_card.IsVisible) { _card.Opacity = 0; _card.Show(); }
    _card.UpdateLayout();
    PlaceCard();
    AnimateCard(open: true);
    RedrawBubble();

    // A fresh outside-click watch per opening; Close disposes it.
    _clickAway = new OutsideClickWatcher(IsOnOurWindows, Close, b.Dispatcher);
    try
    {
      // If the key watch cannot start, the failure is logged and the pane stays open without live
      // lamps while the click-away watch stays armed.
      _keys = new RawKeyboardWatcher(_card, OnKey);
      // Modifiers already held when the pane opens are lit at once instead of waiting for the next
      // key event.
      if (_lights.SetHeld(RawKeyboardWatcher.HeldModifiers())) RedrawCard();
    }
    catch (Exception e) { Diagnostics.Log($"[key-helper] no key watch: {e.Message}"); }
  }

  private void Close()
  {
    // Closing twice does nothing, so Hide and BeginMove may call this freely.
    if (!_isOpen) return;
    _isOpen = false;
    _clickAway?.Dispose();
    _clickAway = null;
    _keys?.Dispose();
    _keys = null;
    _lights.Clear();
    // The lamps were just cleared, so a pending unlight tick has nothing to do.
    _unlight?.Stop();
    AnimateCard(open: false);
    RedrawBubble();
  }

  /// <summary>
  /// Fade the pane in with a short rise, or fade it out and hide it.
  /// </summary>
  private void AnimateCard(bool open)
  {
    if (_card is not { } card) return;
    var below = 8.0;
    // The rise goes away from the bubble: up when the pane sits above it,
    // down when below.
    if (FloatingNative.Bounds(card) is { } cb && _bubble is not null
        && FloatingNative.Bounds(_bubble) is { } bb && cb.Y > bb.Y) below = -8;
    // The existing translate transform is reused so opening, closing and RedrawCard all act on the
    // same object; closing a pane that sits below the bubble moves it from 0 to -4 while it fades.
    var lift = card.Content is FrameworkElement content
      ? content.RenderTransform as System.Windows.Media.TranslateTransform ?? new System.Windows.Media.TranslateTransform()
      : null;
    if (lift is not null && card.Content is FrameworkElement fe && fe.RenderTransform != lift) fe.RenderTransform = lift;
    if (open)
    {
      card.Opacity = 0;
      if (lift is not null) lift.Y = below;
      KrMotion.Animate(card, UIElement.OpacityProperty, 1, KrMotionCurve.Easing);
      if (lift is not null)
        KrMotion.Animate(lift, System.Windows.Media.TranslateTransform.YProperty, 0, KrMotionCurve.Easing);
    }
    else
    {
      // Hidden only once the animation ends, and only if nothing reopened the
      // pane in the meantime.
      KrMotion.Animate(card, UIElement.OpacityProperty, 0, KrMotionCurve.EasingIn, () =>
      {
        if (!_isOpen && ReferenceEquals(_card, card)) card.Hide();
      });
      if (lift is not null)
        KrMotion.Animate(lift, System.Windows.Media.TranslateTransform.YProperty, below / 2, KrMotionCurve.EasingIn);
    }
  }

  /// <summary>
  /// The keypad probe is the owner's; a failing probe counts as none.
  /// </summary>
  private bool SafeKeypad()
  {
    try { return KeypadConnected(); }
    catch (Exception) { return false; }
  }

  // ------------------------------------------------------------------
  // Board
  // ------------------------------------------------------------------

  private void RefreshContent() =>
    _content = ShortcutsReminderContent.Make(_settings, _includesReadText, _keypadConnected);

  /// <summary>
  /// Rebuild the pane's board from the content and the lamps.
  /// </summary>
  private void RedrawCard()
  {
    // A closed pane is not rebuilt, so theme changes and late key events cost nothing while it is
    // hidden.
    if (_card is null || !_isOpen) return;
    // The open animation's rise lives on the content's transform; carry it
    // across so a redraw mid-rise does not snap the pane to its seat.
    var carried = (_card.Content as FrameworkElement)?.RenderTransform as System.Windows.Media.TranslateTransform;
    // The new board gets the set lit at the previous redraw, and then the set lit now is
    // snapshotted for the next one.
    var surface = KrFloatingSurface.Shadowed(ShortcutsReminderViews.Card(_content, _lights, Close, HideFromCard, _shownLit));
    if (carried is not null && surface is not null) surface.RenderTransform = carried;
    _card.Content = surface;
    _shownLit = _lights.LitActions.ToHashSet();
  }

  /// <summary>
  /// The pane's hide action: close the pane and leave hiding the widget to the
  /// owner.
  /// </summary>
  private void HideFromCard()
  {
    // The pane closes first, then the owner decides whether to hide the whole widget.
    Close();
    OnHide?.Invoke();
  }

  /// <summary>
  /// A raw key went down or up while the pane is open: track the held
  /// modifiers and let go of lamps whose keys are up.
  /// </summary>
  private void OnKey(uint vk, bool down)
  {
    if (!_isOpen) return;
    // The polled modifier state may not yet reflect this event, so the event's own key overrides
    // it: a Shift-up clears the Shift bit even if polling still reports it down.
    var held = RawKeyboardWatcher.HeldModifiers();
    var m = RawKeyboardWatcher.ModifierOf(vk);
    if (m != 0) held = down ? held | m : held & ~m;
    var changed = _lights.SetHeld(held);
    // Only a release can let go of the lamps tied to that key.
    if (!down) changed |= _lights.KeyUp(vk);
    // Keys other than this one are read from the keyboard's current state.
    if (_lights.Settle(key => key == vk ? down : RawKeyboardWatcher.IsDown(key)))
      changed = true;
    if (changed) RedrawCard();
    ScheduleUnlight();
  }

  // ------------------------------------------------------------------
  // Click-away, clicking the bubble, and dragging it
  // ------------------------------------------------------------------

  /// <summary>
  /// Whether a screen point, in physical pixels, is on the bubble or on the
  /// visible pane.
  /// </summary>
  private bool IsOnOurWindows(int x, int y) =>
    Contains(_bubble, x, y) || ((_card?.IsVisible ?? false) && Contains(_card, x, y));

  /// <summary>
  /// False when no bounds come back for the window.
  /// </summary>
  private static bool Contains(Window? window, int x, int y) =>
    FloatingNative.Bounds(window) is { } r && r.Contains(x, y);

  /// <summary>
  /// A click on the bubble opens and closes the pane, with no modifier.
  /// </summary>
  private void OnBubbleDown(object sender, MouseButtonEventArgs e)
  {
    // Time, local point, screen point and bubble origin are all taken at the press; with no
    // bounds, the cursor point stands in for the origin.
    if (_bubble is not { } bubble) return;
    _pressed = true;
    _clickCancelled = false;
    _pressedAt = Environment.TickCount64;
    _pressPoint = e.GetPosition(bubble);
    var cursor = System.Windows.Forms.Cursor.Position;
    _pressScreen = new PointD(cursor.X, cursor.Y);
    _pressOrigin = FloatingNative.Bounds(bubble) is { } r
      ? new PointD(r.X, r.Y) : _pressScreen;
    // Capturing keeps move and up events coming to the bubble when the pointer leaves it mid-drag;
    // marking the press handled keeps it from the bubble's content, so the toggle comes from
    // OnBubbleUp.
    bubble.CaptureMouse();
    e.Handled = true;
  }

  /// <summary>
  /// Moving past <see cref="ClickSlop"/> cancels the click; once the press has
  /// been held for <see cref="HoldDuration"/> it picks the bubble up and
  /// carries it.
  /// </summary>
  private void OnBubbleMove(object sender, MouseEventArgs e)
  {
    if (!_pressed || _bubble is null || e.LeftButton != MouseButtonState.Pressed) return;
    if (_isMoving)
    {
      FollowPointer();
      return;
    }
    var p = e.GetPosition(_bubble);
    // Movement within 5 units on both axes is still a press: a shift of (3, 4) is ignored, and (6,
    // 0) cancels the click.
    if (Math.Abs(p.X - _pressPoint.X) <= ClickSlop && Math.Abs(p.Y - _pressPoint.Y) <= ClickSlop) return;
    _clickCancelled = true;
    // A move before the hold time cancels the click without lifting the bubble: moving at 200 ms
    // does nothing more, and a later move past 350 ms starts the carry.
    if (Environment.TickCount64 - _pressedAt < (long)HoldDuration.TotalMilliseconds) return;
    BeginMove();
    FollowPointer();
  }

  /// <summary>
  /// Let go: put down a carried bubble, or toggle the pane on a quick, still
  /// click.
  /// </summary>
  private void OnBubbleUp(object sender, MouseButtonEventArgs e)
  {
    if (!_pressed || _bubble is null) return;
    _pressed = false;
    _bubble.ReleaseMouseCapture();
    e.Handled = true;
    if (_isMoving) { EndMove(); return; }
    // A long press is not a click, moved or not.
    bool held = Environment.TickCount64 - _pressedAt >= (long)HoldDuration.TotalMilliseconds;
    if (!_clickCancelled && !held) Toggle();
  }

  /// <summary>
  /// Taking the bubble up closes the pane.
  /// </summary>
  private void BeginMove()
  {
    if (_bubble is null) return;
    // The pane is closed before carrying, so it never hangs beside a moving bubble.
    Close();
    _isMoving = true;
    RedrawBubble();
  }

  /// <summary>
  /// The bubble follows the pointer by the distance it has moved since the
  /// press.
  /// </summary>
  private void FollowPointer()
  {
    if (_bubble is null) return;
    var cursor = System.Windows.Forms.Cursor.Position;
    // New spot equals the press origin plus the cursor's travel: origin (1000, 600), press at
    // (1020, 620), cursor at (1100, 650) gives (1080, 630).
    FloatingNative.MoveTo(_bubble,
      (int)Math.Round(_pressOrigin.X + (cursor.X - _pressScreen.X)),
      (int)Math.Round(_pressOrigin.Y + (cursor.Y - _pressScreen.Y)));
  }

  /// <summary>
  /// The pane's seat is not remembered (<see cref="PlaceCard"/> anchors it to
  /// the bubble when it opens), and a resting widget must be fully on a monitor
  /// no matter what the drag did: clamp onto the monitor it ended on.
  /// </summary>
  private void EndMove()
  {
    if (_bubble is null) return;
    _isMoving = false;
    RedrawBubble();
    if (FloatingNative.Bounds(_bubble) is { } r)
    {
      // Falls back to the primary monitor; with no work area found, the spot is kept as dropped
      // but still reported.
      var monitor = MonitorIdentity.ForBounds(r) ?? Primary();
      var origin = new PointD(r.X, r.Y);
      if (monitor?.WorkArea is { } work)
        origin = ShortcutsReminderPlacement.Clamp(origin, r.Width, r.Height, ToRect(work));
      // The clamped spot is truncated to whole pixels, and that same spot is what OnMoved reports.
      FloatingNative.MoveTo(_bubble, (int)origin.X, (int)origin.Y);
      OnMoved?.Invoke(origin);
    }
  }

  /// <summary>
  /// A remembered seat is checked against where the monitors are NOW - the
  /// place may have been unplugged, and a widget left off every screen is one
  /// nobody can reach.
  /// </summary>
  private void PlaceBubble()
  {
    // Placement needs the shown window's real size, so a zero-width bubble is left where it is.
    if (_bubble is not { } bubble || FloatingNative.Bounds(bubble) is not { Width: > 0 } size) return;
    var monitors = MonitorIdentity.All();
    if (_settings.ShortcutsReminderOrigin is { } remembered
        && ShortcutsReminderPlacement.IsOnScreen(
          remembered, size.Width, size.Height, monitors.Select(m => ToRect(m.WorkArea))))
    {
      FloatingNative.MoveTo(bubble, (int)remembered.X, (int)remembered.Y);
      return;
    }
    // No remembered corner, or it is no longer on any monitor: the default
    // corner of the primary monitor, inset by that monitor's scale.
    var primary = monitors.FirstOrDefault(m => m.IsPrimary) ?? monitors.FirstOrDefault();
    if (primary is null) return;
    // The corner inset grows with the monitor's scale: 14 pixels at 100 % becomes 21 at 150 %.
    var margin = 14 * primary.Scale;
    var origin = ShortcutsReminderPlacement.DefaultOrigin(ToRect(primary.WorkArea), size.Width, size.Height, margin);
    FloatingNative.MoveTo(bubble, (int)Math.Round(origin.X), (int)Math.Round(origin.Y));
  }

  /// <summary>
  /// Seat the open pane beside the bubble, within the work area of the
  /// bubble's monitor, in physical pixels.
  /// </summary>
  private void PlaceCard()
  {
    if (_bubble is not { } bubble || _card is not { } card) return;
    if (FloatingNative.Bounds(bubble) is not { } b
      || FloatingNative.Bounds(card) is not { Width: > 0 } size) return;
    if ((MonitorIdentity.ForBounds(b) ?? Primary()) is not { } monitor) return;
    var scale = monitor.Scale;
    var margin = 6 * scale;
    // The pane's window carries its shadow around the plate: place the plate,
    // and let the shadow reach past the work area's edge.
    var shadow = KrTheme.IsHighContrast ? 0 : KrFloatingSurface.ShadowMargin * scale;
    // The anchor is the bubble shrunk by the margin on every side, so the pane may overlap its
    // rim: a 48-pixel bubble at scale 1 gives a 36-pixel anchor.
    var overlap = new RectD(b.X + margin, b.Y + margin, b.Width - 2 * margin, b.Height - 2 * margin);
    var desk = ToRect(monitor.WorkArea);
    // Size is adjusted by the shadow so the plate is placed within the work area; subtracting the
    // shadow afterwards turns the plate's origin back into the window's.
    var origin = ShortcutsReminderPlacement.CardOrigin(overlap, size.Width - 2 * shadow, size.Height - 2 * shadow, desk, 8 * scale);
    FloatingNative.MoveTo(card, (int)Math.Round(origin.X - shadow), (int)Math.Round(origin.Y - shadow));
  }

  private void OnDisplaysChanged(object? sender, EventArgs e)
  {
    // The display event does not arrive on the UI thread; the windows belong
    // to it.
    _bubble?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
    {
      if (_bubble is null || !_bubble.IsVisible) return;
      // A bubble the change left off every monitor goes to the default corner:
      // the remembered corner is set aside for this one placement.
      if (FloatingNative.Bounds(_bubble) is { } b
        && !ShortcutsReminderPlacement.IsOnScreen(
          new PointD(b.X, b.Y), b.Width, b.Height, MonitorIdentity.All().Select(m => ToRect(m.WorkArea))))
      {
        // Settings are swapped for a copy with no origin just for this placement and then
        // restored; OnMoved is not raised, so the remembered corner is not overwritten.
        var remembered = _settings;
        _settings = CloneWithoutOrigin(remembered);
        PlaceBubble();
        _settings = remembered;
      }
      // The open pane follows the bubble to its new spot.
      if (_isOpen) PlaceCard();
    });
  }

  private static AppSettings CloneWithoutOrigin(AppSettings settings)
  {
    var clone = settings.Clone();
    clone.ShortcutsReminderOrigin = null;
    return clone;
  }

  private void OnThemeChanged(object? sender, EventArgs e)
  {
    // Repaint in place.
    _bubble?.Dispatcher.BeginInvoke(() => { RedrawBubble(); RedrawCard(); });
  }

  private static MonitorInfo? Primary()
  {
    var all = MonitorIdentity.All();
    // Null only when no monitors are reported.
    return all.FirstOrDefault(m => m.IsPrimary) ?? all.FirstOrDefault();
  }

  private static RectD ToRect(System.Drawing.Rectangle r) => new(r.X, r.Y, r.Width, r.Height);

  public void Dispose()
  {
    // The handlers are on static events, which hold this object until they are removed.
    KrTheme.Changed -= OnThemeChanged;
    SystemEvents.DisplaySettingsChanged -= OnDisplaysChanged;
    Hide();
  }
}
