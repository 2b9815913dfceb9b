/*
 * Turns currency amounts and percentages into Hebrew words through four regex rules: an amount
 * followed by a currency spelling, a symbol or Latin code before an amount, a percent or per-mille
 * sign, and a written percent noun. Both currency rules render through RenderCurrency. It finds
 * the currency by its captured spelling in BySpelling, splits the amount with Split and chooses a
 * scaled, whole, decimal or major-plus-minor reading. Both percent rules render through
 * RenderPercent, and each renderer returns null to decline a match.
 */
using System.Text.RegularExpressions;

namespace LorvoLix.Core.Tts.Local.Text.Normalization.Rules;

/// <summary>
/// Currency amounts and percentages, in Hebrew.
///
/// An amount with a currency symbol, code or word before or after it is read as a count of
/// that currency. A coefficient with a scale word (<c>1.5 מיליון</c>) is read with its scale,
/// and cents are read in the minor unit when the options ask for it.
/// </summary>
internal static class MoneyRules
{
    /// <summary>A currency unit: its singular, its plural if it has one, and the gender its count agrees with.</summary>
    private sealed record Unit(string Singular, string? Plural, NounGender Gender)
    {
        /// <summary>The plural for any count but one, when the unit has a plural.</summary>
        public string Form(long n) =>
            Plural is not null && n != 1 ? Plural : Singular;
    }

    /// <summary>A currency's major unit, its minor unit, and the spellings that name it.</summary>
    private sealed record Currency(Unit Major, Unit? Minor, string[] Spellings);

    /// <summary>
    /// The currencies this table knows, with every spelling that names them.
    /// </summary>
    private static readonly Currency[] Currencies =
    [
        new(
            Major: new Unit("שקל", "שקלים", NounGender.Masculine),
            Minor: new Unit("אגורה", "אגורות", NounGender.Feminine),
            Spellings: ["₪", "ש״ח", "ש\"ח", "שקלים", "שקל", "ILS", "NIS"]),

        new(
            Major: new Unit("דולר", "דולרים", NounGender.Masculine),
            Minor: new Unit("סנט", "סנטים", NounGender.Masculine),
            Spellings: ["$", "דולרים", "דולר", "USD"]),

        // No plural of its own: every count says "אירו".
        new(
            Major: new Unit("אירו", null, NounGender.Masculine),
            Minor: new Unit("סנט", "סנטים", NounGender.Masculine),
            Spellings: ["€", "אירו", "יורו", "EUR"]),

        new(
            Major: new Unit("פאונד", "פאונדים", NounGender.Masculine),
            Minor: new Unit("פני", null, NounGender.Masculine),
            Spellings: ["£", "פאונדים", "פאונד", "שטרלינג", "GBP"]),
    ];

    /// <summary>
    /// Flattens every spelling into one ordinal lookup; ToDictionary throws on a repeated key, so a
    /// spelling may name only one currency or the type fails to initialize.
    /// </summary>
    private static readonly Dictionary<string, Currency> BySpelling =
        Currencies.SelectMany(c => c.Spellings.Select(s => (s, c)))
                  .ToDictionary(x => x.s, x => x.c, StringComparer.Ordinal);

    /// <summary>
    /// The scale words a coefficient may carry.
    /// </summary>
    private static readonly string[] Scales = ["מיליון", "מיליארד", "טריליון"];

    /// <summary>
    /// The comma-grouped form is tried first so "1,234.50" is taken whole; groups are exactly three
    /// digits, and a point always has digits after it, so Split never gets an empty fraction.
    /// </summary>
    private const string Amount = @"[0-9]{1,3}(?:,[0-9]{3})+(?:\.[0-9]+)?|[0-9]+(?:\.[0-9]+)?";

    /// <summary>
    /// The match must end a word: no Hebrew character, Latin letter, digit, geresh or
    /// gershayim right after it.
    /// </summary>
    private const string NotWordAfter = @"(?![\u0590-\u05FEA-Za-z0-9׳״])";

    /// <summary>
    /// How many integer digits an amount is ever written with. Past that the string is an id
    /// or a card number, and reading it as money reads it aloud.
    /// </summary>
    private const int MaxDigits = 15;

    /// <summary>
    /// Any character of the Hebrew block, points and marks included.
    /// </summary>
    private static bool IsHebrew(char c) => c is >= '\u0590' and <= '\u05FE';

    public static IEnumerable<NormalizerRule> Create()
    {
        string scales = DateRules.LongestFirst(Scales);
        // The cur alternation and BySpelling come from the same spellings, so every captured
        // spelling has an entry.
        string spellings = DateRules.LongestFirst(Currencies.SelectMany(c => c.Spellings));

        // Only a symbol or a Latin code is written before the amount, never a Hebrew word.
        string prefixed = DateRules.LongestFirst(
            Currencies.SelectMany(c => c.Spellings).Where(s => !s.Any(IsHebrew)));

        // "1.5 מיליון ₪" captures amount 1.5, scale מיליון and cur ₪. The look-behind keeps a
        // match from starting inside a number, time or date, and NotWordAfter rejects "5 USDC".
        yield return new(
            "currency-suffix",
            RulePriority.Currency,
            NormalizerRule.Compile(
                @"(?<![0-9,.:/])" +
                $@"(?<amount>{Amount})" +                    // the count, and any decimals
                $@"(?:\s(?<scale>{scales}))?" +              // "1.5 מיליון"
                @"\s?(?<cur>" + spellings + ")" + NotWordAfter),
            RenderCurrency,
            true);

        // Mirrors the suffix rule, as in "$1.5 מיליון"; a digit or Latin letter right before the
        // symbol or code blocks the match.
        yield return new(
            "currency-prefix",
            RulePriority.Currency,
            NormalizerRule.Compile(
                @"(?<![0-9A-Za-z])" +
                $@"(?<cur>{prefixed})" +
                @"\s?" +
                $@"(?<amount>{Amount})" +
                $@"(?:\s(?<scale>{scales}))?" +
                NotWordAfter),
            RenderCurrency,
            true);

        // "3.5%" and "3.5 אחוז" are read alike; a noun written in the text is the one said.
        yield return new(
            "percent-sign",
            RulePriority.Percent,
            NormalizerRule.Compile($@"(?<![0-9,.])(?<amount>{Amount})\s?(?<sign>[%‰])"),
            (m, _, options)
                => RenderPercent(m.Groups["amount"].Value, null, m.Groups["sign"].Value, options),
            true);

        yield return new(
            "percent-word",
            RulePriority.Percent,
            NormalizerRule.Compile($@"(?<![0-9,.])(?<amount>{Amount})\s(?<noun>אחוזים|אחוז|פרומילים|פרומיל)(?![\u0590-\u05FEA-Za-z0-9׳״])"),
            (m, _, options)
                => RenderPercent(m.Groups["amount"].Value, m.Groups["noun"].Value, null, options),
            true);
    }

    private static string? RenderCurrency(Match m, string text, NormalizerOptions options)
    {
        if (!BySpelling.TryGetValue(m.Groups["cur"].Value, out Currency? currency))
            return null;

        string? scale = m.Groups["scale"].Success ? m.Groups["scale"].Value : null;

        if (!Split(m.Groups["amount"].Value, out long whole, out string? fraction))
            return null;

        Unit major = currency.Major;

        // With a scale word the unit always takes its plural form: "1 מיליון $" reads "מיליון" and
        // "דולרים", and a fractional coefficient reads as a masculine decimal before the scale.
        if (scale is not null)
        {
            // A coefficient agrees with its scale word, and all three are masculine.
            if (fraction is not null)
                return $"{HebrewNumerals.Decimal(whole, fraction, options, NounGender.Masculine)} {scale} {major.Form(2)}";

            // Two takes the Cardinal overload with the true flag; every other count, zero
            // included, is the plain masculine cardinal.
            string head = whole switch
            {
                1 => scale,
                2 => $"{HebrewNumerals.Cardinal(2, NounGender.Masculine, true)} {scale}",
                _ => $"{HebrewNumerals.Cardinal(whole, NounGender.Masculine)} {scale}",
            };

            return $"{head} {major.Form(2)}";
        }

        if (fraction is null)
            return Count(whole, major);

        // Cents are read only when the options ask and the fraction has one or two digits;
        // "12.999$" has three, so it gets the decimal reading in dollars, always with the plural
        // form.
        bool readBelow =
            options.ReadMinorCurrency &&
            currency.Minor is not null &&
            fraction.Length <= 2;

        if (!readBelow)
            return $"{HebrewNumerals.Decimal(whole, fraction, options, major.Gender)} {major.Form(2)}";

        // A one-digit fraction is tenths: ".5" pads to 50, and ".05" stays 5.
        long cents = long.Parse(fraction.PadRight(2, '0'));
        // "12.00" reads as the whole amount alone.
        if (cents == 0)
            return Count(whole, major);

        string sub = Count(cents, currency.Minor!);
        // With minor units read, "0.50$" says only Count(50, סנט), and "12.50₪" joins Count(12,
        // שקל) and Count(50, אגורה) with the prefix ו.
        return whole == 0 ? sub : $"{Count(whole, major)} ו{sub}";
    }

    /// <summary>A count of a unit, with the unit's gender agreed in.</summary>
    private static string Count(long n, Unit unit) => n switch
    {
        1 => $"{unit.Singular} {HebrewNumerals.Cardinal(1, unit.Gender)}",
        2 => $"{HebrewNumerals.Cardinal(2, unit.Gender, true)} {unit.Form(2)}",
        _ => $"{HebrewNumerals.Cardinal(n, unit.Gender)} {unit.Form(n)}",
    };

    /// <summary>
    /// A percentage or a per-mille. The noun written in the text is the one said; a bare sign
    /// says "פרומיל" for ‰, and "אחוז" or "אחוזים" for %.
    /// </summary>
    private static string? RenderPercent(string raw, string? nounWritten, string? sign, NormalizerOptions options)
    {
        if (!Split(raw, out long whole, out string? fraction))
            return null;

        // A written noun always wins. A bare ‰ is always "פרומיל", and % takes "אחוז" only for
        // exactly 1 with no fraction, so "1.0%" and "0%" say "אחוזים".
        string noun = nounWritten
            ?? (sign == "‰" ? "פרומיל" : whole == 1 && fraction is null ? "אחוז" : "אחוזים");

        // Percent nouns are read masculine; for one, "אחד" comes after the noun rather than
        // before.
        return fraction != null
            ? $"{HebrewNumerals.Decimal(whole, fraction, options, NounGender.Masculine)} {noun}"
            : whole switch
            {
                1 => $"{noun} אחד",
                2 => $"{HebrewNumerals.Cardinal(2, NounGender.Masculine, true)} {noun}",
                _ => $"{HebrewNumerals.Cardinal(whole, NounGender.Masculine)} {noun}",
            };
    }

    /// <summary>Splits on the decimal point after dropping the thousands commas.</summary>
    private static bool Split(string raw, out long whole, out string? fraction)
    {
        // "1,234.5" gives whole 1234 and fraction "5"; with no point the fraction is null.
        string digits = raw.Replace(",", "");
        int dot = digits.IndexOf('.');
        string integer = dot < 0 ? digits : digits[..dot];
        fraction = dot < 0 ? null : digits[(dot + 1)..];
        // Needed because the length check short-circuits: a 16-digit integer part returns false
        // before TryParse could assign whole.
        whole = 0;
        return integer.Length <= MaxDigits && long.TryParse(integer, out whole);
    }
}
