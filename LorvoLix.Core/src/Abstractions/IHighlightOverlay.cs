/*
 * Defines the on-screen highlight a screen read drives: shown over one display, moved to each
 * spoken word with the lines of its sentence, cleared between words and taken down when the
 * reading ends. Geometry is in virtual-screen DIPs.
 */
using LorvoLix.Core.Models;

namespace LorvoLix.Core.Abstractions;

/// <summary>The overlay that follows the spoken word on screen.</summary>
public interface IHighlightOverlay
{
    /// <summary>Shows the overlay over this display, moving it there if it was elsewhere.</summary>
    void Present(int displayId);

    /// <summary>
    /// Draws the word's rectangle and its sentence's line rectangles in the highlight colour
    /// (a hex string such as "#FFD60A").
    /// </summary>
    void MoveHighlight(RectD word, IReadOnlyList<RectD> sentenceLines, string colorHex);

    /// <summary>Removes the highlight and keeps the overlay presented.</summary>
    void ClearHighlight();

    /// <summary>Takes the overlay down.</summary>
    void Dismiss();
}
