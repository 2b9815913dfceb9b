/*
 * Builds a single rule that rewrites Hebrew abbreviations. Titles and shorthand are expanded into
 * full phrases, and listed acronyms are spoken as one word with the gershayim removed. Both tables
 * feed one regex that matches a listed form, optionally after one attached prefix letter, and only
 * when no Hebrew character touches it on either side. The read-as-word table is checked first and
 * always applies. Phrase expansion depends on the options, and otherwise the rule declines and
 * leaves the position to other rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorvoLix.Core.Tts.Local.Text.Normalization.Rules;

internal static class AbbreviationRules
{
    private static readonly (string Pattern, string Expansion)[] Expansions =
    {
        // Titles.
        ("ד״ר", "דוקטור"),
        ("פרופ׳", "פרופסור"),
        ("גב׳", "גברת"),
        ("עו״ד", "עורך דין"),
        ("רו״ח", "רואה חשבון"),
        ("יו״ר", "יושב ראש"),
        ("ח״כ", "חבר כנסת"),
        ("ז״ל", "זכרונו לברכה"),
        ("הי״ד", "השם ייקום דמו"),

        // Addresses and administrative notation.
        ("רח׳", "רחוב"),
        ("שד׳", "שדרות"),
        ("ת״ד", "תא דואר"),
        ("מס׳", "מספר"),
        ("עמ׳", "עמוד"),

        // Business and technical shorthand.
        ("ר״ת", "ראשי תיבות"),
        ("בע״מ", "בערבון מוגבל"),
        ("ת״א", "תל אביב"),
        ("ארה״ב", "ארצות הברית"),
        ("בריה״מ", "ברית המועצות"),
        ("א״י", "ארץ ישראל"),
        ("ביה״ס", "בית הספר"),
        ("בי״ס", "בית ספר"),
        ("ביה״ח", "בית החולים"),
        ("ביהמ״ש", "בית המשפט"),

        // Common framing abbreviations.
        ("אחה״צ", "אחר הצהריים"),
        ("לפנה״צ", "לפני הצהריים"),
        ("לפנה״ס", "לפני הספירה"),
        ("לספה״נ", "לספירת הנוצרים"),
        ("אח״כ", "אחר כך"),
        ("וכו׳", "וכולי"),
        ("וגו׳", "וגומר"),
        ("וכד׳", "וכדומה"),
        ("כ״א", "כל אחד"),
        ("כ״כ", "כל כך"),
        ("ע״י", "על ידי"),
        ("ע״פ", "על פי"),
        ("עפ״י", "על פי"),
        ("ע״ש", "על שם"),
        ("בד״כ", "בדרך כלל"),
        ("סה״כ", "סך הכל"),
        ("כנ״ל", "כנזכר לעיל"),
        ("א״כ", "אם כן"),
        ("צ״ל", "צריך להיות"),
        ("ד״ש", "דרישת שלום"),
        ("מו״ל", "מוציא לאור"),
        ("מו״מ", "משא ומתן"),
        ("בס״ד", "בסיעתא דשמיא"),
        ("ב״ה", "ברוך השם"),

        // Single letters with a geresh.
        ("א׳", "אלף"),
        ("ב׳", "בית"),
        ("ג׳", "גימל"),
    };

    // Acronyms read as a single word; applied even when abbreviation expansion is disabled.
    private static readonly (string Pattern, string Word)[] ReadAsWord =
    {
        ("צה״ל", "צהל"),
        ("אמ״ן", "אמן"),
        ("שב״כ", "שבכ"),
        ("מד״א", "מדא"),
        ("רמטכ״ל", "רמטכל"),
        ("קק״ל", "קקל"),
        ("תנ״ך", "תנך"),
        ("ש״ס", "שס"),
        ("בג״ץ", "בגץ"),
        ("מנכ״ל", "מנכל"),
        ("סמנכ״ל", "סמנכל"),
        ("נגמ״ש", "נגמש"),
        ("חו״ל", "חול"),
        ("דו״ח", "דוח"),
        ("דו״חות", "דוחות"),
        ("תפו״ז", "תפוז"),
        ("צל״ש", "צלש"),
        ("שליט״א", "שליטא"),
    };

    /// <summary>
    /// ToDictionary throws on a duplicate key, so a pattern listed twice in one table makes type
    /// initialization fail. A pattern present in both tables does not throw, and the render below
    /// gives ReadAsWord precedence.
    /// </summary>
    private static readonly Dictionary<string, string> ExpansionMap =
        Expansions.ToDictionary(e => e.Pattern, e => e.Expansion, StringComparer.Ordinal);

    private static readonly Dictionary<string, string> WordMap =
        ReadAsWord.ToDictionary(e => e.Pattern, e => e.Word, StringComparer.Ordinal);

    public static IEnumerable<NormalizerRule> Create()
    {
        // A trailing Hebrew letter fails the lookahead, so "דו״חות" cannot stop at "דו״ח" with
        // "ות" left over: the engine backtracks to the longer alternative.
        string alternation = DateRules.LongestFirst(
            Expansions.Select(e => e.Pattern)
            .Concat(ReadAsWord.Select(e => e.Pattern)));

        // The match regex carries no option-dependent capture group: the prefix and the
        // abbreviation itself are groups 1 and 2, and the option-gated lookups run inside
        // the render delegate.
        const string hebChar = "[\u0590-\u05FE\u05F3\u05F4]";
        // The prefix group backtracks when needed: for "מס׳" a leading מ taken as prefix leaves
        // "ס׳", which is not listed, so the prefix becomes empty and "מס׳" matches whole. "בצה״ל"
        // yields prefix "ב" and renders "בצהל". Only the Hebrew marks ״ and ׳ appear in the
        // patterns, so forms written with ASCII quotes do not match.
        string pattern =
            $"(?<!{hebChar})([ובלכמשה]?)({alternation})(?!{hebChar})";

        yield return new(
            name: "abbrev",
            priority: RulePriority.Abbreviation,
            pattern: NormalizerRule.Compile(pattern),
            render: (m, _, options) =>
            {
                // Group 2 is always exactly one table key, so both lookups use the string the
                // alternation matched.
                var letters = m.Groups[2].Value;
                // Read-as-word acronyms are consulted first and do not depend on
                // NormalizerOptions.ExpandAbbreviations.
                if (WordMap.TryGetValue(letters, out var word))
                {
                    return m.Groups[1].Value + word;
                }

                if (!options.ExpandAbbreviations)
                {
                    // On null the scanner tries other candidates, else copies one character. The
                    // lookbehind then sees that copied Hebrew letter, so this rule cannot match
                    // again inside the same word.
                    return null;
                }

                return ExpansionMap.TryGetValue(letters, out var expansion)
                    ? m.Groups[1].Value + expansion
                    : null;
            },
            needsDigit: false);
        // The pattern keys on Hebrew letters rather than digits, so digit-free text cannot be
        // short-circuited here.
    }
}
