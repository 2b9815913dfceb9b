/*
 * Holds OCR output as the full text plus words, each tying a character range to a screen rect, and
 * maps a span of that text back to one word. WordBestOverlapping makes two passes over Words. The
 * first keeps the word with the largest positive overlap. The second runs only when nothing
 * overlaps and keeps the word whose start is closest.
 */
namespace LorvoLix.Core.Models;

/// <summary>A word with its character range in the recognized text and its rect.</summary>
/// <param name="Text">The recognized text.</param>
/// <param name="Range">Character range within RecognizedText.Text.</param>
/// <param name="Bounds">Rect in device-independent screen coordinates.</param>
public sealed record Word(string Text, TextRange Range, RectD Bounds);

/// <summary>OCR output: the text and the per-word geometry.</summary>
/// <remarks>
/// Keeping the full text matters for grounding: an LLM is handed the text, and its
/// answer is located back against Words. A view that kept only the rects would have
/// nothing to match an explained term against.
/// </remarks>
public sealed class RecognizedText
{
    public string Text { get; }
    public IReadOnlyList<Word> Words { get; }

    public RecognizedText(string text, IReadOnlyList<Word> words)
    {
        Text = text;
        Words = words;
    }

    /// <summary>
    /// Emptiness looks at Text alone, and Words is not consulted.
    /// </summary>
    public bool IsEmpty => Text.Length == 0;

    public static RecognizedText Empty { get; } = new(string.Empty, Array.Empty<Word>());

    /// <summary>
    /// The word whose range best covers a span of <see cref="Text"/>, or null when
    /// there are no words.
    /// </summary>
    /// <remarks>
    /// The pick is the recognized word with the greatest overlap; on a tie the first
    /// such word wins.
    /// </remarks>
    public Word? WordBestOverlapping(TextRange range)
    {
        if (Words.Count == 0)
        {
            return null;
        }

        Word? best = null;
        // Starting at zero with a strict comparison means a word that shares no characters is
        // never picked in this pass.
        var bestOverlap = 0;
        foreach (var word in Words)
        {
            var overlap = word.Range.IntersectionLength(range);
            if (overlap > bestOverlap)
            {
                bestOverlap = overlap;
                best = word;
            }
        }

        if (best is not null)
        {
            return best;
        }

        // No overlap at all: fall back to the word whose start is nearest, so the
        // link still points somewhere.
        Word? nearest = null;
        var nearestDistance = int.MaxValue;
        foreach (var word in Words)
        {
            // Only start positions are compared. For a span starting at 20, words starting at 5
            // and 30 give distances 15 and 10, so the second is chosen. Equal distances keep the
            // earlier word.
            var distance = Math.Abs(word.Range.Location - range.Location);
            if (distance < nearestDistance)
            {
                nearestDistance = distance;
                nearest = word;
            }
        }
        return nearest;
    }
}
