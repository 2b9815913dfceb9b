/*
 * Holds at most one sign-in outcome callback at a time: a pane sets OnOutcome while it waits and
 * calls Release when it stops. Publish hands the outcome over only if a callback is set and
 * reports whether it was delivered.
 */
using System;

namespace LorvoLix.App.UI;

/// <summary>
/// Delivers the Google sign-in outcome to a settings pane only while the app
/// expects one. A pane that has been closed (or was never opened) must not
/// treat a stray callback as its own: the settings pane subscribes for the
/// duration of an attempt.
/// </summary>
internal static class GoogleSignInBroker
{
    /// <summary>The pane's subscriber, or null when no attempt is awaited.</summary>
    public static Action<bool, string>? OnOutcome { get; set; }

    /// <summary>True while a pane awaits an outcome, so another sign-in can refuse.</summary>
    public static bool HasListener => OnOutcome is not null;

    /// <summary>Detaches the pane.</summary>
    public static void Release() => OnOutcome = null;

    /// <summary>Offers an outcome to the pane, if it still awaits one.</summary>
    /// <returns>True when a pane accepted it.</returns>
    public static bool Publish(bool succeeded, string message)
    {
        // Copying to a local means a Release between the null check and the call cannot cause a
        // null invocation.
        Action<bool, string>? sink = OnOutcome;
        if (sink is null) { return false; }
        sink(succeeded, message);
        return true;
    }
}
