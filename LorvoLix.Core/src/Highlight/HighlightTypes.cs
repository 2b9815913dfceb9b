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
    /// <summary>The highlight surface's name for <see cref="Place"/>: drawn at once, no animation.</summary>
    Snap = Place,
    /// <summary>The highlight surface's spelling of <see cref="CrossFade"/>.</summary>
    Crossfade = CrossFade,
}

/// <summary>A control on the reading pane.</summary>
public enum ReadingPaneAction
{
    Smaller,
    Larger,
    Font,
    Dyslexia,
    LineFocus,
    /// <summary>The toolbar's names for the same controls.</summary>
    ShrinkText = Smaller,
    GrowText = Larger,
    ChooseFont = Font,
    ToggleDyslexia = Dyslexia,
    ToggleLineFocus = LineFocus,
}

/// <summary>Where a selection read is highlighted.</summary>
public enum SelectionHighlightRoute
{
    OnScreen,
    ReadingPane,
    /// <summary>The coordinator's name for <see cref="OnScreen"/>: the boxes are painted over the selection.</summary>
    Painted = OnScreen,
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
    /// <summary>The holder reported no line at all: nothing to walk under the cursor.</summary>
    NoTextAtCursor,
    /// <summary>The walk reached the bottom of the holder's frame before the text was covered.</summary>
    FrameReached,
    /// <summary>The holder ran out of lines before the text was covered.</summary>
    WalkEnded,
    /// <summary>A walk widened past the first holder reached its end before the text was covered.</summary>
    WidenedReached,
}
