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

    // The same actions under the names the coordinator gives them.
    ReadFullScreen = FullScreen,
    ReadRegion = Region,
    ReadSelection = Selection,
}

/// <summary>A section of the main window.</summary>
public enum MainSection
{
    Home,
    Library,
    Voices,
    Shortcuts,
    Settings,
    Account,
    Help,

    // The same sections under other names: reading starts from Home, the ready card's
    // "All Shortcuts…" opens Getting Started, and About is the help group that closes the sidebar.
    Read = Home,
    GettingStarted = Shortcuts,
    About = Help,
}
