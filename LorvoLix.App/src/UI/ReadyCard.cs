/*
 * Shows and hides a tray notice card, always on the UI thread. Show builds the shortcut rows from
 * settings, creates the toast window once and then reuses it, presents a freshly built card, and
 * starts a dismissal timer only when no screen reader is running. Dismiss stops the timer, forgets
 * the rows and fades the window out. Because the rows are kept in _shortcuts, a theme change can
 * rebuild a visible card in place, and clearing them on dismissal stops that rebuild.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Threading;
using LorvoLix.App.Platform;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Telemetry;

namespace LorvoLix.App.UI;

/// <summary>
/// The tray's standing "the reader is here" card: the window's title and the chosen command
/// layout, with the anonymous-telemetry disclosure and the All Shortcuts entry. It closes itself
/// after a while unless a screen reader is running, and Shortcuts hands its job over before
/// closing it.
/// </summary>
public sealed class ReadyCard
{
    private const double TopInset = 24;

    // How long the card stays up when no screen reader is running.
    private static readonly TimeSpan DisplayDuration = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Created lazily by EnsureHost and kept for every later card.
    /// </summary>
    private ToastWindowHost _host;

    /// <summary>
    /// Null whenever no automatic dismissal is pending.
    /// </summary>
    private DispatcherTimer _dismissTimer;

    private Action _allShortcutsHandler;

    /// <summary>
    /// Rows of the card on show; null after dismissal, which tells the theme rebuild to do nothing.
    /// </summary>
    private KrToastShortcut[] _shortcuts;

    /// <summary>The card's window, for connecting its theme to the reader's quick settings; null
    /// until the card has ever been shown.</summary>
    public Window Surface => _host?.Window;

    /// <summary>Shows the card over the standing one, replacing its shortcut rows and keeping
    /// focus where it is.</summary>
    public void Show(AppSettings settings, bool includesReadText, Action onShowAllShortcuts)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(onShowAllShortcuts);
        OnUi(() =>
        {
            // Stops the previous card's timer so it cannot close this card early.
            StopTimer();
            _allShortcutsHandler = onShowAllShortcuts;
            _shortcuts = Shortcuts(settings, includesReadText);
            var host = EnsureHost();
            var toast = Build(_shortcuts);
            host.Present(KrFloatingSurface.Shadowed(toast));
            toast.Announce();
            // With a screen reader running, no timer starts and the card stays until it is
            // dismissed.
            if (!ScreenReaderPresence.IsRunning)
            {
                _dismissTimer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = DisplayDuration };
                _dismissTimer.Tick += (_, _) => Dismiss();
                _dismissTimer.Start();
            }
        });
    }

    public void Dismiss()
    {
        OnUi(() =>
        {
            StopTimer();
            _shortcuts = null;
            _host?.FadeOut(null);
        });
    }

    /// <summary>The card's call-out rows in the preferences writer's layout, restricted to actions
    /// the current install can run. Internal for the drift test.</summary>
    internal static KrToastShortcut[] Shortcuts(AppSettings settings, bool includesReadText) =>
        ReadyCardShortcuts.Actions(includesReadText)
            .Select(action => new KrToastShortcut(
                ReadyCardShortcuts.Label(action),
                HotkeyActions.Get(action, settings)))
            .ToArray();

    private KrToast Build(IReadOnlyList<KrToastShortcut> shortcuts)
    {
        var toast = new KrToast(
                Loc.L("LorvoLix is running"),
                KrStatusKind.Ready,
                TelemetryDisclosure.FirstRunNotice,
                shortcuts,
                440)
            .WithTitleStyle(KrTextStyle.Heading)
            .WithFullContrastBody();
        // The assertive live setting asks assistive technology to announce the card right away,
        // interrupting other speech.
        AutomationProperties.SetLiveSetting(toast, AutomationLiveSetting.Assertive);

        var shortcutsButton = toast.AddAction(Loc.L("All Shortcuts…"), KrButtonKind.Secondary);
        // The buttons do not take focus, so clicking one leaves focus where it was.
        shortcutsButton.Focusable = false;
        shortcutsButton.Click += (_, _) =>
        {
            // The card is dismissed before the handler runs, so the shortcuts view opens after the
            // card has started to fade.
            var handler = _allShortcutsHandler;
            Dismiss();
            handler?.Invoke();
        };
        var dismiss = toast.AddAction(Loc.L("Dismiss"), KrButtonKind.Primary);
        dismiss.Focusable = false;
        dismiss.Click += (_, _) => Dismiss();
        return toast;
    }

    private ToastWindowHost EnsureHost()
    {
        if (_host != null)
        {
            return _host;
        }
        _host = new ToastWindowHost(Loc.L("LorvoLix is running"), false, TopInset, null);
        // A theme change rebuilds this card in place while it is shown.
        void Rebuild(object _, EventArgs __) => OnUi(() =>
        {
            if (_shortcuts != null && _host.IsShown)
            {
                _host.Replace(KrFloatingSurface.Shadowed(Build(_shortcuts)));
            }
        });
        KrTheme.Changed += Rebuild;
        // Unsubscribing when the window closes stops the theme event from keeping a reference to
        // this card.
        _host.Window.Closed += (_, _) => KrTheme.Changed -= Rebuild;
        return _host;
    }

    private void StopTimer()
    {
        _dismissTimer?.Stop();
        _dismissTimer = null;
    }

    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no application dispatcher the action is dropped silently.
        if (dispatcher is null)
        {
            return;
        }
        if (dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            // Invoke is synchronous, so callers on other threads return only after the UI work has
            // run.
            dispatcher.Invoke(action);
        }
    }
}
