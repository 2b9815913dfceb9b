/*
 * Names how the word highlight moves, the reading-pane controls, and where a selection read is
 * highlighted. It also names how a walk over the selected text ended, from completed to capped,
 * timed out, stalled or failed.
 */
namespace LorvoLix.Core.Highlight;

/// <summary>How the highlight moves from one word to the next.</summary>
public enum HighlightMove
{
    Place,
    Glide,
    CrossFade,
}

/// <summary>A control on the reading pane.</summary>
public enum ReadingPaneAction
{
    Smaller,
    Larger,
    Font,
    Dyslexia,
    LineFocus,
}

/// <summary>Where a selection read is highlighted.</summary>
public enum SelectionHighlightRoute
{
    OnScreen,
    ReadingPane,
}

/// <summary>How a walk over the selected text ended.</summary>
public enum SelectionWalkOutcome
{
    Completed,
    Walking,
    Capped,
    TimedOut,
    Stalled,
    Unsupported,
    Failed,
}
