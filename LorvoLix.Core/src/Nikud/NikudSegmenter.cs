/*
 * Cuts text into an ordered list of segments, each flagged Hebrew or not, whose concatenation is
 * exactly the input, so a caller can rework only the Hebrew ones and rejoin the rest. Segments
 * makes one pass with three builders: the open Hebrew run, the neutrals held back after it, and
 * the open non-Hebrew run. Two local flush helpers emit a builder as a segment and reset it, and
 * because of when they are called, two adjacent segments never carry the same flag.
 */
using System.Text;
using LorvoLix.Core.Models;

namespace LorvoLix.Core.Nikud;

/// <summary>A maximal run of one script, or of "everything else".</summary>
public readonly record struct NikudSegment(string Text, bool IsHebrew);

/// <summary>
/// Splits a capture into alternating Hebrew and non-Hebrew runs.
///
/// The segmentation is the whole point of the non-competing design:
/// the Hebrew runs go to the model, and the runs already carrying points — Arabic,
/// Urdu, Farsi, French, English — pass through untouched. Nothing is ever read out of
/// order against its script, because the non-Hebrew run is appended in place, and
/// everything around it is spoken in the voice of its own language.
///
/// Neutral characters (digits, punctuation, spaces) are attached to the Hebrew run
/// they follow only when more Hebrew comes after them; otherwise they stay on the
/// far side. That keeps "שלום, עולם" being vocalized as one phrase without dragging
/// the model into headers or table rows that carry no Hebrew.
/// </summary>
public static class NikudSegmenter
{
    /// <summary>
    /// Empty input yields an empty list. Trace for "אב, cd": the two letters build the Hebrew run
    /// and the comma and space wait as pending. Then 'c' flushes "אב" and moves ", " into the other
    /// run, giving the segments "אב" and ", cd".
    /// </summary>
    public static IReadOnlyList<NikudSegment> Segments(string text)
    {
        var result = new List<NikudSegment>();
        var hebrew = new StringBuilder();
        var pendingNeutral = new StringBuilder();
        var other = new StringBuilder();

        void FlushHebrew()
        {
            if (hebrew.Length == 0) return;
            result.Add(new NikudSegment(hebrew.ToString(), true));
            hebrew.Clear();
            // Trailing neutrals belong to the non-Hebrew side of this break.
            other.Append(pendingNeutral);
            pendingNeutral.Clear();
        }

        void FlushOther()
        {
            if (other.Length == 0) return;
            result.Add(new NikudSegment(other.ToString(), false));
            other.Clear();
        }

        foreach (var ch in text)
        {
            switch (TextScripts.Of(ch))
            {
                case TextScript.Hebrew:
                    FlushOther();
                    if (pendingNeutral.Length > 0)
                    {
                        // A space or comma between two Hebrew runs stays with the run,
                        // or the model loses the word break between them.
                        hebrew.Append(pendingNeutral);
                        pendingNeutral.Clear();
                    }
                    hebrew.Append(ch);
                    break;

                case TextScript.Latin:
                    FlushHebrew();
                    other.Append(ch);
                    break;

                // Anything TextScripts.Of classes as neither Hebrew nor Latin lands here. A letter
                // of another script closes the Hebrew run; anything else is held back only while a
                // Hebrew run is open, and the next letter decides which side it joins.
                default:
                    if (char.IsLetter(ch))
                        FlushHebrew();
                    if (hebrew.Length == 0)
                    {
                        // Outside any Hebrew run: part of the non-Hebrew stretch.
                        other.Append(ch);
                    }
                    else
                    {
                        pendingNeutral.Append(ch);
                    }
                    break;
            }
        }

        // Hebrew must flush first, because it moves trailing pending neutrals into the other
        // builder, which FlushOther then emits as the last segment.
        FlushHebrew();
        FlushOther();
        return result;
    }
}
