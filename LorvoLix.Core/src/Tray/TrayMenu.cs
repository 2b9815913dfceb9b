/*
 * Describes the tray menu for a shell to draw. Each entry is a row, a header or a separator, and
 * TrayRow names the command a row carries.
 */
namespace LorvoLix.Core.Tray;

/// <summary>What an entry is, so a shell can draw it: a header draws a label and never
/// takes the cursor, and a separator draws one rule where it stands.</summary>
public enum TrayEntryKind
{
    Row,
    Header,
    Separator,
}

public enum TrayRow
{
    OpenMain,
    Subscribe,
    ReadFullScreen,
    ReadRegion,
    TranslateRegion,
    ReadSelection,
    Proofread,
    SummarizeSelection,
    OpenDocument,
    RecentDocuments,
    SaveAudio,
    Library,
    PauseResume,
    Stop,
    FocusPlayer,
    Settings,
    UsageTour,
    KeyHelper,
    CheckForUpdates,
    Quit,

    // The same rows under the names the tray icon gives them.
    FullScreen = ReadFullScreen,
    Region = ReadRegion,
    Translate = TranslateRegion,
    Summarize = SummarizeSelection,
    Recent = RecentDocuments,
    Pause = PauseResume,
    Tour = UsageTour,
    CheckForUpdate = CheckForUpdates,
}
