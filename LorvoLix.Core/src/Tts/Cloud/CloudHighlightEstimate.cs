/*
 * Estimates when each word starts in premium audio that carries no timing. WordRanges scans a
 * string into word ranges and keeps joining punctuation inside a word. WordsOf shifts those ranges
 * by the run's and chunk's offsets. EstimateWordTimings spreads one segment's duration over its
 * words in proportion to their UTF-16 length. Timeline chains the segments by adding each positive
 * duration to a running offset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LorvoLix.Core.Models;

namespace LorvoLix.Core.Tts.Cloud;

/// <summary>
/// Premium voices return bytes and nothing else, so word timing is estimated from each
/// word's share of the audio.
/// </summary>
public static class CloudHighlightEstimate
{
    /// <summary>
    /// The words in a string, to UTF-16 offsets inside it. An apostrophe between two letters,
    /// or a separator between two digits, counts with the word, so "it's" and "3.5" each take
    /// one weight rather than two.
    /// </summary>
    public static IReadOnlyList<TextRange> WordRanges(string text, int offset)
    {
        var words = new List<TextRange>();
        if (string.IsNullOrEmpty(text)) return words;
        int i = 0;
        while (i < text.Length)
        {
            // A surrogate pair is skipped as a single unit, so its low half is never examined on
            // its own.
            if (!IsWordChar(text, i)) { i += Width(text, i); continue; }
            int start = i;
            i += Width(text, i);
            while (i < text.Length)
            {
                if (IsWordChar(text, i)) { i += Width(text, i); continue; }
                // A joining mark is consumed one char at a time. Because JoinsWord demands a
                // letter or digit right after it, the loop continues the same word, while a
                // trailing apostrophe as in "dogs'" ends the word before it.
                if (!JoinsWord(text, i)) break;
                i++;
            }
            // The length includes any joined marks; "it's" at string index 0 with offset 10
            // becomes (10, 4).
            words.Add(new TextRange(start + offset, i - start));
        }
        return words;
    }

    /// <summary>The words of one chunk, offset into document coordinates.</summary>
    public static IReadOnlyList<TextRange> WordsOf(SpeechRun run, ProxyTextChunk chunk)
        => WordRanges(chunk.Text, run.GlobalOffset + chunk.Start);

    /// <summary>
    /// Split a known length across words in proportion to how long each is.
    /// </summary>
    public static IReadOnlyList<WordTiming> EstimateWordTimings(IReadOnlyList<TextRange> words, double durationSeconds)
    {
        // The negated comparison also rejects a NaN duration, which a plain "<= 0" check would let
        // through.
        if (words.Count == 0 || !(durationSeconds > 0)) return Array.Empty<WordTiming>();
        // The total is floored at 1 so that all-zero lengths cannot divide by zero. For example,
        // lengths 2 and 6 over 4 seconds give starts at 0 and 4*2/8 = 1.0. Only start times are
        // recorded, so the last word's share never appears as a value.
        long total = Math.Max(1L, words.Sum(w => Math.Max(0L, w.Length)));
        var result = new List<WordTiming>(words.Count);
        double elapsed = 0;
        foreach (var word in words)
        {
            result.Add(new WordTiming(word, elapsed));
            elapsed += durationSeconds * Math.Max(0, word.Length) / total;
        }
        return result;
    }

    /// <summary>
    /// Concatenate per-segment timing lists into one document timeline. A segment with no
    /// usable duration leaves the timeline unchanged so later words do not jump.
    /// </summary>
    public static IReadOnlyList<WordTiming> Timeline(
        IEnumerable<(IReadOnlyList<TextRange> Words, double Duration)> segments)
    {
        var result = new List<WordTiming>();
        double offset = 0;
        foreach (var (words, duration) in segments)
        {
            foreach (var timing in EstimateWordTimings(words, duration))
                result.Add(timing with { AudioTime = timing.AudioTime + offset });
            // A segment with a zero or NaN duration gives its words no timings and does not
            // advance the offset. For segments of (2 s), (0 s) and (1.5 s), the third segment's
            // first word starts at 2.0.
            if (duration > 0) offset += duration;
        }
        return result;
    }

    /// <summary>
    /// Returns 2 only for a well-formed high/low pair; a lone surrogate counts as width 1.
    /// </summary>
    private static int Width(string text, int index)
        => char.IsHighSurrogate(text[index]) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1])
            ? 2 : 1;

    private static bool IsWordChar(string text, int index)
    {
        // This overload reads a surrogate pair at index as one code point, so supplementary-plane
        // letters are classified correctly.
        switch (CharUnicodeInfo.GetUnicodeCategory(text, index))
        {
            case UnicodeCategory.UppercaseLetter:
            case UnicodeCategory.LowercaseLetter:
            case UnicodeCategory.TitlecaseLetter:
            case UnicodeCategory.ModifierLetter:
            case UnicodeCategory.OtherLetter:
            case UnicodeCategory.NonSpacingMark:
            case UnicodeCategory.SpacingCombiningMark:
            case UnicodeCategory.EnclosingMark:
            case UnicodeCategory.DecimalDigitNumber:
            case UnicodeCategory.LetterNumber:
            case UnicodeCategory.OtherNumber:
            case UnicodeCategory.ConnectorPunctuation:
                return true;
            // A format character inside a word keeps it whole; a leading one is a boundary.
            case UnicodeCategory.Format:
                // A run of format characters recurses backwards until a non-format character
                // decides the result.
                return index > 0 && IsWordChar(text, index - 1);
            default:
                return false;
        }
    }

    private static bool JoinsWord(string text, int index)
    {
        // The mark needs a neighbour on each side, so a mark at either end of the string never
        // joins.
        if (index == 0 || index + 1 >= text.Length) return false;
        char mark = text[index];
        char before = text[index - 1];
        char after = text[index + 1];
        switch (mark)
        {
            case '\'':
            case '·':
            case '׳':
            case '״':
            case '’':
                // char.IsLetter accepts letters of any script, so both "don't" and Hebrew geresh
                // abbreviations stay whole.
                return char.IsLetter(before) && char.IsLetter(after);
            case '"':
                // Stands in for gershayim only between two Hebrew letters.
                return IsHebrewLetter(before) && IsHebrewLetter(after);
            case '.':
                // Joins letter.letter as in "e.g" and digit.digit as in "3.5". A final period has
                // no letter after it and ends the word.
                return (char.IsLetter(before) && char.IsLetter(after))
                    || (char.IsDigit(before) && char.IsDigit(after));
            case ',':
            case ';':
            case '٫':
            case '٬':
                // "1,000" stays one word but "a,b" splits into two; char.IsDigit covers the
                // decimal digits of any script.
                return char.IsDigit(before) && char.IsDigit(after);
            default:
                return false;
        }
    }

    /// <summary>
    /// Covers alef through tav, including the final forms, but not points or cantillation marks.
    /// </summary>
    private static bool IsHebrewLetter(char c) => c >= 0x05D0 && c <= 0x05EA;
}
