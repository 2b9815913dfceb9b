/*
 * Judges the AI service's cleanup of a dictated text before it is typed in its place. A cleanup
 * may fix punctuation, spelling and a misheard word; one that drops or adds much of the text, or
 * keeps too few of the words that were said, has become an answer or a rewrite, and the text is
 * typed as it was heard instead.
 */
namespace LorvoLix.Core.Dictation;

/// <summary>Whether a cleaned text may stand in for the dictated one.</summary>
public static class DictationGuard
{
    /// <summary>The least share of the dictated words the cleanup must keep.</summary>
    public const double MinimumKeptWords = 0.5;

    /// <summary>How far the cleanup's letter count may move from the dictated one, as a share.</summary>
    public const double MaximumLengthChange = 0.5;

    /// <summary>Letters the length test always allows, so a short text may gain or lose a word.</summary>
    private const int LengthSlack = 10;

    /// <summary>
    /// True when <paramref name="cleaned"/> is a tidied form of <paramref name="raw"/>: not blank,
    /// its letters within half again of the dictated count (plus ten), and at least half of the
    /// dictated words still in it.
    /// </summary>
    public static bool Accept(string raw, string? cleaned)
    {
        if (string.IsNullOrWhiteSpace(cleaned)) return false;
        var rawWords = Words(raw);
        if (rawWords.Count == 0) return false;
        var cleanedWords = Words(cleaned);

        var rawLetters = rawWords.Sum(w => w.Length);
        var cleanedLetters = cleanedWords.Sum(w => w.Length);
        if (Math.Abs(cleanedLetters - rawLetters) > rawLetters * MaximumLengthChange + LengthSlack) return false;

        var kept = new HashSet<string>(cleanedWords, StringComparer.Ordinal);
        return rawWords.Count(kept.Contains) >= rawWords.Count * MinimumKeptWords;
    }

    /// <summary>The text's words: letters and digits only, lower case, Hebrew points dropped.</summary>
    private static List<string> Words(string text)
    {
        var words = new List<string>();
        var word = new System.Text.StringBuilder();
        foreach (var c in text + " ")
        {
            if (char.IsLetterOrDigit(c)) word.Append(char.ToLowerInvariant(c));
            else if (char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.NonSpacingMark) continue;
            else if (c is '\'' or '"' or '׳' or '״' && word.Length > 0) continue;
            else if (word.Length > 0) { words.Add(word.ToString()); word.Clear(); }
        }
        return words;
    }
}
