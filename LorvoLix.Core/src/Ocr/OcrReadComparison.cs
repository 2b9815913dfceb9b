/*
 * Measures how far a judged OCR read drifts from a reference read of the same page. Compare pairs
 * the words of both reads by the longest common subsequence of their texts and takes, for each
 * pair, the largest distance any box edge moved. Those distances are folded into a mean, a worst
 * case and a count within one unit, while a separate multiset count gives Shared regardless of
 * order. The share properties divide by the larger read or by the pairs, and treat an empty
 * denominator as full agreement (1).
 */
using LorvoLix.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorvoLix.Core.Ocr;

/// <summary>
/// How close one OCR read of a page is to another read of the same pixels.
/// </summary>
/// <remarks>
/// <para>
/// This exists to be judged, not computed: deciding whether an optimisation may replace the
/// default read needs the two reads set beside each other, and that is a number per document
/// rather than a claim. Every field is something a reviewer can check against the viewer's
/// boxes by eye.
/// </para>
/// <para>
/// Shared counts words as a multiset of their text, regardless of position; Matched pairs them
/// in reading order, and the box distances are taken over those pairs.
/// </para>
/// </remarks>
/// <param name="WordsBefore">Words the reference read found.</param>
/// <param name="WordsAfter">Words the read being judged found.</param>
/// <param name="Shared">Words whose text the two reads share, counted as a multiset.</param>
/// <param name="Matched">Words paired between the reads in reading order.</param>
/// <param name="MeanBoxDelta">Average edge distance between paired boxes.</param>
/// <param name="MaxBoxDelta">Worst edge distance between paired boxes.</param>
/// <param name="BoxesWithinOneUnit">Paired boxes that agree to within one point.</param>
public sealed record OcrReadComparison(
    int WordsBefore,
    int WordsAfter,
    int Shared,
    int Matched,
    double MeanBoxDelta,
    double MaxBoxDelta,
    int BoxesWithinOneUnit)
{
    /// <summary>Shared words over the larger of the two reads.</summary>
    public double SharedShare =>
        Math.Max(WordsBefore, WordsAfter) == 0
            ? 1
            : (double)Shared / Math.Max(WordsBefore, WordsAfter);

    /// <summary>Matched pairs over the larger of the two reads.</summary>
    public double MatchShare =>
        Math.Max(WordsBefore, WordsAfter) == 0
            ? 1
            : (double)Matched / Math.Max(WordsBefore, WordsAfter);

    /// <summary>Paired boxes that agree to within one point, as a share of the pairs.</summary>
    public double BoxesWithinOneUnitShare =>
        Matched == 0 ? 1 : (double)BoxesWithinOneUnit / Matched;

    /// <param name="before">The reference read.</param>
    /// <param name="after">The read being judged.</param>
    public static OcrReadComparison Compare(RecognizedText before, RecognizedText after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        // Because the pairs come from a common subsequence in reading order, a word one read drops
        // costs one pair rather than misaligning every later pair.
        var pairs = CommonWords(before.Words, after.Words);
        double delta = 0, worst = 0;
        int inPoint = 0;
        foreach (var (was, now) in pairs)
        {
            var d = BoxDelta(was.Bounds, now.Bounds);
            delta += d;
            worst = Math.Max(worst, d);
            // The one-unit tolerance is inclusive, so a box whose worst edge moved exactly 1.0
            // still counts as agreeing.
            if (d <= 1.0) inPoint++;
        }

        // With no pairs the mean is 0 rather than NaN, and BoxesWithinOneUnitShare then reports 1.
        return new OcrReadComparison(
            before.Words.Count,
            after.Words.Count,
            SharedCount(before.Words, after.Words),
            pairs.Count,
            pairs.Count == 0 ? 0 : delta / pairs.Count,
            worst,
            inPoint);
    }

    /// <summary>How many words the two reads share as (text, repetition) pairs.</summary>
    static int SharedCount(IReadOnlyList<Word> a, IReadOnlyList<Word> b)
    {
        // Holds the number of times each text occurs in the reference read, and each word of the
        // judged read uses up one of them. So [x, x, y] against [x, y, y] shares 2: one x and one
        // y, with the second y finding nothing left. Comparison is ordinal, so case and accents
        // must match exactly.
        var remaining = a
            .GroupBy(w => w.Text, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
        int shared = 0;
        foreach (var w in b)
            if (remaining.TryGetValue(w.Text, out int left) && left > 0)
            {
                remaining[w.Text] = left - 1;
                shared++;
            }
        return shared;
    }

    /// <summary>
    /// The furthest any edge moved. Where the mean would hide one bad word, this is the number
    /// that shows it.
    /// </summary>
    public static double BoxDelta(RectD a, RectD b) => Math.Max(
        Math.Max(Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y)),
        Math.Max(Math.Abs(a.Right - b.Right), Math.Abs(a.Bottom - b.Bottom)));

    /// <summary>
    /// Pairs the longest common subsequence of words, in reading order.
    /// </summary>
    /// <remarks>
    /// Greedy in-order matching skips over a mis-step: where one read loses a word the other
    /// has, it finds the *next* match, and the two reads then disagree about which words those
    /// are.
    /// </remarks>
    static List<(Word Before, Word After)> CommonWords(
        IReadOnlyList<Word> a, IReadOnlyList<Word> b)
    {
        // length[i * stride + j] holds the common-subsequence length of a[i..] and b[j..] in a
        // flat (n+1)×(m+1) array. Its last row and column stay 0 as the empty-suffix case, and
        // both time and memory grow as n×m.
        int n = a.Count, m = b.Count;
        var length = new int[(n + 1) * (m + 1)];
        int stride = m + 1;

        // Filled from the ends backwards so each cell's right, lower and diagonal neighbours are
        // already known.
        for (int i = n - 1; i >= 0; i--)
            for (int j = m - 1; j >= 0; j--)
                length[i * stride + j] = string.Equals(a[i].Text, b[j].Text, StringComparison.Ordinal)
                    ? length[(i + 1) * stride + j + 1] + 1
                    : Math.Max(length[(i + 1) * stride + j], length[i * stride + j + 1]);

        // length[0] is the length of the whole common subsequence, so the capacity is exact.
        var pairs = new List<(Word, Word)>(length[0]);
        int x = 0, y = 0;
        while (x < n && y < m)
        {
            // Equal texts are always taken, since a matching head can start some longest
            // subsequence. Otherwise the walk steps past whichever word keeps the longer remaining
            // subsequence, dropping from the reference read on a tie. For "the cat sat" against
            // "the sat", "cat" is stepped over and both "the" and "sat" pair.
            if (string.Equals(a[x].Text, b[y].Text, StringComparison.Ordinal))
            {
                pairs.Add((a[x], b[y]));
                x++;
                y++;
            }
            else if (length[(x + 1) * stride + y] >= length[x * stride + y + 1])
                x++;
            else
                y++;
        }
        return pairs;
    }
}
