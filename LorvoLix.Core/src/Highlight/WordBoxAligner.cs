/*
 * Maps spoken text onto OCR source words by flattening both into normalised letter streams, each
 * letter tagged with the index of the word it came from. Align walks the two streams forward in
 * lockstep and records, for each spoken word, the source words whose letters it matched. On a
 * mismatch it asks Resync for the smallest skip that restores agreement. The walk never goes back,
 * so skipped letters are never matched later. NormalizedLetters defines what a letter is for both
 * sides, and LetterCount gives the same measure.
 */
using LorvoLix.Core.Models;
using LorvoLix.Core.Tts.Cloud;
using System.Globalization;
using System.Text;

namespace LorvoLix.Core.Highlight;

/// <summary>
/// Gives the words that are spoken the OCR boxes of the source words they match.
/// </summary>
/// <remarks>
/// Both texts normalise to letter sequences (case, punctuation, spacing discarded). Matching letters advance
/// together. On a mismatch the search skips letters in either text, fewest first, until <see cref="SyncLength"/>
/// letters agree again, or until the agreeing run reaches the end of either text. A word keeps its boxes only when
/// at least half of its letters matched, so a substituted word does not take on a neighbour's boxes.
/// </remarks>
public static class WordBoxAligner
{
    /// <summary>
    /// The largest skip on either side within one resync, so Resync tries combined skips of up to
    /// twice this.
    /// </summary>
    public const int MaxSkip = 160;
    public const int SyncLength = 4;
    /// <summary>Alignment stops after this many mismatches.</summary>
    public const int MaxResyncs = 64;

    /// <summary>
    /// Covers the full-width counterparts of '!' through '~', which sit at a fixed offset above
    /// them; subtracting FullWidthShift gives the half-width character.
    /// </summary>
    private const int FullWidthFirst = 0xFF01, FullWidthLast = 0xFF5E, FullWidthShift = FullWidthFirst - '!';

    /// <summary>The spoken words, each carrying the indexes of the source words whose letters it matched.</summary>
    public static IReadOnlyList<WordBoxMatch> Align(string readText, IReadOnlyList<string> sourceWords)
    {
        // Each read word is a range (Location, Length) into readText, and the same ranges are
        // handed back in the matches.
        var readWords = CloudHighlightEstimate.WordRanges(readText, 0);
        var reading = new List<(int Letter, int Word)>();
        // Letters per read word, used later for the half-matched rule.
        var count = new int[readWords.Count];
        for (int word = 0; word < readWords.Count; word++)
        {
            var letters = NormalizedLetters(readText.Substring(readWords[word].Location, readWords[word].Length));
            count[word] = letters.Length;
            foreach (var letter in letters)
                reading.Add((letter, word));
        }

        var source = new List<(int Letter, int Word)>();
        for (int word = 0; word < sourceWords.Count; word++)
            foreach (var letter in NormalizedLetters(sourceWords[word]))
                source.Add((letter, word));

        var readLetters = reading.Select(r => r.Letter).ToArray();
        var sourceLetters = source.Select(s => s.Letter).ToArray();
        var matched = new int[readWords.Count];
        var boxes = new List<int>[readWords.Count];
        for (int index = 0; index < boxes.Length; index++)
            boxes[index] = new List<int>();

        // Positions in the letter arrays, not in the words or strings.
        int readAt = 0, sourceAt = 0, resyncs = 0;
        while (readAt < readLetters.Length && sourceAt < sourceLetters.Length)
        {
            if (readLetters[readAt] == sourceLetters[sourceAt])
            {
                var word = reading[readAt].Word;
                matched[word]++;
                var ids = boxes[word];
                // Consecutive letters of one source word add its index once.
                if (ids.Count == 0 || ids[^1] != source[sourceAt].Word) ids.Add(source[sourceAt].Word);
                readAt++;
                sourceAt++;
            }
            else
            {
                // Each mismatch counts once; after the limit, words keep only what they had
                // matched so far.
                if (++resyncs > MaxResyncs)
                    break;
                // No agreement within MaxSkip on either side ends the alignment.
                if (Resync(readLetters, readAt, sourceLetters, sourceAt) is not { } skip)
                    break;
                // Skipped letters stay unmatched, so they count against their word's half-matched
                // rule.
                readAt += skip.Read;
                sourceAt += skip.Source;
            }
        }

        var result = new List<WordBoxMatch>();
        for (int word = 0; word < readWords.Count; word++)
            if (count[word] != 0 && matched[word] * 2 >= count[word])
                result.Add(new WordBoxMatch(readWords[word], boxes[word]));
        return result;
    }

    /// <summary>The smallest combined skip of read and source letters after which the texts agree again, or null.</summary>
    private static (int Read, int Source)? Resync(int[] read, int readAt, int[] source, int sourceAt)
    {
        // Totals grow from 1, so the smallest combined skip wins. Within one total, readSkip rises
        // from its lowest value, so skipping source letters is tried first: total 1 tries (0, 1)
        // before (1, 0).
        for (int total = 1; total <= 2 * MaxSkip; total++)
        {
            // Keeps each side's skip within 0..MaxSkip; for total 200, readSkip runs 40..160.
            for (int readSkip = Math.Max(0, total - MaxSkip); readSkip <= Math.Min(total, MaxSkip); readSkip++)
            {
                int sourceSkip = total - readSkip;
                int r = readAt + readSkip;
                int s = sourceAt + sourceSkip;
                if (r >= read.Length || s >= source.Length)
                    continue;
                int length = Math.Min(SyncLength, Math.Min(read.Length - r, source.Length - s));
                // A run shorter than SyncLength counts only when it reaches the end of either
                // text. For example, with two read letters left, a two-letter run ending there is
                // accepted.
                if (length != SyncLength && r + length != read.Length && s + length != source.Length)
                    continue;
                bool agree = true;
                for (int k = 0; k < length && agree; k++)
                    agree = read[r + k] == source[s + k];
                if (agree)
                    return (readSkip, sourceSkip);
            }
        }
        return null;
    }

    /// <summary>The lower-case letters and numbers of the text, in reading order — full-width forms folded to
    /// half-width, so full-width and half-width text match.</summary>
    public static int[] NormalizedLetters(string text)
    {
        if (string.IsNullOrEmpty(text))
            return Array.Empty<int>();
        var result = new List<int>(text.Length);
        foreach (var rune in text.EnumerateRunes())
        {
            if (!IsLetterOrDigit(rune))
                continue;
            // 'Ａ' (U+FF21) becomes 'A' (U+0041), then 'a' after lower-casing.
            var half = rune.Value is >= FullWidthFirst and <= FullWidthLast ? new Rune(rune.Value - FullWidthShift) : rune;
            result.Add(Rune.ToLowerInvariant(half).Value);
        }
        return result.ToArray();
    }

    public static int LetterCount(string text) => NormalizedLetters(text).Length;

    private static bool IsLetterOrDigit(Rune rune)
    {
        // All letter and number categories count; marks, punctuation, symbols and spaces are
        // dropped, so combining accents do not take part in matching.
        var category = Rune.GetUnicodeCategory(rune);
        return category is UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter or UnicodeCategory.TitlecaseLetter
            or UnicodeCategory.ModifierLetter or UnicodeCategory.OtherLetter or UnicodeCategory.DecimalDigitNumber
            or UnicodeCategory.LetterNumber or UnicodeCategory.OtherNumber;
    }
}
