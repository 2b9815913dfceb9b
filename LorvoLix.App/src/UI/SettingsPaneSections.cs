/*
 * Maps each settings pane to the section of the settings document that holds its page, as an
 * extension method on the pane value.
 */
using LorvoLix.Core.Settings;

namespace LorvoLix.App.UI;

/// <summary>Where each settings pane's page sits in the settings document.</summary>
public static class SettingsPaneSections
{
    /// <summary>
    /// Any pane without its own arm here falls to the General section.
    /// </summary>
    public static SettingsSection Section(this SettingsPane pane) => pane switch
    {
        SettingsPane.Voice => SettingsSection.Audio,
        SettingsPane.Shortcuts => SettingsSection.Shortcuts,
        SettingsPane.Account => SettingsSection.Account,
        SettingsPane.Feedback => SettingsSection.Feedback,
        SettingsPane.About => SettingsSection.About,
        _ => SettingsSection.General,
    };
}
