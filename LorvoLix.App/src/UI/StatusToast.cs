/*
 * Shows one status capsule at the top of the screen, holding either a persistent message or a
 * timed confirmation laid over it. Show, Hide and HideIfStillShowing manage the persistent
 * message, while ShowTransient remembers what to restore when its time is up. Every state change
 * goes through RunOnUi, so the fields, the timer and the lazily built host window are touched only
 * on the UI dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Threading;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;

namespace LorvoLix.App.UI;

/// <summary>
/// The status notification: a <see cref="KrToast"/> capsule in a <see cref="ToastWindowHost"/>
/// strip at the top of the working area. A persistent message stays until it is hidden or
/// replaced. A transient confirmation draws the same way and, shown over a persistent status,
/// restores that status when its time is up.
/// </summary>
public sealed class StatusToast
{
    private const double MaxWidth = 460;
    private const double TopInset = 20;

    private ToastWindowHost? _host;
    private DispatcherTimer? _transientTimer;
    private string? _persistent;                   // the persistent status message, when in force
    /// <summary>
    /// Kept so a theme change can rebuild exactly what is on screen; null while nothing is shown.
    /// </summary>
    private (string Text, KrStatusKind Kind)? _shown;   // what the slot currently shows

    // Each Show() gets a token, taken synchronously, so HideIfStillShowing only withdraws the
    // message it belongs to and never a newer Show's.
    private long _shownToken;
    private long _persistentToken;   // the token whose message is currently persistent

    /// <summary>The live window, or null while nothing is shown.</summary>
    public Window? Surface => _host?.Window;

    /// <summary>Shows a persistent message. Returns the token for
    /// <see cref="HideIfStillShowing"/>.</summary>
    public long Show(string message)
    {
        // Taken on the caller's thread before the UI hop, so the token can be returned at once.
        // Example: Show("A") returns 1, Show("B") returns 2, and a later HideIfStillShowing(1)
        // finds token 2 in force and does nothing.
        var token = System.Threading.Interlocked.Increment(ref _shownToken);
        RunOnUi(() =>
        {
            _persistent = message;
            _persistentToken = token;
            // A new persistent message ends any running confirmation, whose tick would otherwise
            // bring back the older message it captured.
            CancelTransient();
            Present(message, KrStatusKind.Info);
        });
        return token;
    }

    /// <summary>Withdraws the notice only if <paramref name="token"/> is still what it shows —
    /// never a newer Show's.</summary>
    public void HideIfStillShowing(long token) => RunOnUi(() =>
    {
        if (_persistent == null || _persistentToken != token) return;
        Hide();
    });

    /// <summary>Withdraws whatever shows now; a transient confirmation in flight survives, its
    /// timer's restore is dropped.</summary>
    public void Hide() => RunOnUi(() =>
    {
        _persistent = null;
        // The timer's tick then finds _persistent null and fades out, so the confirmation runs its
        // full time and nothing is restored after it.
        if (_transientTimer != null) return;        // let the transient finish, dropping its restore
        _shown = null;
        _host?.FadeOut();
    });

    /// <summary>Shows a confirmation for <paramref name="duration"/>, then snaps back to whatever
    /// a persistent Show wants (hidden again if nothing is pending).</summary>
    public void ShowTransient(string message, TimeSpan duration, KrStatusKind kind = KrStatusKind.Neutral)
        => RunOnUi(() =>
        {
            // Captured before this confirmation replaces anything. Example: Show("Connecting")
            // then ShowTransient("Saved", 2 s) shows Saved, and after 2 seconds Connecting returns
            // unless Hide ran in between.
            var restore = _persistent;              // what a persistent Show wants, if any
            CancelTransient();
            Present(message, kind);
            _transientTimer = new DispatcherTimer { Interval = duration };
            _transientTimer.Tick += (_, _) =>
            {
                CancelTransient();
                // Both checks are needed: restore says a message was in force when the
                // confirmation began, and _persistent says it has not been hidden since.
                if (restore != null && _persistent != null) Present(restore, KrStatusKind.Info);
                else { _shown = null; _host?.FadeOut(); }
            };
            _transientTimer.Start();
        });

    private void CancelTransient()
    {
        _transientTimer?.Stop();
        _transientTimer = null;
    }

    private void Present(string message, KrStatusKind kind)
    {
        var host = EnsureHost();
        _shown = (message, kind);
        var toast = Build(message, kind);
        // EnsureHost creates the strip on first use and reuses it afterwards.
        host.Present(KrFloatingSurface.Shadowed(toast));
        toast.Announce();   // a message that arrives is announced
    }

    private static KrToast Build(string message, KrStatusKind kind)
    {
        var toast = new KrToast(message, kind, maxWidth: MaxWidth);
        // Assertive: a message that arrives is announced.
        AutomationProperties.SetLiveSetting(toast, AutomationLiveSetting.Assertive);
        return toast;
    }

    /// <summary>The toast host: a topmost strip that follows the theme while shown — a theme
    /// change rebuilds the toast — and unhooks when its window closes.</summary>
    private ToastWindowHost EnsureHost()
    {
        if (_host != null) return _host;

        _host = new ToastWindowHost("LorvoLix Status", topmost: true, TopInset);
        // On a theme change the current message is rebuilt with the new look, but only while the
        // host is showing it.
        EventHandler rebuild = (_, _) => RunOnUi(() =>
        {
            if (_shown is { } shown && _host.IsShown)
                _host.Replace(KrFloatingSurface.Shadowed(Build(shown.Text, shown.Kind)));
        });
        KrTheme.Changed += rebuild;
        // Detaches the theme handler when the strip's window closes, so the static event stops
        // calling into this instance.
        _host.Window.Closed += (_, _) => KrTheme.Changed -= rebuild;
        return _host;
    }

    /// <summary>
    /// Runs on the UI dispatcher, hopping over if needed. Public status calls can come from audio or
    /// network threads; WPF visuals and timers must stay on one thread.
    /// </summary>
    private static void RunOnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Without a running application there is no dispatcher and the call is dropped; calls from
        // other threads are queued and return before they take effect.
        if (dispatcher == null) return;
        if (dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }
}
