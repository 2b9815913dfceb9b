/*
 * Carries the shortcuts the person presses, as the hotkey manager observes them, to the tour
 * window they belong to: the window makes one for itself, the coordinator hands it every observed
 * shortcut through the window, and the live shortcut badges on the window's pages listen to it.
 * Of finds a window's watch; Dispose lets the badges go when the window closes.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using LorvoLix.Core.Settings;

namespace LorvoLix.App.UI.Tour;

/// <summary>The shortcuts pressed while a tour window is open.</summary>
internal sealed class TourKeyWatch : IDisposable
{
    private static readonly ConditionalWeakTable<Window, TourKeyWatch> Watches = new();
    private readonly Window _window;

    public TourKeyWatch(Window window)
    {
        _window = window;
        Watches.AddOrUpdate(window, this);
    }

    /// <summary>An action's shortcut went down (true) or up (false), with the key that did it.</summary>
    public event Action<HotkeyAction, uint, bool>? Used;

    /// <summary>The watch of the window that holds <paramref name="element"/>, if it has one.</summary>
    public static TourKeyWatch? Of(DependencyObject element) =>
        Window.GetWindow(element) is { } window && Watches.TryGetValue(window, out var watch) ? watch : null;

    /// <summary>Passes one observed shortcut to whatever on the window listens.</summary>
    public void ShortcutUsed(HotkeyAction action, uint key, bool pressed) => Used?.Invoke(action, key, pressed);

    public void Dispose()
    {
        Used = null;
        Watches.Remove(_window);
    }
}
