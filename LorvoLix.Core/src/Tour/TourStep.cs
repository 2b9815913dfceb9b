/*
 * Lists the tour's screens in flow order, from Welcome = 0 to Finish = 13. Inserting a member
 * shifts the value of every member after it.
 */
namespace LorvoLix.Core.Tour;

/// <summary>
/// One screen of the guided tour. The order is the flow.
/// </summary>
public enum TourStep
{
    Welcome,
    ReadSelection,
    PauseResume,
    Highlight,
    FullScreen,
    Region,
    Translate,
    Dictate,
    Proofread,
    Summarize,
    Document,
    // Voice and speed settings.
    VoiceSpeed,
    // Save-to-audio.
    Audiobook,
    Finish,

    // The same screens under the names the tour window gives them.
    Reading = ReadSelection,
    ReadHere = PauseResume,
    Read = PauseResume,
    Highlighting = Highlight,
    Translating = Translate,
    Dictation = Dictate,
    ReadOpenDocument = Document,
    /// <summary>The show-only screen whose primary button always goes on.</summary>
    SkipLink = Audiobook,
    Saved = Finish,
}
