/*
 * Names what the guided tour listens for while a person uses the app, the one permission it can
 * ask for mid-step, and the kind of read a step is about.
 */
namespace LorvoLix.Core.Tour;

/// <summary>
/// One thing the person did while the guided tour listened for it.
/// </summary>
public enum TourEvent
{
    /// <summary>
    /// Each TourReadKind member has a matching Started event here, one per kind of read.
    /// </summary>
    SelectionReadStarted,
    FullScreenReadStarted,
    RegionReadStarted,
    TranslateReadStarted,
    DocumentReadStarted,
    Paused,
    Resumed,
    HighlightChanged,
    VoiceChanged,
    SpeedChanged,
    TranslationShown,
    DictationTyped,
    ProofreadShown,
    ProofreadReplaced,
    SummaryShown,
    /// <summary>The bundled sample document was opened.</summary>
    SampleDocumentOpened,

    // The same events under the names the app's screens report them by.
    TranslationStarted = TranslationShown,
    SummaryCardShown = SummaryShown,
    QuestionShown = ProofreadShown,
    Proofread = ProofreadReplaced,
    Dictated = DictationTyped,
    HighlightColorChosen = HighlightChanged,
}

/// <summary>A permission the tour can ask for mid-step, without leaving it.</summary>
public enum TourPermission
{
    Microphone,
}

/// <summary>The kind of read a tour step is about.</summary>
public enum TourReadKind
{
    Selection,
    FullScreen,
    Region,
    Translate,
    Document,
}
