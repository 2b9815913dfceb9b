/*
 * Reduces Hebrew words to comparable forms and measures the distance between them, to decide
 * whether a correction is only a respelling. StripNikud drops the pointing, Normalized also makes
 * the final letters regular, and PhoneticKey maps Normalized's letters onto sound classes one for
 * one, so a key is always as long as the normalized word. IsSpellingFix tries equality first, then
 * edit distance on the normalized forms, then edit distance on the phonetic keys, all against one
 * limit.
 */
namespace LorvoLix.Core.Proofread;

/// <summary>
/// Measures how similar two Hebrew words are, for judging whether a change is a
/// fix a spell-checker would have offered.
///
/// Modern Hebrew is written without vowels, so a reader going from the page back
/// to the word has several candidates. <see cref="PhoneticKey"/> is how the page
/// sounds: the matres lectionis, the gutturals and the confused consonants are
/// all collapsed, so that the two readings a word has side by side compare
/// by sound rather than by how much of the spelling they happen to share.
/// </summary>
public static class HebrewWordMetrics
{
    /// <summary>The nikud and the teamim, the marks written around the letters.</summary>
    public static bool IsNikud(char c) =>
        c is >= '\u0591' and <= '\u05C7' && c != '\u05BE' && c != '\u05C0'
             && c != '\u05C3' && c != '\u05C6';

    /// <summary>The letters without the vowel pointing.</summary>
    public static string StripNikud(string text)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        foreach (var c in text)
            if (!IsNikud(c)) sb.Append(c);
        return sb.ToString();
    }

    /// <summary>
    /// The spelling without pointing and with the final forms made regular, so that
    /// a word written with the final form ן compares with the same word written with
    /// the standard <c>nun</c>.
    /// </summary>
    public static string Normalized(string word)
    {
        var sb = new System.Text.StringBuilder(word.Length);
        // Pointing is stripped before the final forms are mapped, so a pointed final letter still
        // maps to its standard form.
        foreach (var c in StripNikud(word))
            sb.Append(FinalForm(c));
        return sb.ToString();
    }

    /// <summary>
    /// How the word sounds. Hebrew vowels are not written, so the two readings of
    /// a word compare far better by sound than by spelling.
    /// </summary>
    public static string PhoneticKey(string word)
    {
        var sb = new System.Text.StringBuilder(word.Length);
        // Works on Normalized, so final forms are already regular. Each letter yields exactly one
        // class character: ש, ו, ק become ס, ב, כ.
        foreach (var c in Normalized(word))
            sb.Append(PhoneticClass(c));
        return sb.ToString();
    }

    private static char FinalForm(char c) => c switch
    {
        'ך' => 'כ',
        'ם' => 'מ',
        'ן' => 'נ',
        'ף' => 'פ',
        'ץ' => 'צ',
        _ => c,
    };

    /// <summary>
    /// Letters that sound alike, or that are written but not read, share a class.
    /// </summary>
    private static char PhoneticClass(char c) => c switch
    {
        'ה' or 'ע' => 'א',       // matres lectionis, and the unspoken guttural
        'ט' => 'ת',              // Sephardic confusion
        'ח' or 'ק' => 'כ',       // gutturals
        'ש' => 'ס',              // the same consonant, two letters
        'ו' => 'ב',              // and vav, which sounds either way
        _ => c,
    };

    /// <summary>The number of single-letter changes between two words.</summary>
    public static int EditDistance(string a, string b)
    {
        // An empty side costs one insertion per letter of the other word.
        if (a.Length == 0) return b.Length;
        if (b.Length == 0) return a.Length;
        // Levenshtein distance kept in two rows of length b+1 instead of a full table; previous
        // starts as 0..b, the cost of building each prefix of b from nothing.
        var previous = new int[b.Length + 1];
        var current = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++) previous[j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                // Each cell is the cheapest of a deletion (cell above), an insertion (cell to the
                // left) and a substitution or match (cell above-left).
                current[j] = Math.Min(Math.Min(previous[j] + 1, current[j - 1] + 1), previous[j - 1] + cost);
            }
            (previous, current) = (current, previous);
        }
        // After the final swap the last computed row sits in previous, so the answer is its last
        // cell. Example: כתב against כותב gives 1.
        return previous[b.Length];
    }

    /// <summary>
    /// A change a spell-checker would have offered: the two spellings are the same
    /// word written another way, close in their letters or in their sound.
    /// </summary>
    public static bool IsSpellingFix(string original, string corrected)
    {
        var a = Normalized(original);
        var b = Normalized(corrected);
        // Words that differ only in pointing or in final forms count as a fix.
        if (a == b) return true;

        // Close enough in spelling; or the same sound, written another way.
        var limit = Math.Min(a.Length, b.Length) <= 3 ? 1 : 2;
        // The limit is 1 when the shorter normalized word has at most three letters, and 2
        // otherwise.
        if (EditDistance(a, b) <= limit) return true;

        // The keys are as long as the normalized words, so the same limit applies. Example: תחת
        // against טחט is 2 apart in letters, over the limit of 1 for three letters, but both keys
        // read תכת, distance 0, so this counts as a fix.
        return EditDistance(PhoneticKey(original), PhoneticKey(corrected)) <= limit;
    }
}
