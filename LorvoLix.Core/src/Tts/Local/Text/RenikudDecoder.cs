/*
 * Turns Hebrew text into renikud token ids and turns the model's three logit heads back into
 * phonemes. PrepareInput yields one string per Unicode scalar. Tokenize maps that same array with
 * [CLS] first and [SEP] last, so scalar i is always token i + 1 in every logit table. Decode takes
 * argmaxes per position and lets StressedTokens choose one stress per word. It then keeps each
 * consonant within its letter's allowed set and copies non-Hebrew scalars through unchanged.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace LorvoLix.Core.Tts.Local.Text;

/// <summary>
/// The part of renikud the ONNX graph does not contain: preparing the input, tokenizing
/// it and turning the three logit heads into a phoneme string.
/// </summary>
internal static partial class RenikudDecoder
{
    public const string StressMark = "ˈ";

    /// <summary>
    /// Means no sound: a class id missing from a table maps to it, and table entries equal to it
    /// are treated the same way, so neither writes output nor can take stress.
    /// </summary>
    private const string None = "∅";

    /// <summary>Hebrew niqqud and cantillation: U+0591–U+05C7.</summary>
    [GeneratedRegex(@"[֑-ׇ]")]
    private static partial Regex Niqqud();

    /// <summary>Apostrophe lookalikes, ASCII included.</summary>
    [GeneratedRegex("[׳'`´]")]
    private static partial Regex GereshLike();

    /// <summary>Quote lookalikes, ASCII included.</summary>
    [GeneratedRegex("[״\"]")]
    private static partial Regex GershayimLike();

    /// <summary>
    /// Folds the geresh and gershayim lookalikes to "'" and "\"", decomposes the text,
    /// strips niqqud and cantillation and splits what is left into Unicode scalars.
    /// </summary>
    public static string[] PrepareInput(string text)
    {
        // Lookalikes are folded first, so Decode and the geresh map only ever see "'" and "\"".
        // Stripping comes after Nfd so that marks separated by decomposition are removed as well.
        var normalised = GershayimLike().Replace(GereshLike().Replace(text, "'"), "\"");
        normalised = Niqqud().Replace(UnicodeFolding.Nfd(normalised), "");

        var chars = new List<string>(normalised.Length);
        // Splitting by rune keeps a character outside the BMP as one two-unit string, so it still
        // gets exactly one token and one position.
        foreach (var scalar in normalised.EnumerateRunes())
        {
            chars.Add(scalar.ToString());
        }
        return [.. chars];
    }

    /// <summary>One id per scalar, framed by [CLS] and [SEP]; unknown scalars map to [UNK].</summary>
    public static long[] Tokenize(string[] chars, RenikudLabels labels)
    {
        // If the vocabulary has no "[UNK]", unknown scalars fall back to id 0.
        var unk = labels.Vocabulary.TryGetValue("[UNK]", out var id) ? id : 0L;
        var ids = new long[chars.Length + 2];
        ids[0] = labels.ClsId;
        for (var i = 0; i < chars.Length; i++)
        {
            ids[i + 1] = labels.Vocabulary.TryGetValue(chars[i], out id) ? id : unk;
        }
        ids[^1] = labels.SepId;
        return ids;
    }

    /// <summary>
    /// Consonant, vowel and stress argmax per position, rendered as a phoneme string.
    /// </summary>
    public static string Decode(
        string[] chars,
        ReadOnlySpan<float> consonantLogits, int consonantClasses,
        ReadOnlySpan<float> vowelLogits, int vowelClasses,
        ReadOnlySpan<float> stressLogits, int stressClasses,
        RenikudLabels labels)
    {
        // Logit rows also cover [CLS] and [SEP]. Vowel argmaxes are computed for every position
        // before rendering because StressedTokens needs them to choose stress.
        var positions = chars.Length + 2;
        var vowelPredictions = new int[positions];
        for (var i = 0; i < positions; i++)
        {
            vowelPredictions[i] = ArgMax(vowelLogits.Slice(i * vowelClasses, vowelClasses));
        }

        var stressed = StressedTokens(chars, stressLogits, stressClasses, vowelPredictions, labels);

        var output = new StringBuilder(chars.Length * 2);
        for (var i = 0; i < chars.Length; i++)
        {
            var c = chars[i];
            var token = i + 1; // position 0 is [CLS]

            if (!IsHebrewLetter(c))
            {
                // Latin, digits, spaces, punctuation: verbatim. The geresh and gershayim
                // marks are dropped.
                if (c is not ("'" or "\""))
                {
                    output.Append(c);
                }
                continue;
            }

            var logits = consonantLogits.Slice(token * consonantClasses, consonantClasses);
            var consonant = ArgMax(logits);

            // Keep to the consonants the letter allows, taking the best-scoring one.
            if (labels.LetterConstraints.TryGetValue(c, out var allowed) && allowed.Length > 0 &&
                Array.IndexOf(allowed, consonant) < 0)
            {
                consonant = allowed[0];
                foreach (var id in allowed) if (logits[id] > logits[consonant]) consonant = id;
            }

            var glyph = labels.Consonants.TryGetValue(consonant, out var rendered) ? rendered : None;

            var nextChar = i + 1 < chars.Length ? chars[i + 1] : null;
            // A following "'" swaps in the letter's geresh rendering when the map has one; the "'"
            // itself is then dropped by the non-letter branch on the next iteration.
            if (nextChar == "'" && labels.GereshMap.TryGetValue(c, out var mapped))
            {
                glyph = mapped;
            }

            var vowelIndex = vowelPredictions[token];
            var vowel = labels.Vowels.TryGetValue(vowelIndex, out var v) ? v : None;

            var stressBefore = stressed.Contains(token);
            // True at the end of the text and before any non-letter, including a space,
            // punctuation or a geresh.
            var endOfWord = nextChar is null || !Rune.IsLetter(Rune.GetRuneAt(nextChar, 0));

            // A word-final ח read with "a" takes the vowel before the consonant: aχ.
            if (c == "ח" && endOfWord && vowel == "a")
            {
                if (stressBefore) output.Append(StressMark);
                output.Append("aχ");
                continue;
            }

            // The stress mark sits between consonant and vowel, so a position whose vowel is None
            // never gets a mark.
            if (glyph != None) output.Append(glyph);
            if (vowel != None)
            {
                if (stressBefore) output.Append(StressMark);
                output.Append(vowel);
            }
        }

        return output.ToString();
    }

    /// <summary>
    /// Picks at most one stressed position per word: among the positions with a vowel,
    /// the one whose stress logit most exceeds its no-stress logit.
    /// Word = a maximal run of non-whitespace.
    /// </summary>
    private static HashSet<int> StressedTokens(
        string[] chars,
        ReadOnlySpan<float> stressLogits, int stressClasses,
        int[] vowelPredictions,
        RenikudLabels labels)
    {
        var stressed = new HashSet<int>();

        var wordStart = 0;
        while (wordStart < chars.Length)
        {
            if (IsWhiteSpace(chars[wordStart]))
            {
                wordStart++;
                continue;
            }

            // Example: if a word's vowel positions score −1.2, 0.4 and 0.1 (stressed logit minus
            // unstressed logit, classes 1 and 0), only the 0.4 position is marked. On a tie the
            // earlier position wins, and a word without vowels gets no mark.
            var best = -1;
            var bestScore = float.NegativeInfinity;
            while (wordStart < chars.Length && !IsWhiteSpace(chars[wordStart]))
            {
                var token = wordStart + 1; // position 0 is [CLS]

                // Only a position with a vowel can take the mark.
                var sounds = labels.Vowels.TryGetValue(vowelPredictions[token], out var name) && name != None;
                if (sounds)
                {
                    var score = stressLogits[token * stressClasses + 1] - stressLogits[token * stressClasses];
                    if (best < 0 || score > bestScore)
                    {
                        best = token;
                        bestScore = score;
                    }
                }
                wordStart++;
            }

            if (best >= 0) stressed.Add(best);
        }

        return stressed;
    }

    private static int ArgMax(ReadOnlySpan<float> row)
    {
        // Ties go to the lowest index; an empty row returns 0.
        var best = 0;
        for (var i = 1; i < row.Length; i++)
        {
            if (row[i] > row[best]) best = i;
        }
        return best;
    }

    private static bool IsHebrewLetter(string c)
    {
        // Only single UTF-16 strings in U+05D0–U+05EA count, which are the Hebrew letters
        // including final forms; points and punctuation from the same block do not.
        if (c is not { Length: 1 })
        {
            return false;
        }
        return c[0] is >= '\u05d0' and <= '\u05ea';
    }

    /// <summary>
    /// Reads only the first rune; every entry from PrepareInput holds exactly one.
    /// </summary>
    private static bool IsWhiteSpace(string c) => Rune.IsWhiteSpace(Rune.GetRuneAt(c, 0));
}
