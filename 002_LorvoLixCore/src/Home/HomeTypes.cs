/*
 * Names the quick read actions on the home page and the sections of the main window.
 */
namespace LorvoLix.Core.Home;

/// <summary>A quick action on the home page.</summary>
public enum HomeQuickAction
{
    FullScreen,
    Region,
    Selection,
    Document,
}

/// <summary>A section of the main window.</summary>
public enum MainSection
{
    Home,
    /// <summary>The reading section, a primary tab beside Home and Library.</summary>
    Read,
    Library,
    Voices,
    Shortcuts,
    Settings,
    Account,
    Help,
}
