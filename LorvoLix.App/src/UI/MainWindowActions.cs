/*
 * Bundles the callbacks the main window's pages may run, set once by the host through init-only
 * properties. Every action defaults to a no-op, so an unset one does nothing. The exception is
 * ShowSettingsSection, which stays null when not supplied.
 */
using System;
using LorvoLix.Core.Settings;

namespace LorvoLix.App.UI;

// The main window's possible steps, handed in whole with the window itself: the
// window reaches out to no shared state and asks no one where else it should go.
public sealed class MainWindowActions
{
    // Opens a named section of the settings, where the host supplies one.
    public Action<SettingsSection>? ShowSettingsSection { get; init; }

    public Action OpenLibrary { get; init; } = static () => { };
    public Action<SettingsPane> OpenSettings { get; init; } = static _ => { };

    public Action RunSetup { get; init; } = static () => { };
    public Action OpenTour { get; init; } = static () => { };

    public Action OpenWebsite { get; init; } = static () => { };
    public string WebsiteHost { get; init; } = "";
}
