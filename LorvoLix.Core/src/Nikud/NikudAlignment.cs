/*
 * Moves word ranges from recognized text onto its vocalized version. OffsetMap walks both strings
 * rune by rune, advancing together on equal runes and skipping nonspacing marks that appear only
 * in the vocalized string. For each UTF-16 unit of the original it records where that unit lands,
 * and any other mismatch returns null. Carry then looks up each word's start and end in that map,
 * keeping each word's rectangle unchanged.
 */
using System.Text;
using LorvoLix.Core.Models;

namespace LorvoLix.Core.Nikud;

/// <summary>
/// Carries word geometry from the recognised text onto its vocalized form.
///
/// When the vocalized string is the recognised string with marks woven in, walking the
/// two in lockstep recovers, for every recognised character, where it now sits in the
/// vocalized string — and a word's rectangle stays correct because it is drawn around
/// the same strokes.
/// </summary>
public static class NikudAlignment
{
    /// <summary>
    /// Rebinds every word of <paramref name="recognized"/> onto <paramref name="vocalized"/>,
    /// or returns <c>null</c> when the two strings don't stand in the marks-inserted
    /// relation.
    /// </summary>
    public static RecognizedText? Carry(RecognizedText recognized, string vocalized)
    {
        var map = OffsetMap(recognized.Text, vocalized);
        if (map is null) return null;
        // Clamping keeps out-of-range word offsets inside the map, pinning them to the first or
        // the end position instead of throwing.
        int Shifted(int offset) => map[Math.Clamp(offset, 0, map.Length - 1)];
        var words = new Word[recognized.Words.Count];
        for (var i = 0; i < words.Length; i++)
        {
            var w = recognized.Words[i];
            var start = Shifted(w.Range.Location);
            // The end maps through the next character's offset, so marks trailing the word's last
            // letter fall inside the word. With original "ab c" and vocalized "aMbM c", where M is
            // a mark, the map is 0,2,4,5,6, and word "ab" becomes start 0, length 4.
            var end = Shifted(w.Range.End);
            // Math.Max turns an end that maps before the start into an empty range instead of a
            // negative length.
            words[i] = w with { Range = new TextRange(start, Math.Max(0, end - start)) };
        }
        return new RecognizedText(vocalized, words);
    }

    /// <summary>
    /// Maps each UTF-16 offset in <paramref name="original"/> plus the end offset to its
    /// offset in <paramref name="vocalized"/>. Marks belong to the letter before them, so
    /// a letter claims the vocalized offset where its own strokes start — the start of
    /// any marks placed in front of it.
    /// </summary>
    public static int[]? OffsetMap(string original, string vocalized)
    {
        var os = Runes(original);
        var vs = Runes(vocalized);
        // There is one entry per UTF-16 unit plus the end offset, so a surrogate pair gets two
        // equal entries through Repeat.
        var map = new List<int>(original.Length + 1);
        int i = 0, j = 0, vo = 0;

        while (i < os.Length)
        {
            // Runes compare by exact code point, so any change to a letter itself, such as a
            // substituted or differently normalized character, ends in null.
            if (j < vs.Length && os[i] == vs[j])
            {
                Repeat(map, vo, os[i].Utf16SequenceLength);
                vo += vs[j].Utf16SequenceLength;
                i++;
                j++;
            }
            else if (j < vs.Length && IsMark(vs[j]))
            {
                vo += vs[j].Utf16SequenceLength;
                j++;
            }
            else if (IsMark(os[i]))
            {
                // The recognised image should not carry marks, but keep their offsets
                // monotonic rather than refusing them outright.
                Repeat(map, vo, os[i].Utf16SequenceLength);
                i++;
            }
            else
            {
                // Reached when neither side can be skipped: a letter differs, or the vocalized
                // string ran out while original letters remain.
                return null;
            }
        }
        // Marks after the last letter still belong to it; they are consumed so the end offset
        // includes them.
        while (j < vs.Length && IsMark(vs[j]))
        {
            vo += vs[j].Utf16SequenceLength;
            j++;
        }
        if (j != vs.Length) return null;   // a letter the two strings disagree about
        map.Add(vo);                       // the end offset
        return map.ToArray();
    }

    private static Rune[] Runes(string text)
    {
        var runes = new List<Rune>(text.Length);
        foreach (var rune in text.EnumerateRunes()) runes.Add(rune);
        return runes.ToArray();
    }

    private static void Repeat(List<int> map, int value, int count)
    {
        for (var i = 0; i < count; i++) map.Add(value);
    }

    private static bool IsMark(Rune rune)
        => Rune.GetUnicodeCategory(rune) == System.Globalization.UnicodeCategory.NonSpacingMark;
}
