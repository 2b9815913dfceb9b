/*
 * Resolves the app's current theme and tells subscribers when OS preferences change. Current
 * checks a forced Override first, then High Contrast (from Palette.HighContrastOverride or
 * SystemParameters), then the cached registry value AppsUseLightTheme. The first subscription or
 * read arms listeners on SystemEvents.UserPreferenceChanged and
 * SystemParameters.StaticPropertyChanged. Each relevant notification goes through Announce, which
 * drops the theme, colour and motion caches, raises PreferencesChanged every time and raises
 * Changed only when Current differs from the last announced value, delivering both on the WPF
 * dispatcher. Gate guards the caches, the handler lists and the last announced value.
 */
using LorvoLix.Core.Design;
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Threading;
namespace LorvoLix.App.UI.Kit;

public static class KrTheme
{
    // Light/dark changes arrive through `Microsoft.Win32.SystemEvents.UserPreferenceChanged`;
    // High Contrast and animation changes also through `SystemParameters`.
    private const string PersonalizeKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    private static readonly object Gate = new();

    // Resolved lazily, not at type init.
    private static bool? _appsUseLightTheme;

    /// <summary>
    /// Set once and never cleared, so the OS handlers are attached at most once per process.
    /// </summary>
    private static bool _listening;
    private static EventHandler? _changed;
    private static EventHandler? _preferencesChanged;
    /// <summary>
    /// Baseline for the comparison in Announce; it stays null until a Changed subscriber records
    /// the theme current at that moment.
    /// </summary>
    private static KrThemeKind? _lastAnnounced;

    /// <summary>
    /// Pins a theme regardless of the OS, for screenshots and tests.
    /// </summary>
    /// <value>Null (the default) follows the OS.</value>
    public static KrThemeKind? Override { get; set; }

    /// <summary>
    /// High Contrast wins over the light/dark choice: forced colors must adopt the
    /// system palette outright.
    /// </summary>
    public static KrThemeKind Current
    {
        get
        {
            if (Override is { } forced)
            {
                return forced;
            }
            if (Palette.HighContrastOverride ?? SystemParameters.HighContrast)
            {
                return KrThemeKind.HighContrast;
            }
            return AppsUseLightTheme ? KrThemeKind.Light : KrThemeKind.Dark;
        }
    }

    public static bool IsHighContrast => Current == KrThemeKind.HighContrast;

    public static bool IsDark => Current == KrThemeKind.Dark;

    /// <summary>
    /// High Contrast has no appearance of its own and borrows the light/dark choice: HighContrast
    /// with AppsUseLightTheme false gives Dark, and with it true gives Light.
    /// </summary>
    public static KrAppearance AppearanceOf(KrThemeKind theme)
    {
        return
            theme switch
            {
                KrThemeKind.Dark => KrAppearance.Dark,
                KrThemeKind.HighContrast when !AppsUseLightTheme => KrAppearance.Dark,
                _ => KrAppearance.Light,
            };
    }

    /// <summary>Raised when the resolved theme changes.</summary>
    public static event EventHandler? Changed
    {
        add
        {
            KrThemeKind current;
            lock (Gate)
            {
                _changed += value;
                StartListening();
            }
            // Current is read outside the lock; it may consult the registry, and that path takes
            // Gate itself.
            current = Current;
            lock (Gate)
            {
                // Only the first subscriber sets the baseline; later subscribers leave the
                // announced value as it is.
                _lastAnnounced ??= current;
            }
        }
        remove
        {
            lock (Gate)
            {
                _changed -= value;
            }
        }
    }

    /// <summary>
    /// Raised when an OS preference value changes: colors, animation gates,
    /// contrast. `Changed` additionally requires a change of `Current` - see `Announce`.
    /// </summary>
    public static event EventHandler? PreferencesChanged
    {
        add
        {
            lock (Gate)
            {
                _preferencesChanged += value;
                StartListening();
            }
        }
        remove
        {
            lock (Gate)
            {
                _preferencesChanged -= value;
            }
        }
    }

    /// <summary>Drops the cached light/dark read.</summary>
    public static void Refresh()
    {
        lock (Gate)
        {
            _appsUseLightTheme = null;
        }
    }

    private static bool AppsUseLightTheme
    {
        get
        {
            lock (Gate)
            {
                // A cache miss reads the registry while Gate is held, so concurrent readers wait
                // for that single read.
                bool value = _appsUseLightTheme ?? ReadAppsUseLightTheme();
                _appsUseLightTheme = value;
                // Every read arms the listeners, so light/dark keeps following the OS.
                StartListening();
                return value;
            }
        }
    }

    internal static bool ReadAppsUseLightTheme()
    {
        try
        {
            // Light theme when the value is absent - that is what Windows defaults to.
            return Registry.GetValue(PersonalizeKey, "AppsUseLightTheme", 1) is not int value || value != 0;
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException)
        {
            // A refused or failed registry read also falls back to light.
            return true;
        }
    }

    /// <summary>
    /// Every caller holds Gate, which keeps the check and the set of _listening from running twice.
    /// </summary>
    private static void StartListening()
    {
        if (_listening)
        {
            return;
        }
        _listening = true;
        try
        {
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.Runtime.InteropServices.ExternalException)
        {
            // The High Contrast path still works through the SystemParameters event below.
            Diagnostics.Log($"[kit] theme changes will not be followed: {exception.Message}");
        }
        // Attached even when the SystemEvents subscription above failed.
        SystemParameters.StaticPropertyChanged += OnSystemParameterChanged;
    }

    private static void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // The categories Windows reports for a switch between light and dark or a
        // contrast change; a false positive here costs one repaint.
        if (e.Category is
            UserPreferenceCategory.General
            or UserPreferenceCategory.Color
            or UserPreferenceCategory.VisualStyle
            or UserPreferenceCategory.Accessibility)
        {
            Announce();
        }
    }

    private static void OnSystemParameterChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(SystemParameters.HighContrast) or nameof(SystemParameters.ClientAreaAnimation))
        {
            Announce();
        }
    }

    private static void Announce()
    {
        EventHandler? preferences;
        EventHandler? changed;
        lock (Gate)
        {
            // Drop the cache rather than updating it in place; the value is resolved
            // lazily on the next read.
            _appsUseLightTheme = null;
            preferences = _preferencesChanged;
            changed = _changed;
        }
        // Dependent caches are dropped before delivery, so handlers see fresh colours and a
        // re-read WinRT animation setting.
        KrColors.ClearCache();
        KrMotion.Refresh();
        // Resolved outside the lock; this read refills the light/dark cache from the registry.
        KrThemeKind theme = Current;
        KrThemeKind? previous;
        lock (Gate)
        {
            previous = _lastAnnounced;
            _lastAnnounced = theme;
        }
        // `Changed` fires only when the resolved theme actually moved, so repeated
        // notifications do not repaint everything each time.
        bool themeChanged = previous != theme;
        void Deliver()
        {
            preferences?.Invoke(null, EventArgs.Empty);
            if (themeChanged)
            {
                changed?.Invoke(null, EventArgs.Empty);
            }
        }
        // Listeners touch UI, so the reaction runs on the dispatcher; the
        // notification may arrive on another thread.
        Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no Application, or when already on its thread, delivery is synchronous.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            Deliver();
            return;
        }
        // Posted asynchronously. The handler delegates were captured above, so a subscriber
        // removed in the meantime may still be called once.
        dispatcher.BeginInvoke(new Action(Deliver));
    }
}
