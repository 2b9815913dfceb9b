/*
 * Normalizes text one UTF-16 char at a time, using lookup tables that the static constructor fills
 * once from Data. Nfd and Nfkd replace each char by its table entry, one level deep, and then
 * ReorderMarks stable-sorts each run of marks by combining class. Nfc runs Nfd first and then
 * folds marks back onto the last starter through the pair table. Pure-ASCII input is returned
 * unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LorvoLix.Core.Tts.Local.Text;

/// <summary>
/// Table-driven Unicode normalization (NFD, NFKD, NFC) based on canonical and
/// compatibility decompositions, canonical compositions and combining classes.
/// </summary>
internal static class UnicodeFolding
{
    /// <summary>
    /// Records separated by U+001F: the character, the record kind
    /// (D = canonical decomposition, K = compatibility decomposition,
    /// C = composition of a pair, M = combining class), then the payload.
    /// </summary>
    private const string Data = "ÀA¹ý̀Á";

    private static readonly Dictionary<char, string> Canonical = new();
    private static readonly Dictionary<char, string> Compatibility = new();
    private static readonly Dictionary<(char, char), char> Compositions = new();
    private static readonly Dictionary<char, int> CombiningClass = new();

    static UnicodeFolding()
    {
        // Empty records between separators are dropped, and records of any other kind are ignored.
        // A later record for the same key overwrites an earlier one.
        foreach (string line in Data.Split('\x1f', StringSplitOptions.RemoveEmptyEntries))
        {
            char character = line[0];
            char kind = line[1];
            string rest = line[2..];
            switch (kind)
            {
                case 'D':
                    Canonical[character] = rest;
                    break;
                case 'K':
                    Compatibility[character] = rest;
                    break;
                case 'C':
                    Compositions[(rest[0], rest[1])] = character;
                    break;
                case 'M':
                    // The class is the numeric value of the payload's first char, so a payload
                    // char of value 230 gives class 230.
                    CombiningClass[character] = rest[0];
                    break;
            }
        }
    }

    /// <summary>→ NFD(<paramref name="text"/>).</summary>
    public static string Nfd(string text) => Decompose(text, compatibility: false);

    /// <summary>→ NFKD(<paramref name="text"/>).</summary>
    public static string Nfkd(string text) => Decompose(text, compatibility: true);

    /// <summary>→ NFC(<paramref name="text"/>).</summary>
    public static string Nfc(string text)
    {
        if (IsAscii(text))
        {
            return text;
        }

        char[] chars = Nfd(text).ToCharArray();
        StringBuilder output = new(chars.Length);
        // starterPos is the output index of the last starter, or -1 before any starter. lastClass
        // is the class of the last mark kept after that starter, or -1 when there is none.
        int starterPos = -1, lastClass = -1;
        foreach (char c in chars)
        {
            int combiningClass = ClassOf(c);
            // A mark composes only if no mark kept since the starter has an equal or higher class.
            // Example: after a starter and a kept class-220 mark, a class-230 mark may compose
            // because 220 < 230, but a further class-220 mark is blocked.
            if (starterPos >= 0 && (lastClass < combiningClass || (lastClass == -1 && combiningClass == 0 && output.Length - 1 == starterPos)) && Compositions.TryGetValue((output[starterPos], c), out char composed))
            {
                // The starter is replaced in place and lastClass is left as it was, so later marks
                // can still compose onto the new char.
                output[starterPos] = composed;
                continue;
            }
            if (combiningClass == 0)
            {
                starterPos = output.Length;
                lastClass = -1;
            }
            else
            {
                lastClass = combiningClass;
            }
            output.Append(c);
        }
        return output.ToString();
    }

    private static string Decompose(string text, bool compatibility)
    {
        if (IsAscii(text))
        {
            return text;
        }
        StringBuilder output = new(text.Length + 8);
        foreach (char c in text)
        {
            // Compatibility entries take priority when requested, and canonical entries are the
            // fallback. The payload is appended as stored and is not decomposed again.
            if (compatibility && Compatibility.TryGetValue(c, out string? rest))
            {
                output.Append(rest);
            }
            else if (Canonical.TryGetValue(c, out rest))
            {
                output.Append(rest);
            }
            else
            {
                output.Append(c);
            }
        }
        ReorderMarks(output);
        return output.ToString();
    }

    /// <summary>
    /// UAX#15: every maximal run of non-starters is stable-sorted by combining class.
    /// </summary>
    private static void ReorderMarks(StringBuilder text)
    {
        int i = 0;
        while (i < text.Length)
        {
            if (ClassOf(text[i]) == 0)
            {
                ++i;
                continue;
            }
            int start = i;
            while (i < text.Length && ClassOf(text[i]) != 0)
            {
                ++i;
            }
            // A single mark needs no sorting. Example: classes 230 then 220 become 220, 230, while
            // two marks of class 230 keep their order.
            if (i - start >= 2)
            {
                char[] run = new char[i - start];
                for (int j = 0; j < run.Length; ++j)
                {
                    run[j] = text[start + j];
                }
                var sorted = run.Select((c, n) => (c, n)).OrderBy(x => ClassOf(x.c)).ThenBy(x => x.n).ToArray();
                for (int j = 0; j < sorted.Length; ++j)
                {
                    text[start + j] = sorted[j].c;
                }
            }
        }
    }

    /// <summary>
    /// A char without a class entry counts as a starter.
    /// </summary>
    private static int ClassOf(char c) => CombiningClass.TryGetValue(c, out int @class) ? @class : 0;

    /// <summary>
    /// An empty string counts as ASCII.
    /// </summary>
    private static bool IsAscii(string text) => !text.AsSpan().ContainsAnyExceptInRange('\0', '\x7F');
}
