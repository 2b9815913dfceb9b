/*
 * Names the panes the settings window can be opened on from outside it: the main window's
 * hand-over cards, the account notice and the coordinator. SettingsPaneSections maps each one to
 * the settings section that holds its page.
 */
namespace LorvoLix.App.UI;

/// <summary>A pane of the settings window, as the rest of the app asks for it.</summary>
public enum SettingsPane
{
    /// <summary>Reading, voice and shortcuts: the General page.</summary>
    Basics,
    Voice,
    Shortcuts,
    Account,
    Feedback,
    About,
}
