/*
 * Decides for each selection whether spoken words are boxed over it or shown in the reading pane,
 * by aligning the reading text with the walked words. Arrange matches each letter-bearing word to
 * walked words through WordBoxAligner, merges the matched pieces on one line into a box, and
 * counts the words up to the last match. Decide builds on Arrange and falls back to the pane when
 * the app gave no words, nothing is boxed, the boxes collapse onto few positions, or coverage is
 * under MinCoverage. Ranges without letters are skipped throughout, so punctuation never counts.
 */
namespace LorvoLix.Core.Highlight;

using System;
using System.Collections.Generic;
using System.Linq;
using LorvoLix.Core.Models;
using LorvoLix.Core.Tts.Cloud;

/// <summary>
/// The routing decision for a selection: boxes over the selection, or lines under
/// the reading pane.
/// </summary>
public sealed record SelectionHighlightDecision(
    SelectionHighlightRoute Route,
    string Reason,
    int BoxedWords,
    int ReadWords)
{
    /// <summary>The decision as one line of text.</summary>
    public override string ToString() =>
        $"{Route} ({Reason}; {BoxedWords} of {ReadWords} words boxed)";
}

/// <summary>
/// The highlight plan for a selection read on screen: the reading string the
/// engine is given, matched to the walked boxes, and the rule that decides
/// between boxes over the selection and the line under the pane.
/// </summary>
public static class SelectionHighlightPlan
{
    /// <summary>
    /// The share of the reading text's words the walk has to box before the boxes
    /// are trusted.
    /// </summary>
    public const double MinCoverage = 0.6;

    /// <summary>
    /// The longest reading text that is walked at all.
    /// </summary>
    public const int MaxReadWords = 1500;

    /// <summary>The number of words with letters in the reading text.</summary>
    public static int WordCount(string text) =>
        CloudHighlightEstimate.WordRanges(text, 0)
            .Count(r => WordBoxAligner.LetterCount(text.Substring(r.Location, r.Length)) > 0);

    /// <summary>Whether a reading text of this length is walked at all.</summary>
    public static bool ShouldWalk(string readText)
    {
        // For example, 1500 letter-bearing words are walked, while 1501 or none are not.
        var words = WordCount(readText);
        return words > 0 && words <= MaxReadWords;
    }

    /// <summary>
    /// The bounding box of the pieces of one word that are on the same line.
    /// A text line's pieces all overlap in height; a wrapped word's do not.
    /// </summary>
    public static RectD LineBox(IReadOnlyList<RectD> rects)
    {
        // The first non-empty piece sets the line, and later pieces join only when their vertical
        // span overlaps the box kept so far. Example: pieces spanning Y 10–20, 12–24 and 30–40
        // give a box from 10 to 24, and the third piece is dropped.
        RectD? kept = null;
        foreach (var r in rects)
        {
            if (r.IsEmpty)
            {
                continue;
            }

            if (kept is not { } line)
            {
                kept = r;
            }
            else if (r.Y < line.Bottom && r.Bottom > line.Y)
            {
                kept = Union(line, r);
            }
        }
        return kept ?? RectD.Zero;
    }

    /// <summary>
    /// Whether the window these boxes belong to is still on the screen they were
    /// measured against.
    /// </summary>
    public static bool IsVisible(RectD box, RectD? frame, IReadOnlyList<RectD> displays)
    {
        if (box.IsEmpty)
        {
            return false;
        }

        // Containment is judged by the box's centre, half-open on the right and bottom edges:
        // first against the reading frame when one is known, then against any display, and false
        // when there are no displays.
        if (frame is { IsEmpty: false } reading && !Inside(reading))
        {
            return false;
        }

        return displays.Any(Inside);

        bool Inside(RectD r) =>
            box.MidX >= r.X && box.MidX < r.Right && box.MidY >= r.Y && box.MidY < r.Bottom;
    }

    /// <summary>
    /// The decision for a selection that was copied with Ctrl+C.
    /// </summary>
    public static SelectionHighlightDecision Copied(string readText) =>
        new(SelectionHighlightRoute.ReadingPane, "copied with Ctrl+C", BoxedWords: 0, WordCount(readText));

    /// <summary>The decision for a selection over the word ceiling or without words, which is not walked.</summary>
    public static SelectionHighlightDecision NotWalked(string readText) =>
        new(SelectionHighlightRoute.ReadingPane, $"not walked: over {MaxReadWords} words or none", BoxedWords: 0, WordCount(readText));

    /// <summary>
    /// Chooses between showing boxes over the selection and the line under the
    /// reading pane. Every failure has to leave the user a highlight rather than
    /// nothing.
    /// </summary>
    public static SelectionHighlightDecision Decide(string readText, SelectionWalkResult walk)
    {
        var read = WordCount(readText);
        if (walk.Outcome == SelectionWalkOutcome.Unsupported)
        {
            return Fallback("the app gave no words for the selection");
        }

        var placement = Arrange(readText, walk.Words);
        var placed = placement.Words;
        // When the walk reached the frame or its end, coverage is judged only against the words up
        // to the last match, so a walk that stopped early is judged on the text it covered.
        var reached = walk.Outcome is SelectionWalkOutcome.FrameReached
            or SelectionWalkOutcome.WalkEnded or SelectionWalkOutcome.WidenedReached;
        var checkedBy = reached ? placement.Reached : read;
        var walkDetail = reached ? $", {placement.Reached} of {read} words reached" : "";

        var boxed = placed.Count(w => !w.Bounds.IsEmpty);
        if (boxed == 0)
        {
            return Fallback($"no word has a box on screen ({walk.Outcome}{walkDetail})");
        }

        if (Collapsed(placed))
        {
            return Fallback("the boxes do not follow the words", boxed);
        }

        // Example: 100 read words with 40 reached need at least 24 boxes, since 0.6 × 40 = 24, and
        // 23 falls back; without a reached outcome all 100 count and 60 are needed.
        if (boxed < MinCoverage * checkedBy)
        {
            return Fallback($"too few words matched a box on screen ({walk.Outcome}{walkDetail})", boxed);
        }

        return new SelectionHighlightDecision(
            SelectionHighlightRoute.OnScreen,
            $"word walk {walk.Outcome}, {walk.ElapsedMs} ms{walkDetail}",
            boxed,
            read);

        // Every fallback routes to the reading pane, carrying the boxed count the failed check
        // saw.
        SelectionHighlightDecision Fallback(string reason, int boxed = 0) =>
            new(SelectionHighlightRoute.ReadingPane, reason, boxed, read);
    }

    /// <summary>
    /// Each word of the reading text with its box, or an empty box where no
    /// walked word answered it.
    /// </summary>
    public static IReadOnlyList<Word> Place(string readText, IReadOnlyList<WalkedWord> walked) =>
        Arrange(readText, walked).Words;

    /// <summary>
    /// Every word's box and the walked word that answered it, where one
    /// did.
    /// </summary>
    public static Placement Arrange(string readText, IReadOnlyList<WalkedWord> walked)
    {
        var matches = WordBoxAligner
            .Align(readText, walked.Select(w => w.Text).ToArray())
            .ToDictionary(m => m.Range.Location);
        // The start offset of the last matched word, or -1 when nothing matched, so that no word
        // counts as covered.
        var reached = matches.Count == 0 ? -1 : matches.Keys.Max();

        var words = new List<Word>();
        var walkedAt = new Dictionary<int, int>();
        var covered = 0;
        foreach (var span in CloudHighlightEstimate.WordRanges(readText, 0))
        {
            var text = readText.Substring(span.Location, span.Length);
            if (WordBoxAligner.LetterCount(text) == 0)
            {
                continue;
            }

            var bounds = RectD.Zero;
            if (matches.TryGetValue(span.Location, out var match))
            {
                bounds = LineBox(match.SourceIndices.Select(i => walked[i].Bounds).ToArray());
                // WalkedAt keeps only the first walked index of a match, keyed by the word's start
                // offset in the reading text.
                walkedAt[span.Location] = match.SourceIndices[0];
            }
            // Unmatched words before the last match still count as reached, so gaps in the middle
            // lower the coverage ratio.
            if (span.Location <= reached)
            {
                covered++;
            }
            words.Add(new Word(text, span, bounds));
        }
        return new Placement(words, walkedAt, covered);
    }

    /// <summary>Boxes stacked in one place do not follow the words, however many there are.</summary>
    /// <remarks>
    /// A control over the application is reported with a screenful of boxes all
    /// inside it. Real layouts have few words sharing a position, because a
    /// horizontal run moves the box by the width of the word that went before.
    /// </remarks>
    private static bool Collapsed(IReadOnlyList<Word> placed)
    {
        var boxes = placed.Where(w => !w.Bounds.IsEmpty).Select(w => w.Bounds).ToArray();
        // Fewer than four boxes are never judged collapsed.
        if (boxes.Length < 4)
            return false;

        var positions = boxes.Select(b => (Math.Round(b.X), Math.Round(b.Y))).Distinct().Count();
        // Positions are rounded to whole points. Example: ten boxes on three positions gives 6 <
        // 10, collapsed, while five positions gives 10 < 10, which is false.
        return positions * 2 < boxes.Length;
    }

    private static RectD Union(RectD a, RectD b)
    {
        var x = Math.Min(a.X, b.X);
        var y = Math.Min(a.Y, b.Y);
        // The smallest rectangle covering both, from the lesser left and top to the greater right
        // and bottom.
        return new(x, y, Math.Max(a.Right, b.Right) - x, Math.Max(a.Bottom, b.Bottom) - y);
    }
}

/// <summary>One walked selection, placed.</summary>
public sealed record Placement(
    IReadOnlyList<Word> Words,
    IReadOnlyDictionary<int, int> WalkedAt,
    int Reached);
