/*
 * Rewrites one sentence so a speech engine reads it as prose. BeforeNormalize flattens line
 * breaks, pipes, bullets and emoji. AfterNormalize turns brackets, quotes, dashes and punctuation
 * runs into pauses and stops, and replaces symbols and digits with words. Both are fixed chains of
 * regex replacements that share no state. Later steps rely on what earlier ones left, so
 * reordering changes the output.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace LorvoLix.Core.Tts.Local.Text;

/// <summary>
/// Speech hygiene around pronunciation normalization. Emoji are removed,
/// brackets, quotes and punctuation runs become pauses, symbols are
/// spoken in Hebrew, and leftover digits are read aloud.
/// </summary>
internal static partial class SpeechCleanup
{
    /// <summary>
    /// Before pronunciation normalization: rejoin hyphenated line breaks
    /// and flatten layout marks into plain text.
    /// </summary>
    public static string BeforeNormalize(string sentence)
    {
        // Must run before newlines are flattened, since the pattern needs the '\n': 'exam-\n  ple'
        // becomes 'example'. Only a Latin letter followed by a lowercase Latin letter on the next
        // line is rejoined, so 'well-\nKnown' keeps its hyphen.
        var s = LineBreakHyphen().Replace(sentence, "$1$2");
        s = s.Replace("\r", "").Replace('\n', ' ').Replace('\t', ' ');
        s = Pipe().Replace(s, ", ");
        s = MidLineBullet().Replace(s, " ");
        return Synthesis.LightBlueTokenizer.StripEmoji(s);
    }

    public static string AfterNormalize(string text)
    {
        // '## Title' becomes 'Title'; the whitespace before the marks is kept through $1.
        var s = HeadingMarks().Replace(text, "$1");
        // Any surviving bracket is a visual grouping, not spoken syntax.
        s = OpenBracket().Replace(s, ", ");
        s = CloseBracket().Replace(s, ", ");
        // Collapses comma runs made by the bracket steps: '(a), b' becomes ', a, , b' and then ',
        // a, b'.
        s = RepeatedPunctuation(s);
        // Inside a Hebrew word, gershayim mark an acronym; spoken, they are silent.
        s = InWordGershayim().Replace(s, "");
        // Dialogue quotes: a closing quote at the end is a stop, others are pauses.
        s = DialogueQuoteAtEnd().Replace(s, ".");
        s = DialogueQuoteBefore().Replace(s, ", ");
        s = DialogueQuoteAfter().Replace(s, ", ");
        // Hyphens inside Hebrew compounds join; between Hebrew and Latin
        // they split, and a prefixed ל before a Latin word is spoken as אל.
        s = HebrewCompoundHyphen().Replace(s, "");
        // Must precede HyphenHebrewToLatin, which would otherwise turn 'ל-API' into 'ל API'. A ל
        // that ends a Hebrew word is left alone.
        s = LamedBeforeLatin().Replace(s, "אל ");
        s = HyphenHebrewToLatin().Replace(s, " ");
        s = HyphenLatinToHebrew().Replace(s, " ");
        s = SpacedDash().Replace(s, ", ");
        // '10:30' survives because colons touching a digit are skipped.
        s = LooseColon().Replace(s, " ");
        // Runs before digits are read, so '5+3' reaches LeftoverDigits as '5 פלוס 3'.
        s = Symbols(s);
        // Leftover numbers are read as Hebrew cardinals; long or zero-led
        // ones digit by digit.
        s = LeftoverDigits().Replace(s, m => ReadDigits(m.Value));
        // Quote, dash and symbol replacements can put new commas beside existing ones or beside a
        // stop.
        s = RepeatedPunctuation(s);
        // A pause's comma can otherwise be left at a sentence's head once
        // a forced limit cuts after it.
        s = LeadingPunctuation().Replace(s, "");
        return Whitespace().Replace(s, " ").Trim();
    }

    /// <summary>
    /// `...` may punctuate a gesture or an unfinished thought, so it is a
    /// pause. Numeric ranges such as `1...3` are content, never breath.
    /// </summary>
    private static string RepeatedPunctuation(string s)
    {
        // E.g. 'רגע... מה?!!' becomes 'רגע, מה?!'; a mixed '?!' is left as is.
        s = s.Replace("…", ",");
        s = Dots().Replace(s, ",");
        s = Bangs().Replace(s, "!");
        s = Questions().Replace(s, "?");
        s = Commas().Replace(s, ",");
        // A pause right before or after a stop adds nothing; the stop wins.
        s = PauseBeforeStop().Replace(s, "");
        // 'wait ,.' becomes 'wait.' and 'Yes!, no' becomes 'Yes! no'.
        return PauseAfterStop().Replace(s, " ");
    }

    private static string Symbols(string s)
    {
        var sb = new StringBuilder(s.Length + 8);
        for (var i = 0; i < s.Length; i++)
        {
            var replacement = s[i] switch
            {
                // Beside Latin text, `&` and `+` are left for the Latin reading.
                '&' when !IsLatinNeighbour(s, i) => " ו",
                '+' when !IsLatinNeighbour(s, i) => " פלוס ",
                '=' => " שווה ",
                '×' => " כפול ",
                '÷' => " חלקי ",
                // `~` before a value is an approximation.
                '~' when i + 1 < s.Length && s[i + 1] != ' ' => " בערך ",
                '*' or '@' or '\\' or '^' or '·' or '•' or '▪' or '●' or '◦' => " ",
                _ => null,
            };
            if (replacement is null) sb.Append(s[i]);
            else sb.Append(replacement);
        }
        return sb.ToString();
    }

    /// <summary>
    /// The nearest character that carries a reading, skipping the spaces a
    /// sloppy typist puts around a symbol: `Y & M` still counts as Latin.
    /// </summary>
    private static bool IsLatinNeighbour(string s, int i)
    {
        // Only ' ' is skipped, and digits are not Latin, so in '5 + 3' the '+' is replaced while
        // in 'C + 3' it stays.
        var before = i - 1;
        while (before >= 0 && s[before] == ' ') before--;
        var after = i + 1;
        while (after < s.Length && s[after] == ' ') after++;
        return (before >= 0 && char.IsAsciiLetter(s[before]))
            || (after < s.Length && char.IsAsciiLetter(s[after]));
    }

    /// <summary>
    /// LeftoverDigits only passes ASCII digit runs, so TryParse succeeds for any run of up to 9
    /// digits. E.g. '42' goes to Cardinal, while '0', '007' and '1234567890' go to Digits.
    /// </summary>
    private static string ReadDigits(string digits)
    {
        if (digits.Length <= 9 && digits[0] != '0'
            && long.TryParse(digits, out var value))
            return Normalization.HebrewNumerals.Cardinal(
                value, Normalization.NounGender.Feminine, false);
        return Normalization.HebrewNumerals.Digits(digits);
    }

    [GeneratedRegex("([A-Za-z])[-\u00AD]\\r?\\n\\s*([a-z])")]
    private static partial Regex LineBreakHyphen();
    [GeneratedRegex(@"\s*\|\s*")]
    private static partial Regex Pipe();
    [GeneratedRegex(@"\s+[•◦▪▫●○■□‣⁃∙]\s+")]
    private static partial Regex MidLineBullet();
    [GeneratedRegex(@"(^|\s)#{1,6}\s*")]
    private static partial Regex HeadingMarks();
    [GeneratedRegex(@"\s*[(\[{]\s*")]
    private static partial Regex OpenBracket();
    [GeneratedRegex(@"\s*[)\]}]\s*")]
    private static partial Regex CloseBracket();
    [GeneratedRegex(@"(?<![0-9])\.{2,}(?![0-9])")]
    private static partial Regex Dots();
    [GeneratedRegex("!+")]
    private static partial Regex Bangs();
    [GeneratedRegex(@"\?+")]
    private static partial Regex Questions();
    [GeneratedRegex(@",(?:\s*,)+")]
    private static partial Regex Commas();
    [GeneratedRegex(@"\s*[,;:]+\s*(?=[.!?])")]
    private static partial Regex PauseBeforeStop();
    [GeneratedRegex(@"(?<=[.!?])\s*[,;:]+\s*")]
    private static partial Regex PauseAfterStop();
    [GeneratedRegex(@"(?<=[\u0590-\u05FF])[""״](?=[\u0590-\u05FF])")]
    private static partial Regex InWordGershayim();
    /// <summary>
    /// Matches only a quote that ends the string, after a non-space and before optional spaces.
    /// </summary>
    [GeneratedRegex("(?<=\\S)(?<![.!?])\\s*[\"\u201C\u201E\u201D]\\s*$")]
    private static partial Regex DialogueQuoteAtEnd();
    [GeneratedRegex("\\s*:?\\s*[\"\u201C\u201E\u201D]\\s*(?=\\S)")]
    private static partial Regex DialogueQuoteBefore();
    [GeneratedRegex("(?<=\\S)\\s*[\"\u201C\u201E\u201D]")]
    private static partial Regex DialogueQuoteAfter();
    [GeneratedRegex(@"(?<=[\u0590-\u05FF])[-–—‑]+(?=[\u0590-\u05FF])")]
    private static partial Regex HebrewCompoundHyphen();
    [GeneratedRegex(@"(?<![\u0590-\u05FF])ל\s*[-–—‑]?\s*(?=[A-Za-z])")]
    private static partial Regex LamedBeforeLatin();
    [GeneratedRegex(@"(?<=[\u0590-\u05FF])[-–—‑]+(?=[A-Za-z0-9])")]
    private static partial Regex HyphenHebrewToLatin();
    [GeneratedRegex(@"(?<=[A-Za-z0-9])[-–—‑]+(?=[\u0590-\u05FF])")]
    private static partial Regex HyphenLatinToHebrew();
    [GeneratedRegex(@"\s+[-–—‑]+\s+")]
    private static partial Regex SpacedDash();
    [GeneratedRegex(@"(?<![0-9])\s*:+\s*(?![0-9])")]
    private static partial Regex LooseColon();
    /// <summary>
    /// A run of digits that is not part of a Latin or alphanumeric token.
    /// </summary>
    [GeneratedRegex(@"(?<![A-Za-z0-9])(?<![A-Za-z][-–_.])[0-9]+(?![A-Za-z0-9])")]
    private static partial Regex LeftoverDigits();
    /// <summary>
    /// Also strips leading whitespace, so ', b' left by an earlier cut or by a bracket at the start
    /// becomes 'b'.
    /// </summary>
    [GeneratedRegex(@"^[\s,.;:!?]+")]
    private static partial Regex LeadingPunctuation();
    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();
}
