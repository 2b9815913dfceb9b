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
}
