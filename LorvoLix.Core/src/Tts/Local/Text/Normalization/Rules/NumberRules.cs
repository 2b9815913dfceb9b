/*
 * Reads numbers in Hebrew through five rules. Protect, at priority 100, hands each URL, e-mail
 * address, file name, handle or letter-digit id back unchanged; ordinal ranks at 50, and count,
 * number and number-prefix at 40. The count rule reads an integer with the Hebrew word after it
 * when IsCountable accepts the word. Otherwise it returns null, so the plain number rule reads the
 * digits, and number-prefix only strips a hyphen. Gender comes from the noun or from a preceding
 * פי, and is feminine otherwise.
 */
using System.Text.RegularExpressions;

namespace LorvoLix.Core.Tts.Local.Text.Normalization.Rules;

/// <summary>
/// Numbers, ordinals and counts.
///
/// A protect rule keeps URLs, e-mail addresses, file names, handles and letter-digit ids as
/// written, so no number rule reads inside them.
/// </summary>
internal static class NumberRules
{
    /// <summary>The Hebrew letters alef to tav, in character-class syntax.</summary>
    internal const string Letter = @"א-ת";

    /// <summary>The whole Hebrew block, points and punctuation included.</summary>
    internal const string Heb = "\u0590-\u05FE";

    /// <summary>The hyphens that join a prefix — hyphen, non-breaking hyphen, maqaf, en and em dash.</summary>
    internal const string Hyphen = @"\-‑־–—";

    /// <summary>
    /// "פי": times. A number right after it is read masculine.
    /// </summary>
    private const string TimesIdiom = "פי";

    private const string NumberPattern =
        @"(?<num>[0-9]{1,3}(?:,[0-9]{3})+|[0-9]+)" +    // 1,234,567
        @"(?:\.(?<frac>[0-9]+))?";                      // 3.14

    /// <summary>
    /// An integer with no fraction, for the count rule.
    /// </summary>
    private const string IntegerPattern = @"(?<num>[0-9]{1,3}(?:,[0-9]{3})+|[0-9]+)";

    /// <summary>
    /// No digit, colon or slash right before the number, and not the tail of a thousands
    /// group: "1,740" is read from its head, once.
    /// </summary>
    private const string Before =
        @"(?<![0-9])" +
        @"(?<![:/])" +                          // 10:34, 14/07
        @"(?!(?<=,)[0-9]{3}(?![0-9]))";         // 1,740 is read from its head, once

    // No digit right after, and no colon or slash leading on to one.
    private const string After = @"(?![0-9])(?![:/][0-9])";

    // ── Protection ─────────────────────────────────────────────────────────────
    // URLs, e-mail addresses, file names, handles and ids are kept as written.

    private const string Url = @"(?:https?://|www\.)[^\s<>""'׳״]*[^\s<>""'׳״.,;:!?)\]]";
    private const string Email = @"[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)+";

    /// <summary>
    /// A file name is a run of Latin letters, digits, underscores, hyphens and dots ending in one
    /// of these extensions at a word boundary, so the 2 in "report_2.pdf" is never read.
    /// </summary>
    private const string Extensions =
        @"py|js|ts|tsx|jsx|rs|go|java|rb|sh|c|cpp|h|json|toml|yaml|yml|xml|csv|tsv|md|txt|" +
        @"html?|css|pdf|docx?|xlsx?|pptx?|png|jpe?g|gif|svg|webp|mp3|mp4|wav|mov|zip|tar|gz";

    /// <summary>
    /// A hashtag or a mention.
    /// </summary>
    private const string Handle = @"[#@][A-Za-z0-9_\u0590-\u05FF]+";

    // Ids and model names: letters, an optional hyphen, then digits, and any hyphenated parts.
    private const string AlphaNumeric = @"\b[A-Za-z]+-?[0-9]+[A-Za-z0-9]*(?:-[A-Za-z0-9]+)*\b";

    internal static readonly string ProtectPattern =
        $@"(?:{Url})|(?:{Email})|(?:[A-Za-z0-9_\-.]+\.(?:{Extensions})\b)|(?:{Handle})|(?:{AlphaNumeric})";

    /// <summary>
    /// "5 של" fails IsCountable on this list, so the count rule declines and the number rule reads
    /// the 5.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(
    [
        "של", "את", "עד", "או", "אבל", "כי", "גם", "לא", "הוא", "היא", "הם", "הן", "זה", "זו",
        "אם", "כדי", "מתוך", "על", "אל", "מן", "כמו", "יש", "אין", "היה", "היו", "רק", "כבר",
        "אך", "אז", "לפני", "אחרי", "ועד", "בלבד", "בערך", "יותר", "פחות", "מעל", "מתחת",
        "כולל", "כמעט", "אולי", "אפילו", "אשר", "כדאי", "צריך", "אפשר",
    ], StringComparer.Ordinal);

    /// <summary>
    /// Scale words, counted although they are singular.
    /// </summary>
    private static readonly HashSet<string> CountableSingulars = new(
    [
        "מיליון", "מיליארד", "טריליון", "אלף", "אלפים",
    ], StringComparer.Ordinal);

    /// <summary>
    /// The count pattern wants a whole number with no fraction right after it, exactly one ASCII
    /// space and a word of two or more Hebrew letters, so "3 ספרים" matches and "3  ספרים" does
    /// not. The ordinal always reads masculine and takes up to three digits. Number-prefix turns
    /// "ב-5" into "ב5" but leaves "של-5".
    /// </summary>
    public static IEnumerable<NormalizerRule> Create()
    {
        // Priority 100: above every rule that could eat a number, so it always wins.
        yield return new(
            "protect",
            RulePriority.Protect,
            NormalizerRule.Compile(ProtectPattern),
            (m, _, _) => m.Value,
            false);

        // ── Numbers and counts ──────────────────────────────────────────────────
        // A whole number and the word right after it; the noun decides the reading.
        yield return new(
            "count",
            RulePriority.Number,
            NormalizerRule.Compile(Before + $@"{IntegerPattern}(?!\.?[0-9])" + After + $@"[ ](?<noun>[{Letter}]{{2,}})(?![{Letter}])"),
            RenderCount,
            true);

        // "-3.5" captures sign "-", num "3" and frac "5"; unlike the count pattern, this one takes
        // a fraction.
        yield return new(
            "number",
            RulePriority.Number,
            NormalizerRule.Compile(Before + $@"(?<sign>[-+])?{NumberPattern}" + After),
            RenderNumber,
            true);

        // ── Ordinals ────────────────────────────────────────────────────────────
        // "ה-3": the match takes the ה and the hyphen, and the rendering is the ordinal.
        yield return new(
            "ordinal",
            RulePriority.Ordinal,
            NormalizerRule.Compile(@"ה[\-‑־–—](?<num>[0-9]{1,3})" + After),
            (m, _, _) => long.TryParse(m.Groups["num"].Value, out long n)
                // Masculine: the rule sees no noun to agree with.
                ? HebrewNumerals.Ordinal(n, NounGender.Masculine, true)
                : null,
            true);

        // ── Number prefixes ─────────────────────────────────────────────────────
        // A prefix hyphenated to a number or a currency symbol ("ב-5", "ב-$5") loses its
        // hyphen; the number itself is read by the rules above.
        yield return new(
            "number-prefix",
            RulePriority.Number,
            NormalizerRule.Compile(@"(?<![" + Letter + @"])(?<pre>[בוכלמש]{1,2})(?<!של)[\-‑־–—](?=[0-9₪$€£])"),
            (m, _, _) => m.Groups["pre"].Value,
            true);
    }

    /// <summary>
    /// A number and the noun it counts, read with the noun's gender agreed in.
    /// </summary>
    private static string? RenderCount(Match m, string text, NormalizerOptions options)
    {
        string noun = m.Groups["noun"].Value;
        // Past the long range the parse fails and the rule declines.
        if (!long.TryParse(m.Groups["num"].Value.Replace(",", ""), out long n))
            return null;

        // This check runs before IsCountable, so even a stop word is kept after the number: "פי 3
        // יותר" reads the masculine cardinal and "יותר".
        if (PrecededBy(text, m.Index, TimesIdiom))
            return $"{HebrewNumerals.Cardinal(n, NounGender.Masculine)} {noun}";

        // A word that is not a countable noun leaves the number to the plain rule.
        if (!IsCountable(noun, n, options))
            return null;

        return HebrewNounGender.CountPhrase(n, noun, options);
    }

    private static string? RenderNumber(Match m, string text, NormalizerOptions options)
    {
        Group sign = m.Groups["sign"];
        // In "ב-5" this rule can match "-5"; the ב before it declines the match, and the hyphen is
        // left for number-prefix.
        if (sign.Success && m.Index > 0 && (IsHebrewLetter(text[m.Index - 1]) || Hyphen.Contains(text[m.Index - 1])))
            return null; // the sign is a hyphen inside a word, not a minus

        NounGender gender = PrecededBy(text, m.Index, TimesIdiom)
            ? NounGender.Masculine
            : NounGender.Feminine;

        string reading = Read(
            m.Groups["num"].Value,
            m.Groups["frac"].Success ? m.Groups["frac"].Value : null,
            options,
            gender);

        // A sign with no Hebrew letter or hyphen before it is spoken first: "-3" becomes "מינוס"
        // and the feminine reading of 3.
        return !sign.Success ? reading : sign.Value == "-" ? $"מינוס {reading}" : $"פלוס {reading}";
    }

    private static bool IsCountable(string word, long n, NormalizerOptions options)
    {
        // Stop words are rejected even when the options give them a gender, since this test comes
        // first.
        if (word.Length < 2 || StopWords.Contains(word))
            return false;

        // A word given a gender in the options is a noun the writer counts.
        if (options.GenderOverrides.ContainsKey(word))
            return true;

        // Scale words count though they have no plural ending, as in "3 מיליון". Otherwise a count
        // of one needs a lexicon noun, and more than one needs the ending ים or ות, or a final י
        // on a word of three letters or more. So "5 ספרים" counts, while "5 שנה" with no override
        // goes to the number rule.
        if (CountableSingulars.Contains(word))
            return true;

        // One of a noun: only a noun the lexicon knows.
        if (n == 1)
            return HebrewNounGender.Lexicon.ContainsKey(word);

        // More than one: a plural ending, "ים" or "ות", or a trailing "י".
        return word.EndsWith("ים", StringComparison.Ordinal)
            || word.EndsWith("ות", StringComparison.Ordinal)
            || word.Length >= 3 && word.EndsWith('י');
    }

    /// <summary>
    /// A cardinal, or a decimal when the match carried a fraction.
    /// </summary>
    internal static string Read(string number, string? fraction, NormalizerOptions options, NounGender gender)
    {
        if (!long.TryParse(number.Replace(",", ""), out long n))
            return number; // ultra-long digit runs are ids; leaving them is the safe failure

        return fraction is null
            ? HebrewNumerals.Cardinal(n, gender)
            : HebrewNumerals.Decimal(n, fraction, options, gender);
    }

    /// <summary>
    /// Alef to tav, final forms included; points and punctuation from the wider Heb range are not
    /// letters here.
    /// </summary>
    internal static bool IsHebrewLetter(char c) => c is >= '\u05D0' and <= '\u05EA';

    /// <summary>
    /// Whether the Hebrew word before start, past the whitespace between them, is word —
    /// "פי 2", "פי  2".
    /// </summary>
    internal static bool PrecededBy(string text, int start, string word)
    {
        int end = start;
        while (end > 0 && char.IsWhiteSpace(text[end - 1])) end--;

        // At least one whitespace, newlines included, must come between the word and the number,
        // so "פי2" is not the idiom.
        if (end == start)
            return false;

        // Walks back over Hebrew letters only, so the whole word is compared: "כפי 3" yields
        // "כפי", which is not "פי".
        int wordStart = end;
        while (wordStart > 0 && IsHebrewLetter(text[wordStart - 1])) wordStart--;

        return text.AsSpan()[wordStart..end].SequenceEqual(word.AsSpan());
    }
}
