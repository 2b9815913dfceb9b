/*
 * Rewrites measurements in Hebrew text as speakable words through four regex rules that Create
 * yields: a figure with a unit, a figure with a degree sign, a range followed by a Hebrew word,
 * and a bare range. Each rule pairs a pattern built from the shared Number, Sign and RangePattern
 * fragments with a renderer that reads the named groups num, sign, unit, scale, a, b and tail. The
 * unit readings come from Table, which BuildUnits turns into the Units lookup when the type
 * initializes. Say chooses the singular, dual or plural phrasing, Span and ReadEnd read ranges,
 * and Signed puts the spoken minus in front.
 */
using System.Text.RegularExpressions;

namespace LorvoLix.Core.Tts.Local.Text.Normalization.Rules;

/// <summary>
/// A number glued to a unit (<c>5 מ״ג</c>, <c>100 ג׳</c>) or to a degree sign is read with the
/// unit. One takes the singular unit before the number, two the dual before the plural, and
/// from three the number comes before the plural. The number agrees with the unit's gender.
///
/// A range (<c>5-10 מעלות</c>) is read as a span with <c>עד</c>. Before a known unit it takes
/// the unit's gender and plural. Before another Hebrew word it takes that word's gender. A bare
/// range reads in the feminine.
/// </summary>
internal static class MeasureRules
{
    private const NounGender M = NounGender.Masculine, F = NounGender.Feminine;

    /// <summary>
    /// A comma is the thousands separator here: <c>68,412 מטר</c> is a sixty-eight
    /// thousand figure. Grouping is exactly three digits.
    /// </summary>
    private const string Number = @"[0-9]{1,3}(?:,[0-9]{3})+(?:\.[0-9]+)?|[0-9]+(?:\.[0-9]+)?";

    /// <summary>
    /// A leading minus or hyphen reads as minus, unless it follows a Hebrew letter or a digit
    /// (<c>02-05</c>, <c>ב-5</c>).
    /// </summary>
    private const string Sign = @"(?:(?<![\u0590-\u05FE0-9])(?<sign>[-−]) ?)?";

    /// <summary>A figure at either end of a range, with or without thousands separators.</summary>
    private const string RangeEnd = Number;

    /// <summary>
    /// The rules are built as the sequence is enumerated, so every enumeration calls
    /// NormalizerRule.Compile again.
    /// </summary>
    public static IEnumerable<NormalizerRule> Create()
    {
        // Regex alternation takes the first branch that fits at a position, so the order of
        // symbols produced here decides whether, for example, מטר מעוקב or only מטר is taken. The
        // lookbehind below keeps a figure from starting inside a longer one: in 1,23 מטר the 23
        // cannot match alone, and 1 fails because a comma follows it.
        var alternation = DateRules.LongestFirst(Table.SelectMany(t => t.Symbols));

        // The unit must not run into a following letter, digit, geresh or gershayim.
        yield return new NormalizerRule("unit", RulePriority.Unit,
            NormalizerRule.Compile(Sign + $@"(?<![0-9.,])(?<num>{Number})[ \t]?(?<unit>{alternation})(?![\u0590-\u05FEA-Za-z0-9׳״])"),
            RenderUnit);

        // When a Hebrew scale letter begins a word, as in 30° צפוי, the lookahead rejects it and
        // the match backs off to 30° alone, which is read without a scale.
        var scales = string.Join('|', TemperatureScales.Select(s => s.Glyph));
        yield return new NormalizerRule("degree", RulePriority.Unit,
            NormalizerRule.Compile(Sign + $@"(?<![0-9.,])(?<num>{Number})[ \t]?°[ \t]?(?<scale>{scales})?(?![\u0590-\u05FEA-Za-z0-9])"),
            RenderDegree);

        // The tail is a run of Hebrew letters, optionally with a geresh or gershayim.
        const string Tail = @"(?<tail>[א-ת]+(?:[״׳][א-ת]*)?)(?![א-ת])";

        // The tail must follow after exactly one space, and it keeps RangePattern's guards against
        // times and paths.
        yield return new NormalizerRule("range-with-tail", RulePriority.Range,
            NormalizerRule.Compile(RangePattern + @"[ ]" + Tail),
            RenderRangeWithTail);

        yield return new NormalizerRule("range", RulePriority.Range,
            NormalizerRule.Compile(RangePattern),
            (m, _, options) => Span(m, F, options));
    }

    private static string RenderUnit(Match m, string _, NormalizerOptions options)
    {
        // Returns null rather than a reading when unit expansion is off or the matched symbol has
        // no entry in Units.
        if (!options.ExpandUnits || !Units.TryGetValue(m.Groups["unit"].Value, out var unit)) return null!;

        // 68,412 becomes 68412 here; the Number pattern only lets a comma stand between digit
        // groups.
        var digits = m.Groups["num"].Value.Replace(",", "");
        var dot = digits.IndexOf('.');
        string said;
        if (dot >= 0)
        {
            // A whole part too large for long, such as a twenty-digit figure, fails TryParse and
            // the match gets no reading.
            if (!long.TryParse(digits[..dot], out var whole)) return null!;
            // 2.5 ק״ג reads as Decimal(2, "5", options, F) followed by the singular קילוגרם. The
            // fraction digits pass as a string, so 1.05 hands over 05 with its zero.
            said = HebrewNumerals.Decimal(whole, digits[(dot + 1)..], options, F) + " " + unit.Singular;
        }
        else
        {
            if (!long.TryParse(digits, out var n)) return null!;
            // Say picks the phrasing by count: 1 מטר gives the singular and then Cardinal(1, M),
            // and 3 מטר gives Cardinal(3, M) and then מטרים.
            said = Say(n, unit);
        }
        return Signed(m, said);
    }

    /// <summary>
    /// Degrees are read even when unit expansion is off, using the מעלות row of the table.
    /// </summary>
    private static string RenderDegree(Match m, string _, NormalizerOptions options)
    {
        var digits = m.Groups["num"].Value.Replace(",", "");
        var dot = digits.IndexOf('.');
        string said;
        if (dot >= 0)
        {
            if (!long.TryParse(digits[..dot], out var whole)) return null!;
            said = HebrewNumerals.Decimal(whole, digits[(dot + 1)..], options, F) + " מעלות";
        }
        else
        {
            if (!long.TryParse(digits, out var n)) return null!;
            said = Say(n, Units["מעלות"]);
        }

        // The minus goes before the number and the scale after it: -5°C reads as מינוס, then
        // Say(5, מעלות), then צלזיוס.
        said = Signed(m, said);
        // The scale group can only capture a glyph listed in TemperatureScales, so First always
        // finds its entry.
        var scale = m.Groups["scale"].Success
            ? TemperatureScales.First(s => s.Glyph == m.Groups["scale"].Value).Spoken
            : null;
        return scale == null ? said : said + " " + scale;
    }

    /// <summary>
    /// Known units are tested before the abbreviation check. A gershayim symbol such as ק״מ
    /// therefore still reads as a unit, while an unknown abbreviation gets no reading.
    /// </summary>
    private static string RenderRangeWithTail(Match m, string _, NormalizerOptions options)
    {
        var tail = m.Groups["tail"].Value;
        // A known unit reads in its own gender and plural.
        if (Units.TryGetValue(tail, out var unit))
        {
            if (!options.ExpandUnits) return null!;
            // 5-10 ק״מ reads both ends in the masculine with עד between them, then the plural
            // קילומטרים.
            return Span(m, unit.Gender, options) + " " + unit.Plural;
        }
        // Abbreviations, single letters and function words are not tails.
        if (tail.Contains('״') || tail.Contains('׳') || tail.Length < 2 || RangeStopWords.Contains(tail))
            return null!;

        // Any other word takes its gender from HebrewNounGender.Of and stays as written after the
        // span.
        return Span(m, HebrewNounGender.Of(tail, options), options) + " " + tail;
    }

    /// <summary>
    /// Both ends take the same gender, and each end falls back to its own text if it cannot be
    /// parsed.
    /// </summary>
    private static string Span(Match m, NounGender gender, NormalizerOptions options) =>
        ReadEnd(m.Groups["a"].Value, gender, options) + " עד " + ReadEnd(m.Groups["b"].Value, gender, options);

    /// <summary>
    /// Reads one end of a range in the given gender. A decimal reads through
    /// <see cref="HebrewNumerals.Decimal"/>; a token that is not a number stays as written.
    /// </summary>
    private static string ReadEnd(string token, NounGender gender, NormalizerOptions options)
    {
        token = token.Replace(",", "");
        var dot = token.IndexOf('.');
        // The dot counts as a decimal point only with digits after it. A trailing dot is trimmed
        // below and the figure is read as a whole number.
        if (dot >= 0 && dot < token.Length - 1)
        {
            if (!long.TryParse(token[..dot], out var whole)) return token;
            return HebrewNumerals.Decimal(whole, token[(dot + 1)..], options, gender);
        }

        // A figure too long for long stays as written, so the rest of the range is still read.
        if (!long.TryParse(token.TrimEnd('.'), out var n)) return token;
        return HebrewNumerals.Cardinal(n, gender);
    }

    /// <summary>One follows the singular unit; two is the dual before the plural; from three the number precedes the plural.</summary>
    private static string Say(long n, Unit unit) => n switch
    {
        1 => unit.Singular + " " + HebrewNumerals.Cardinal(1, unit.Gender),
        2 => HebrewNumerals.Cardinal(2, unit.Gender, construct: true) + " " + unit.Plural,
        _ => HebrewNumerals.Cardinal(n, unit.Gender) + " " + unit.Plural
    };

    /// <summary>
    /// Only the unit and degree patterns have a sign group, and Span never calls this, so a range
    /// never gets a spoken minus.
    /// </summary>
    private static string Signed(Match m, string said) =>
        m.Groups["sign"].Success
            ? "מינוס " + said
            : said;

    /// <summary>Maps every symbol of the table to its spoken forms and gender.</summary>
    private static Dictionary<string, Unit> BuildUnits()
    {
        // Ordinal comparison keeps letter case apart, which is why both KB and kb are listed. A
        // symbol repeated in a later row would replace the earlier entry.
        var units = new Dictionary<string, Unit>(StringComparer.Ordinal);
        foreach (var (symbols, singular, plural, gender) in Table)
            foreach (var s in symbols) units[s] = new Unit(singular, plural, gender);
        return units;
    }

    private sealed record Unit(string Singular, string Plural, NounGender Gender);

    /// <summary>
    /// Each row gathers every written form, whether a Hebrew abbreviation, a full word or a Latin
    /// symbol, under one singular, plural and gender. Rows such as קילו and קוב repeat the singular
    /// as the plural, so every count reads the same word.
    /// </summary>
    private static readonly (string[] Symbols, string Singular, string Plural, NounGender Gender)[] Table =
    {
        (new[] { "מ״מ", "מילימטר", "מילימטרים", "mm" },                "מילימטר", "מילימטרים", M),
        (new[] { "ס״מ", "סנטימטר", "סנטימטרים", "cm" },                "סנטימטר", "סנטימטרים", M),
        (new[] { "מ׳", "מטר", "מטרים", "m" },                          "מטר", "מטרים", M),
        (new[] { "ק״מ", "קילומטר", "קילומטרים", "km" },                "קילומטר", "קילומטרים", M),
        (new[] { "מ״ג", "מיליגרם", "מיליגרמים", "mg" },                "מיליגרם", "מיליגרמים", M),
        (new[] { "ג׳", "גרם", "גרמים", "gr", "g" },                    "גרם", "גרמים", M),
        (new[] { "ק״ג", "קילוגרם", "קילוגרמים", "kg" },                "קילוגרם", "קילוגרמים", M),
        (new[] { "קילו" },                                             "קילו", "קילו", M),
        (new[] { "טון", "טונות", "ton" },                              "טון", "טונות", M),
        (new[] { "מ״ל", "מיליליטר", "מיליליטרים", "ml" },              "מיליליטר", "מיליליטרים", M),
        (new[] { "ליטר", "ליטרים", "lt" },                             "ליטר", "ליטרים", M),
        (new[] { "קוב" },                                              "קוב", "קוב", M),
        (new[] { "מ״ק", "מטר מעוקב", "מטרים מעוקבים" },                "מטר מעוקב", "מטרים מעוקבים", M),
        (new[] { "שנ׳", "שנייה", "שניה", "שניות" },                    "שנייה", "שניות", F),
        (new[] { "דק׳", "דקה", "דקות" },                               "דקה", "דקות", F),
        (new[] { "שע׳", "שעה", "שעות" },                               "שעה", "שעות", F),
        (new[] { "יום", "ימים" },                                      "יום", "ימים", M),
        (new[] { "שבוע", "שבועות" },                                   "שבוע", "שבועות", M),
        (new[] { "חודש", "חודשים" },                                   "חודש", "חודשים", M),
        (new[] { "שנה", "שנים" },                                      "שנה", "שנים", F),
        (new[] { "ק״ב", "קילובייט", "KB", "kb" },                      "קילובייט", "קילובייטים", M),
        (new[] { "מ״ב", "מגהבייט", "מגה בייט", "MB", "mb" },           "מגהבייט", "מגהבייטים", M),
        (new[] { "ג״ב", "גיגהבייט", "גיגה בייט", "GB", "gb" },         "גיגהבייט", "גיגהבייטים", M),
        (new[] { "ט״ב", "טרהבייט", "טרה בייט", "TB", "tb" },           "טרהבייט", "טרהבייטים", M),
        (new[] { "קמ״ש", "קילומטר לשעה", "km/h", "kmh" },               "קילומטר לשעה", "קילומטרים לשעה", M),
        (new[] { "מעלות", "מעלה" },                                    "מעלה", "מעלות", F),
        (new[] { "מ״ר", "מטר רבוע", "מטרים רבועים" },                   "מטר רבוע", "מטרים רבועים", M),
        (new[] { "ס״ר", "סנטימטר רבוע" },                              "סנטימטר רבוע", "סנטימטרים רבועים", M),
        (new[] { "ק״ר", "קילומטר רבוע" },                              "קילומטר רבוע", "קילומטרים רבועים", M),
        (new[] { "דונם", "דונמים" },                                   "דונם", "דונמים", M),
    };

    /// <summary>
    /// Static initializers run in declaration order, so Units must stay below Table. Placed above
    /// it, BuildUnits would loop over a null Table and throw.
    /// </summary>
    private static readonly Dictionary<string, Unit> Units = BuildUnits();

    /// <summary>
    /// Upper-case and lower-case Latin letters and a Hebrew letter all map to each scale's spoken
    /// name.
    /// </summary>
    private static readonly (string Glyph, string Spoken)[] TemperatureScales =
        { ("C", "צלזיוס"), ("c", "צלזיוס"), ("צ", "צלזיוס"), ("F", "פרנהייט"), ("f", "פרנהייט"), ("פ", "פרנהייט") };

    /// <summary>Words that can stand where a range tail stands without being a unit.</summary>
    private static readonly HashSet<string> RangeStopWords = new(StringComparer.Ordinal)
    {
        "של", "את", "או", "עד", "אבל", "כי", "גם", "לא", "הוא", "היא", "זה", "אם", "מתוך", "על", "אל",
        "יותר", "פחות", "בלבד", "בערך", "לפחות", "כמעט", "מהם", "לכל"
    };

    /// <summary>
    /// Two figures joined by a hyphen or dash. Not after a colon or a slash, nor before one
    /// followed by a figure: those are times and paths (<c>04:50-08</c>).
    /// </summary>
    private static readonly string RangePattern =
        @"(?<![0-9])(?<![:/])(?<a>" + RangeEnd + @")[ ]?[\-‑־–—][ ]?(?<b>" + RangeEnd + @")(?![0-9])(?![:/][0-9])";
}
