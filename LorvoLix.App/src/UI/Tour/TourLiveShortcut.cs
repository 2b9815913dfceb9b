/*
 * The shortcut an instruction asks for, drawn as its keycaps, lit while the person holds it down:
 * the badge listens to its window's TourKeyWatch from the moment it is shown until it is taken
 * off the page, and redraws itself lit or unlit as the shortcut for its action goes down and up.
 */
using System.Windows;
using System.Windows.Controls;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Settings;

namespace LorvoLix.App.UI.Tour;

/// <summary>A step's shortcut that lights up as it is pressed.</summary>
public sealed class TourLiveShortcut : ContentControl
{
    private readonly Hotkey _hotkey;
    private readonly HotkeyAction? _action;
    private TourKeyWatch? _watch;
    private bool _lit;

    public TourLiveShortcut(Hotkey hotkey, HotkeyAction? action)
    {
        _hotkey = hotkey;
        _action = action;
        Focusable = false;
        VerticalAlignment = VerticalAlignment.Center;
        Content = new KrShortcut(hotkey);
        Loaded += (_, _) =>
        {
            _watch = TourKeyWatch.Of(this);
            if (_watch is not null) _watch.Used += OnUsed;
        };
        Unloaded += (_, _) =>
        {
            if (_watch is not null) _watch.Used -= OnUsed;
            _watch = null;
        };
    }

    private void OnUsed(HotkeyAction action, uint key, bool pressed)
    {
        if (action != _action || pressed == _lit) return;
        _lit = pressed;
        // Observed shortcuts can arrive off the window's thread.
        Dispatcher.BeginInvoke(() => Content = new KrShortcut(_hotkey, pressed));
    }
}
