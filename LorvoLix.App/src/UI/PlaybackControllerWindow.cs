/*
 * Hosts the floating playback pill in a window that is shown without taking focus. Pill events go
 * out through the On* callbacks, and state comes back in through the *Provider delegates. Public
 * entry points move onto the UI thread with RunOnUi and then change shared fields: shown, reading
 * and paused flags, info, and several DispatcherTimers. Placement picks a monitor and a stored
 * anchor and moves the native window in physical pixels; after a drag, the anchor is worked out
 * again and reported. Ctrl+wheel zoom takes effect at once, but the scale is written back only
 * after a pause, on hide, on close, or straight away when chosen from the More menu.
 */
using LorvoLix.App.Platform;
using LorvoLix.App.UI.Kit;
using LorvoLix.App.UI.Player;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Models;
using LorvoLix.Core.Player;
using LorvoLix.Core.Settings;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Rectangle = System.Drawing.Rectangle;

namespace LorvoLix.App.UI;

/// <summary>
/// The floating playback controller: a small pill that stays on top while the session plays.
/// A drag snaps it to the nearest anchor on its monitor (<see cref="PlayerPlacement"/>), and
/// it is an unfocused window (<see cref="FloatingNative.MakeNonActivating"/>): clicks never
/// take the foreground, a keyboard user activates it explicitly.
/// </summary>
public sealed class PlaybackControllerWindow : Window
{
    /// <summary>
    /// The open flyout and the chip that owns it. OpenChip compares them to toggle the flyout, and
    /// FlyoutClosed clears them only when the closing flyout is still this one.
    /// </summary>
    private PlayerFlyout? _flyout;
    private PlayerChip? _flyoutChip;
    /// <summary>
    /// Set only while the speed flyout is open, so SetInfoCore can push fresh values into it.
    /// </summary>
    private PlayerSpeedPopover? _speedPopover;
    /// <summary>
    /// Build gives this same instance to every pill, so the zoom survives a Rebuild.
    /// </summary>
    private readonly ScaleTransform _scaleTransform = new(1, 1);
    private double _scale = 1;
    /// <summary>
    /// Decides both where MoveToAnchor puts the window and whether flyouts open downward.
    /// </summary>
    private PlayerAnchor _anchor = PlayerAnchors.Default;
    /// <summary>
    /// Assigned by Build during construction, before any other member reads it.
    /// </summary>
    private PlayerPill _pill = null!;
    /// <summary>
    /// The first reveal uses UnfocusedShow.Show; later reveals use MakeVisible.
    /// </summary>
    private bool _everShown;
    private bool _isShown;
    /// <summary>
    /// Incremented on every show and hide. A fade-out callback hides the window only if no show or
    /// hide has happened since it started.
    /// </summary>
    private int _visibilityGeneration;
    private bool _isReading;
    private bool _isPaused;
    private bool _isPreparing;
    /// <summary>
    /// Whitespace-only summaries are stored as null.
    /// </summary>
    private string? _balance;
    private PlayerInfo? _info;
    /// <summary>
    /// The engine rate this window last sent. PlayerSpeed.Compare uses it so the user's own change
    /// is not flashed back when it returns through SetInfo.
    /// </summary>
    private float? _ownRate;
    /// <summary>
    /// Native window handle that is reactivated on Escape or hide.
    /// </summary>
    private nint _returnFocusTo;
    private DispatcherTimer? _progressTimer;
    private DispatcherTimer? _flashTimer;
    private DispatcherTimer? _applyTimer;

    /// <summary>Raised after a drag with the monitor key and the anchor the pill snapped to.</summary>
    public Action<string, PlayerAnchor>? OnAnchorChosen { get; set; }

    /// <summary>
    /// Key of the monitor the pill sits on; null until the first placement.
    /// </summary>
    private string? _monitorKey;
    /// <summary>
    /// True while DragMove blocks, so KeepAtAnchor does not reposition the window in the middle of
    /// a drag.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// Drives an animated move. It is stopped before any new move or drag.
    /// </summary>
    private DispatcherTimer? _glide;
    private static readonly TimeSpan ScaleWriteDelay = TimeSpan.FromMilliseconds(500);
    private EventHandler? _displayChanged;
    /// <summary>
    /// Non-null while a wheel zoom is waiting to be written back. ApplyScale ignores non-persistent
    /// scales during that time, so a session Show does not undo the wheel zoom.
    /// </summary>
    private DispatcherTimer? _scaleWrite;

    public Action? OnPlayPause { get; set; }
    public Action? OnSkipBackward { get; set; }
    public Action? OnSkipForward { get; set; }
    public Action? OnReplay { get; set; }
    public Action? OnClose { get; set; }
    public Action<double>? OnScaleChanged { get; set; }
    public Action<float, TtsEngineKind>? OnSpeedChange { get; set; }
    public Action? OnApplySpeed { get; set; }
    public Action<TtsEngineKind>? OnSelectEngine { get; set; }
    public Action? OnToggleReadingPane { get; set; }
    public Action? OnExportAudio { get; set; }
    public Action? OnOpenSettings { get; set; }
    public Func<bool>? CanExportAudio { get; set; }
    /// <summary>The current 0..1 reading position within the page, polled by the progress sliver.</summary>
    public Func<double?>? ProgressProvider { get; set; }
    /// <summary>The engine whose audio is still playing, if any.</summary>
    public Func<TtsEngineKind?>? PlayingEngineProvider { get; set; }
    /// <summary>
    /// Read when a speed apply is scheduled and again when it fires; any difference drops the
    /// apply.
    /// </summary>
    public Func<int>? SpeechGenerationProvider { get; set; }
    /// <summary>
    /// Stored anchors keyed by monitor key, passed to PlayerPlacement.AnchorOn.
    /// </summary>
    public Func<IReadOnlyDictionary<string, string>?>? AnchorsProvider { get; set; }
    public Func<string?>? LastMonitorProvider { get; set; }

    public PlaybackControllerWindow()
    {
        Title = Loc.L("LorvoLix player");
        KrFloatingSurface.ConfigureWindow(this);
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Parks the window far off-screen until PlaceOnScreen positions it on the first show.
        Left = -32000;
        Top = -32000;
        UseLayoutRounding = true;
        Build();
        FloatingNative.MakeNonActivating(this);
        KrMaterials.Follow(this, KrBackdrop.None, Rebuild);
        PreviewMouseWheel += OnPreviewMouseWheel;
        PreviewKeyDown += OnPreviewKeyDown;
        // SizeChanged reports DIPs; KeepAtAnchor converts them to physical pixels using the
        // monitor scale.
        SizeChanged += (_, e) => KeepAtAnchor(e.NewSize);
        // The change is handled at Background priority on the window's dispatcher. The pill stays
        // on its current monitor if that monitor still exists.
        SystemEvents.DisplaySettingsChanged += _displayChanged = (_, _) => Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            if (_isShown)
                PlaceOnScreen(true);
        });
    }
    public bool IsShown => _isShown;

    /// <summary>
    /// Brings the controller up, or updates it, with the session's playback state.
    /// </summary>
    public void Show(bool isReading, bool isPaused, bool isPreparing, double scale)
    {
        // Can be called from any thread; off the UI thread the work is queued rather than run
        // before returning.
        RunOnUi(() => ShowCore(isReading, isPaused, isPreparing, scale));
    }

    public void Hide()
    {
        RunOnUi(HideCore);
    }

    public void SetCredit(string? summary)
    {
        RunOnUi(() =>
        {
            // The pill is touched only when the normalized value actually differs.
            _balance = string.IsNullOrWhiteSpace(summary) ? null : summary;
            if (_pill.Balance != _balance)
                _pill.SetBalance(_balance);
        });
    }

    public void SetInfo(PlayerInfo info) => RunOnUi(() => SetInfoCore(info));

    public void FlashSpeed(bool announce = false) => RunOnUi(() => FlashSpeedCore(announce));

    /// <summary>Moves keyboard focus into the controller; focus goes back to <paramref name="returnTo"/> (or the current foreground window) on Escape or hide.</summary>
    public void FocusForKeyboard(nint returnTo)
    {
        RunOnUi(() =>
        {
            if (!_isShown)
                return;
            // The foreground window is read before Activate below, so the fallback is the window
            // that had focus before the controller took it.
            _returnFocusTo = returnTo != nint.Zero ? returnTo : FloatingNative.Foreground();
            FloatingNative.Activate(FloatingNative.Handle(this));
            Activate();
            // Falls back to the speed chip when play/pause is disabled, so focus always lands on
            // an enabled control.
            Keyboard.Focus(_pill.PlayPauseButton.IsEnabled ? _pill.PlayPauseButton : _pill.ChipElement(PlayerChip.Speed));
        });
    }

    private void Build()
    {
        _pill = new PlayerPill { LayoutTransform = _scaleTransform };
        // Skip, replay and close each cancel a pending delayed speed apply, so it cannot fire
        // after the position has moved or the player has closed.
        _pill.PlayPause += () => OnPlayPause?.Invoke();
        _pill.SkipBackward += () =>
        {
            CancelPendingSpeedApply();
            OnSkipBackward?.Invoke();
        };
        _pill.SkipForward += () =>
        {
            CancelPendingSpeedApply();
            OnSkipForward?.Invoke();
        };
        _pill.Replay += () =>
        {
            CancelPendingSpeedApply();
            OnReplay?.Invoke();
        };
        _pill.Close += () =>
        {
            CancelPendingSpeedApply();
            CloseFlyout();
            OnClose?.Invoke();
        };
        _pill.ChipInvoked += OpenChip;
        _pill.DragRequested += (_, e) => BeginDrag(e);
        // Cycle makes arrow keys and Tab wrap around inside the pill instead of leaving it.
        KeyboardNavigation.SetDirectionalNavigation(_pill, KeyboardNavigationMode.Cycle);
        KeyboardNavigation.SetTabNavigation(_pill, KeyboardNavigationMode.Cycle);
        Content = KrFloatingSurface.Shadowed(_pill);
    }

    /// <summary>
    /// Called by KrMaterials.Follow. The flyout is closed first because it is anchored to a chip of
    /// the pill being replaced.
    /// </summary>
    private void Rebuild()
    {
        CloseFlyout();
        Build();
        // The presentation state is re-applied to the new pill.
        _pill.SetState(_isReading, _isPaused, _isPreparing);
        _pill.SetBalance(_balance);
        if (_info is { } info)
        {
            _pill.SetSpeed(info.Multiplier);
            _pill.SetVoiceName(info.VoiceName);
        }
        RefreshProgress();
    }

    private void ShowCore(bool isReading, bool isPaused, bool isPreparing, double scale)
    {
        // Scale is session state: set it while hidden so the first presentation captures
        // the right size during the reveal.
        ApplyScale(scale);
        // Only a pause toggle on an already shown, reading, non-preparing session counts. For
        // example, paused then isPaused=false announces "Resumed"; a first show or a preparing
        // state announces nothing.
        var resumed = _isShown && _isReading && isReading && !isPreparing && isPaused != _isPaused;
        _isReading = isReading;
        _isPaused = isPaused;
        _isPreparing = isPreparing;
        _pill.SetState(isReading, isPaused, isPreparing);
        if (resumed)
            Announce(isPaused ? Loc.L("Paused") : Loc.L("Resumed"));
        if (!_isShown)
        {
            _isShown = true;
            // The bump makes a fade-out still running from an earlier HideCore skip its base.Hide.
            _visibilityGeneration++;
            IsHitTestVisible = true;
            // Starts transparent so the Animate call below can fade it in; with animations off it
            // starts opaque.
            Opacity = KrMotion.AnimationsEnabled ? 0 : 1;
            if (!_everShown)
            {
                UnfocusedShow.Show(this);
                _everShown = true;
            }
            else
            {
                UnfocusedShow.MakeVisible(this);
            }
            // A fresh show takes the preferred monitor rather than the last key, unlike the
            // display-change path.
            PlaceOnScreen(false);
            KrMotion.Animate(this, OpacityProperty, 1, KrMotionCurve.EntranceExit);
        }
        // Topmost is reasserted on every call, not only on the first show.
        Topmost = true;
        RefreshProgress();
    }

    private void HideCore()
    {
        // Pending speed apply, scale write and flyout are settled even when the window is already
        // hidden, before the early return.
        CancelPendingSpeedApply();
        FlushScaleWrite();
        CloseFlyout();
        if (!_isShown)
            return;
        _isShown = false;
        // The fade callback compares against this captured value. If Show runs before the fade
        // ends, the counter moves on and the window is not hidden.
        var generation = ++_visibilityGeneration;
        RefreshProgress();
        IsHitTestVisible = false;
        // Returns the foreground only if the user was actually inside the controller.
        if (IsKeyboardFocusWithin)
            FloatingNative.Activate(_returnFocusTo);
        KrMotion.Animate(this, OpacityProperty, 0, KrMotionCurve.EntranceExit, () =>
        {
            if (generation == _visibilityGeneration)
                base.Hide();
        });
    }

    private void SetInfoCore(PlayerInfo info)
    {
        var previous = _info;
        _info = info;
        _pill.SetSpeed(info.Multiplier);
        _pill.SetVoiceName(info.VoiceName);
        _speedPopover?.Sync(info.Multiplier, info.Engine, SpeedNote(info));
        // Compare is given the previous info, the new info and the rate this window sent. It
        // returns the rate to remember and whether an outside change should flash the chip.
        var echo = PlayerSpeed.Compare(previous, info, _ownRate);
        _ownRate = echo.OwnRate;
        if (echo.Flash)
            FlashSpeedCore(false);
    }

    private void FlashSpeedCore(bool announce)
    {
        // Each call replaces the timer, so repeated flashes extend the lit period instead of
        // cutting it short.
        _pill.SetSpeedLit(true);
        if (announce && _isShown)
            Announce(Loc.L("Speed: {0}", SpeedText.Spoken(_pill.Speed)));
        _flashTimer?.Stop();
        // This DispatcherTimer constructor starts the timer at once; the callback stops it, so it
        // fires exactly once.
        _flashTimer = new DispatcherTimer(PlayerSpeed.FlashDuration, DispatcherPriority.Normal, (sender, _) =>
        {
            ((DispatcherTimer)sender!).Stop();
            _pill.SetSpeedLit(false);
        }, Dispatcher);
    }

    private void RefreshProgress()
    {
        // Sets the sliver once right away, then keeps at most one 250 ms poller. The poller runs
        // only while the controller is shown, reading, not paused, and has a provider.
        _pill.SetProgress(ProgressProvider?.Invoke());
        var wanted = _isShown && _isReading && !_isPaused && ProgressProvider is not null;
        if (wanted && _progressTimer is null)
        {
            _progressTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background, (_, _) =>
                _pill.SetProgress(ProgressProvider?.Invoke()), Dispatcher);
        }
        else if (!wanted && _progressTimer is not null)
        {
            _progressTimer.Stop();
            _progressTimer = null;
        }
    }

    private void Announce(string message)
    {
        // Screen readers hear the message through a UIA notification event; the controller
        // itself stays unfocused.
        try
        {
            // Reuses the pill's existing automation peer, or creates one if none exists yet.
            var peer = UIElementAutomationPeer.FromElement(_pill) ?? UIElementAutomationPeer.CreatePeerForElement(_pill);
            if (peer is null)
                return;
            peer.RaiseNotificationEvent(AutomationNotificationKind.Other,
                AutomationNotificationProcessing.ImportantMostRecent, message, "LorvoLix.Player");
        }
        // The peer's element may be briefly unavailable while the pill rebuilds.
        catch (ElementNotAvailableException)
        {
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handled only when no flyout is open, so an open flyout receives its own Escape. The
        // controller stays visible; only the foreground moves back.
        if (e.Key == Key.Escape && _flyout is null)
        {
            e.Handled = true;
            FloatingNative.Activate(_returnFocusTo);
        }
    }

    private void RunOnUi(Action action)
    {
        // Runs inline on the UI thread, so UI-thread callers see the change finish before the call
        // returns.
        if (Dispatcher.CheckAccess())
            action();
        else
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
    }

    /// <summary>Open the anchored flyout under a chip; invoking the chip whose flyout
    /// is open closes it instead.</summary>
    private void OpenChip(PlayerChip chip)
    {
        // Computed before CloseFlyout so the toggle test sees the flyout that was open before
        // closing.
        var toggledOff = _flyout is not null && _flyoutChip == chip;
        CloseFlyout();
        if (toggledOff)
            return;
        var element = _pill.ChipElement(chip);
        // Without screen bounds (chip not in a presentation source or not laid out), no flyout
        // opens.
        if (PhysicalBounds(element) is not { } bounds)
            return;
        // Focus moves into the flyout body only when the keyboard opened it from inside the
        // controller.
        var focused = IsKeyboardFocusWithin && InputManager.Current.MostRecentInputDevice is KeyboardDevice;
        var opensDown = PlayerAnchors.OpensDown(_anchor);
        PlayerFlyout flyout;
        switch (chip)
        {
            case PlayerChip.Speed:
                // The speed flyout needs the last PlayerInfo; before any SetInfo, the chip does
                // nothing.
                if (_info is not { } info)
                    return;
                var speedBody = new PlayerSpeedPopover(info.Multiplier, info.Engine, SpeedNote(info));
                speedBody.Picked += UserPickedSpeed;
                _speedPopover = speedBody;
                flyout = new PlayerFlyout(Loc.L("Reading speed"), speedBody, bounds, opensDown,
                    centred: true, takesFocus: focused, padding: KrLayout.All(16));
                break;
            case PlayerChip.Voice:
                var voices = PlayerMenu.Voices(_info, engine => OnSelectEngine?.Invoke(engine), () => OnOpenSettings?.Invoke());
                flyout = new PlayerFlyout(Loc.L("Choose a voice"), voices, bounds, opensDown,
                    centred: false, takesFocus: focused, padding: KrLayout.All(4));
                // Picking a voice closes its flyout; the More menu does the same below.
                voices.Chosen += flyout.CloseFlyout;
                break;
            default:
                var more = PlayerMenu.More(
                    new PlayerMoreState(_balance, _info?.ReadingPaneEnabled ?? false, CanExportAudio?.Invoke() ?? false, _scale),
                    new PlayerMoreActions(
                        () => OnToggleReadingPane?.Invoke(),
                        () => OnExportAudio?.Invoke(),
                        scale => ApplyScale(scale, true),
                        () => OnOpenSettings?.Invoke()));
                flyout = new PlayerFlyout(Loc.L("More options"), more, bounds, opensDown,
                    centred: false, takesFocus: focused, padding: KrLayout.All(4));
                more.Chosen += flyout.CloseFlyout;
                break;
        }
        // Captures this particular flyout, so FlyoutClosed can tell whether it has since been
        // replaced.
        flyout.Closed += (_, _) => FlyoutClosed(flyout, element);
        _flyout = flyout;
        _flyoutChip = chip;
        flyout.Open();
    }

    private void FlyoutClosed(PlayerFlyout flyout, FrameworkElement chip)
    {
        if (!ReferenceEquals(_flyout, flyout))
            return; // another flyout already took the slot
        _flyout = null;
        _flyoutChip = null;
        _speedPopover = null;
        // A keyboard opener returns to the chip they left; pointer dismissals leave
        // the foreground alone.
        if (flyout.TookFocus && flyout.ClosedWithEscape && _isShown)
        {
            Activate();
            Keyboard.Focus(chip);
        }
    }

    private void CloseFlyout() => _flyout?.CloseFlyout();

    private string? SpeedNote(PlayerInfo info)
    {
        // The note depends on both the engine still playing and the engine in the info.
        return PlayerSpeed.Note(PlayingEngineProvider?.Invoke(), info.Engine);
    }

    private void UserPickedSpeed(double multiplier, TtsEngineKind engine)
    {
        // Recorded before OnSpeedChange, because the resulting SetInfo echo may arrive during that
        // call.
        var rate = PlayerSpeed.RateFor(engine, multiplier);
        _ownRate = rate; // remembered for the echo compare so the answer is not flashed back
        OnSpeedChange?.Invoke(rate, engine);
        // When the pick does not apply live, only the setting changes and nothing is scheduled.
        if (!PlayerSpeed.AppliesLive(PlayingEngineProvider?.Invoke(), engine))
            return;
        // Repeated picks restart the delay, so only the last pick within PlayerSpeed.ApplyDelay
        // triggers OnApplySpeed.
        CancelPendingSpeedApply();
        var generation = SpeechGenerationProvider?.Invoke() ?? 0;
        _applyTimer = new DispatcherTimer(PlayerSpeed.ApplyDelay, DispatcherPriority.Normal, (sender, _) =>
        {
            ((DispatcherTimer)sender!).Stop();
            // A superseded timer whose tick was already queued ignores itself.
            if (!ReferenceEquals(sender, _applyTimer))
                return;
            _applyTimer = null;
            // If the speech generation changed during the delay, the apply is dropped.
            if ((SpeechGenerationProvider?.Invoke() ?? 0) == generation)
                OnApplySpeed?.Invoke();
        }, Dispatcher);
    }

    private void CancelPendingSpeedApply()
    {
        _applyTimer?.Stop();
        _applyTimer = null;
    }

    private static Rectangle? PhysicalBounds(FrameworkElement element)
    {
        if (PresentationSource.FromVisual(element) is null || element.ActualWidth <= 0)
            return null;
        // PointToScreen returns physical screen pixels. Min/max handles flipped transforms, and
        // floor/ceil widen the box to cover the element: corners (100.4, 50.6) and (180.2, 80.1)
        // give L100 T50 R181 B81.
        var topLeft = element.PointToScreen(new Point(0, 0));
        var bottomRight = element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight));
        return Rectangle.FromLTRB(
            (int)Math.Floor(Math.Min(topLeft.X, bottomRight.X)),
            (int)Math.Floor(Math.Min(topLeft.Y, bottomRight.Y)),
            (int)Math.Ceiling(Math.Max(topLeft.X, bottomRight.X)),
            (int)Math.Ceiling(Math.Max(topLeft.Y, bottomRight.Y)));
    }

    /// <summary>
    /// Places the pill on a monitor: the current one when asked to stay and it still exists,
    /// otherwise the preferred one (<see cref="LastMonitorProvider"/>, then primary, then the
    /// first). The stored anchor for that monitor decides the corner
    /// (see <see cref="PlayerPlacement.AnchorOn"/>).
    /// </summary>
    private void PlaceOnScreen(bool stayOnCurrent)
    {
        var monitors = MonitorIdentity.All();
        if (monitors.Count == 0)
            return;
        // Reused only when staying is asked for, a key is known, and that monitor is still
        // connected.
        var current = stayOnCurrent && _monitorKey is not null ? monitors.FirstOrDefault(m => m.Key == _monitorKey) : null;
        if (current is null)
        {
            var preferred = PlayerPlacement.PreferredMonitor(LastMonitorProvider?.Invoke(),
                monitors.Select(m => m.Key).ToList(), monitors.FirstOrDefault(m => m.IsPrimary)?.Key);
            // If the preferred key matches no connected monitor, the first one is used.
            current = monitors.FirstOrDefault(m => m.Key == preferred) ?? monitors[0];
        }
        _monitorKey = current.Key;
        // Each monitor keeps its own stored anchor.
        _anchor = PlayerPlacement.AnchorOn(AnchorsProvider?.Invoke(), current.Key);
        // No animation: this also runs on a fresh show and a display change, where a
        // glide from the stale position would just look wrong.
        MoveToAnchor(current, false);
    }

    /// <summary>
    /// The pill hugs its anchor as its own size changes. Dragging defers so a mid-drag
    /// resize does not fight the drag. <see cref="FrameworkElement.SizeChanged"/> reports DIPs, so the
    /// measurement is converted to the physical pixels the native geometry speaks.
    /// </summary>
    private void KeepAtAnchor(Size? size = default)
    {
        if (!_isShown || _dragging)
            return;
        // The monitor is resolved again on every call because monitors can change under the
        // window.
        if (CurrentMonitor() is { } monitor)
            MoveToAnchor(monitor, false, size);
    }

    /// <summary>A DPI change keeps the window hugging its anchor: <see
    /// cref="KeepAtAnchor"/> reads the monitor's scale when it moves it.</summary>
    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () => KeepAtAnchor());
    }

    private MonitorInfo? CurrentMonitor()
    {
        // Looks up the remembered key first, then whichever monitor contains the window's current
        // bounds.
        return MonitorIdentity.All().FirstOrDefault(m => m.Key == _monitorKey)
               ?? (FloatingNative.Bounds(this) is { } bounds ? MonitorIdentity.ForBounds(bounds) : null);
    }

    /// <summary>Re-derive the anchor from the final drop position: the fixed corner the
    /// player lands in becomes the new stored anchor and persists per monitor.</summary>
    private void SnapToNearestAnchor()
    {
        if (FloatingNative.Bounds(this) is not { } bounds
            || MonitorIdentity.ForBounds(bounds) is not { } monitor)
            return;
        // Nearest compares the dropped window with corners of the monitor's work area, in physical
        // pixels.
        _anchor = PlayerAnchors.Nearest(ToRect(bounds), ToRect(monitor.WorkArea), MarginOn(monitor));
        _monitorKey = monitor.Key;
        // The choice is reported before the glide, so it is stored even if the animation is cut
        // short.
        OnAnchorChosen?.Invoke(monitor.Key, _anchor);
        MoveToAnchor(monitor, true);
    }

    private void MoveToAnchor(MonitorInfo monitor, bool animated, Size? size = default)
    {
        // Zero width means the native window is not realized yet, so nothing moves.
        if (FloatingNative.Bounds(this) is not { Width: > 0 } bounds)
            return;
        // A DIP size from SizeChanged is scaled to pixels: 200x48 at scale 1.5 gives 300x72.
        // Without a size, the current native bounds are used as they are.
        var width = size is { } newSize ? newSize.Width * monitor.Scale : bounds.Width;
        var height = size is { } sameSize ? sameSize.Height * monitor.Scale : bounds.Height;
        var origin = PlayerAnchors.Origin(_anchor, width, height, ToRect(monitor.WorkArea), MarginOn(monitor));
        GlideTo((int)Math.Round(origin.X), (int)Math.Round(origin.Y), animated);
    }

    private static double MarginOn(MonitorInfo monitor)
    {
        // The shadow reserve belongs to the margin; high contrast draws no shadow,
        // so nothing is reserved there.
        var shadow = KrTheme.IsHighContrast ? 0 : KrFloatingSurface.ShadowMargin;
        // 24 DIPs minus the shadow reserve, then converted to pixels. In high contrast at scale
        // 1.5 this gives 36.
        return (24 - shadow) * monitor.Scale;
    }

    private static RectD ToRect(Rectangle r) => new(r.X, r.Y, r.Width, r.Height);

    private void GlideTo(int x, int y, bool animated)
    {
        // A new move cancels any glide still running, so two timers never fight over the position.
        _glide?.Stop();
        if (FloatingNative.Bounds(this) is not { } from)
            return;
        // Jumps straight there when not animated, when animations are off, when the window is
        // hidden, or when it is already in place.
        if (!animated || !KrMotion.AnimationsEnabled || !IsVisible || from.X == x && from.Y == y)
        {
            FloatingNative.MoveTo(this, x, y);
            return;
        }
        var easing = KrMotion.Easing(KrMotionCurve.Surface);
        var duration = KrMotion.Duration(KrMotionCurve.Surface).TimeSpan;
        var started = DateTime.UtcNow;
        _glide = new DispatcherTimer(TimeSpan.FromMilliseconds(15), DispatcherPriority.Render, (sender, _) =>
        {
            // Progress comes from elapsed wall-clock time, so late ticks catch up instead of
            // slowing the glide; Math.Max guards a zero duration. At 100 ms into a 200 ms glide,
            // progress is 0.5.
            var progress = Math.Clamp((DateTime.UtcNow - started).TotalMilliseconds / Math.Max(1, duration.TotalMilliseconds), 0, 1);
            var eased = easing.Ease(progress);
            FloatingNative.MoveTo(this,
                (int)Math.Round(from.X + (x - from.X) * eased),
                (int)Math.Round(from.Y + (y - from.Y) * eased));
            // Progress is clamped to 1, so the last tick lands on the eased end value and then
            // stops the timer.
            if (progress >= 1)
                ((DispatcherTimer)sender!).Stop();
        }, Dispatcher);
    }

    private void BeginDrag(MouseButtonEventArgs e)
    {
        // Ignores anything but a press, because DragMove needs the left button held down.
        if (e.ButtonState != MouseButtonState.Pressed)
            return;
        CloseFlyout();
        _glide?.Stop();
        _dragging = true;
        try
        {
            // DragMove throws InvalidOperationException when the left button is not down at call
            // time.
            DragMove(); // blocks for the drop
        }
        catch (InvalidOperationException)
        {
            // No current mouse button state.
        }
        finally
        {
            _dragging = false;
            // Snapping runs even when DragMove threw, so the window always ends at an anchor and
            // the anchor is reported.
            SnapToNearestAnchor();
        }
    }

    /// <summary>
    /// Wheel resizing is transient while hovering; the setting writes once when the wheeling
    /// stops (debounced), instead of once per wheel notch.
    /// </summary>
    private void ApplyScale(double newScale, bool persist = false)
    {
        // A session scale arriving while a wheel write is pending would undo the unsaved zoom, so
        // it is ignored.
        if (!persist && _scaleWrite is not null)
            return;
        if (persist)
        {
            // An explicit pick replaces the pending wheel write, so only one value is reported.
            _scaleWrite?.Stop();
            _scaleWrite = null;
        }
        ResizeTo(newScale);
        if (persist)
            OnScaleChanged?.Invoke(_scale);
    }

    private void ResizeTo(double newScale)
    {
        // Limits zoom to 0.7 to 3: a request of 3.2 becomes 3, and changes of 0.001 or less are
        // ignored.
        var clamped = Math.Clamp(newScale, 0.7, 3);
        if (Math.Abs(clamped - _scale) <= 0.001)
            return;
        _scale = clamped;
        _scaleTransform.ScaleX = clamped;
        _scaleTransform.ScaleY = clamped;
    }

    private void FlushScaleWrite()
    {
        // Reports at most once for each pending write; it does nothing when no wheel zoom is
        // waiting.
        if (_scaleWrite is null)
            return;
        _scaleWrite.Stop();
        _scaleWrite = null;
        OnScaleChanged?.Invoke(_scale);
    }

    protected override void OnClosed(EventArgs e)
    {
        // A zoom still waiting to be written is reported before the window goes away.
        FlushScaleWrite();
        SystemEvents.DisplaySettingsChanged -= _displayChanged;
        base.OnClosed(e);
    }

    private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Without Ctrl, the wheel event is left unhandled for the pill and flyouts.
        if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
            return;
        e.Handled = true;
        CloseFlyout();
        // Each notch scales by 1.08 or its inverse, whatever the delta size: 1.0, then 1.08, then
        // 1.1664.
        var factor = e.Delta > 0 ? 1.08 : 1 / 1.08;
        ResizeTo(_scale * factor);
        _scaleWrite?.Stop();
        // Restarting the timer means the write happens 500 ms after the last notch;
        // FlushScaleWrite stops and clears it.
        _scaleWrite = new DispatcherTimer(ScaleWriteDelay, DispatcherPriority.Normal, (_, _) => FlushScaleWrite(), Dispatcher);
    }
}
