/*
 * Turns raw text into speakable output in three fixed stages. Clean folds and scrubs the input,
 * RuleScanner applies the shared rule list in priority order, and Finalize tidies quotes and
 * whitespace. The rule list is built once in the static constructor and shared by every call.
 * Cleaning and finalizing both follow the options passed in, falling back to the defaults.
 */
using System.Text.RegularExpressions;
using LorvoLix.Core.Tts.Local.Text.Normalization.Rules;

namespace LorvoLix.Core.Tts.Local.Text.Normalization;

/// <summary>
/// The local Hebrew/English text normalizer: with <see cref="NormalizerOptions.Default"/> the
/// same text always yields the same speakable output, offline and dependency-free.
/// </summary>
public static partial class HebrewTextNormalizer
{
    private static readonly NormalizerRule[] Rules;
    private static readonly NormalizerRule[] Sorted;

    /// <summary>
    /// Registration order is the tie-break for rules of equal priority, so moving a Create call
    /// changes which rule wins between rules of the same priority.
    /// </summary>
    static HebrewTextNormalizer()
    {
        var rules = new List<NormalizerRule>();
        rules.AddRange(NumberRules.Create());
        rules.AddRange(DateRules.Create());
        rules.AddRange(TimeRules.Create());
        rules.AddRange(PhoneRules.Create());
        rules.AddRange(MoneyRules.Create());
        rules.AddRange(MeasureRules.Create());
        rules.AddRange(AbbreviationRules.Create());
        Rules = rules.ToArray();

        // higher priority first; equal priorities keep their registration order
        Sorted = Rules
            .Select((rule, index) => (Rule: rule, Index: index))
            .OrderByDescending(x => x.Rule.Priority)
            .ThenBy(x => x.Index)
            .Select(x => x.Rule)
            .ToArray();
    }

    /// <summary>
    /// One forward scan over the text. Each rule works on the original positions, so a
    /// replacement can never be re-read by a later rule: no same-line cascades, no guards.
    /// </summary>
    public static string Normalize(string? text, NormalizerOptions? options = null)
    {
        // A null options argument means the defaults, so callers need not pass anything.
        options ??= NormalizerOptions.Default;
        return Finalize(RuleScanner.Scan(Clean(text, options), Sorted, options), options);
    }

    [GeneratedRegex("[\u00AD\u200B-\u200F\u202A-\u202E\u2060-\u2064\u2066-\u2069\uFEFF]")]
    private static partial Regex Invisible();

    [GeneratedRegex("[\u00A0\u2000-\u200A\u202F\u205F\u3000]")]
    private static partial Regex OddSpace();

    [GeneratedRegex("[ \t]{2,}")]
    private static partial Regex RepeatedSpace();

    [GeneratedRegex(@"\n{3,}")]
    private static partial Regex BlankLines();

    [GeneratedRegex(@"\s+([,.;:!?])")]
    private static partial Regex SpaceBeforePunctuation();

    /// <summary>
    /// The lookbehind and lookahead keep the neighbouring letters out of the match, so only the
    /// quote itself is replaced.
    /// </summary>
    [GeneratedRegex("(?<=[\u0590-\u05FE])\"(?=[\u0590-\u05FE])")]
    private static partial Regex AsciiGershayim();

    /// <summary>
    /// The negative lookahead leaves an apostrophe that is followed by a Hebrew letter unchanged.
    /// </summary>
    [GeneratedRegex("(?<=[\u0590-\u05FE])'(?![\u0590-\u05FE])")]
    private static partial Regex AsciiGeresh();

    /// <summary>
    /// gershayim between Hebrew letters: יו"ר → יו״ר; a geresh after a Hebrew letter and not
    /// before one: ה' → ה׳. Run at every stage, because stripping markdown can
    /// leave a quote between Hebrew letters behind.
    /// </summary>
    private static string CanonicalQuotes(string text) =>
        AsciiGeresh().Replace(AsciiGershayim().Replace(text, "״"), "׳");

    /// <summary>What must not reach the scanner: composition, odd whitespace, bidi marks.</summary>
    internal static string Clean(string text, NormalizerOptions options)
    {
        // Composition is folded first, so the character-class regexes below see one form per
        // character.
        var cleaned = UnicodeFolding.Nfc(text);
        cleaned = Invisible().Replace(cleaned, "");
        cleaned = OddSpace().Replace(cleaned, " ");
        // Quotes are made canonical here, before Markdown is stripped, and again in Finalize.
        cleaned = CanonicalQuotes(cleaned);
        return options.StripMarkdown ? MarkdownStripper.Strip(cleaned) : cleaned;
    }

    /// <summary>
    /// Collapses the whitespace spoken output should not carry.
    /// </summary>
    internal static string Finalize(string text, NormalizerOptions options)
    {
        // Quotes are fixed even when whitespace cleanup is turned off.
        var result = CanonicalQuotes(text);
        if (!options.CleanWhitespace)
        {
            return result;
        }

        result = RepeatedSpace().Replace(result, " ");
        // \s also matches newlines, so punctuation at the start of a line is pulled onto the end
        // of the line above.
        result = SpaceBeforePunctuation().Replace(result, "$1");
        result = BlankLines().Replace(result, "\n\n");
        // Each line is trimmed after the collapsing passes, so a line holding only spaces ends up
        // empty; blank lines are then collapsed again.
        return BlankLines().Replace(string.Join('\n', result.Split('\n').Select(line => line.Trim())), "\n\n").Trim();
    }
}
