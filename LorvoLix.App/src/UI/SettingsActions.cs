/*
 * Bundles what a settings page may ask of the app without knowing how it is done: previewing a
 * voice, running setup or the tour, clearing the reading history, re-checking the entitlement and
 * opening the plans. The host fills them in; each defaults to doing nothing.
 */
namespace LorvoLix.App.UI;

/// <summary>The settings pages' way out to the app. An unset action does nothing.</summary>
public sealed class SettingsActions
{
    /// <summary>Plays a sample of the voice with this id, or of the chosen voice when null.</summary>
    public Action<string?> PreviewVoice { get; init; } = static _ => { };
    public Action RunSetup { get; init; } = static () => { };
    public Action OpenTour { get; init; } = static () => { };
    public Action ClearHistory { get; init; } = static () => { };
    /// <summary>Asks the service again what the account may use.</summary>
    public Action RefreshEntitlement { get; init; } = static () => { };
    /// <summary>Opens the plans.</summary>
    public Action OpenPlans { get; init; } = static () => { };
}
