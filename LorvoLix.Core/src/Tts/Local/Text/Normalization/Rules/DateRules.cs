/*
 * Reads dates in Hebrew through three rules at the date priority: a day, month and year joined by
 * dots, slashes or hyphens, in the order the options give; an ISO year-month-day; and a day before
 * a month written as a word. The day and the year are read as feminine cardinals, and a numeric
 * month by its name or by its number as HebrewDateStyle asks. A date that names no real day
 * declines, so the number rules read the figures instead. LongestFirst builds the regex
 * alternations that this file and the other rule files use.
 */
using System.Text.RegularExpressions;

namespace LorvoLix.Core.Tts.Local.Text.Normalization.Rules;

/// <summary>
/// Dates: <c>14.7.2024</c>, <c>14/07/24</c>, <c>2024-07-14</c> and <c>14 ביולי</c>.
/// </summary>
internal static class DateRules
{
    /// <summary>The Gregorian months as spoken, January first.</summary>
    private static readonly string[] Months =
    [
        "ינואר", "פברואר", "מרץ", "אפריל", "מאי", "יוני",
        "יולי", "אוגוסט", "ספטמבר", "אוקטובר", "נובמבר", "דצמבר",
    ];

    /// <summary>
    /// Not after a digit or a separator, so a date never starts inside a longer figure; a hyphen is
    /// allowed before it, as in <c>ב-14.7.2024</c>.
    /// </summary>
    private const string Before = @"(?<![0-9.,/:])";

    /// <summary>No digit after, and no separator leading on to one: <c>1.2.2024.5</c> is no date.</summary>
    private const string After = @"(?![0-9])(?![./:\-][0-9])";

    public static IEnumerable<NormalizerRule> Create()
    {
        // Both separators must be the same character: "14.7.2024" and "14/7/2024", not "14.7/2024".
        yield return new(
            "date",
            RulePriority.Date,
            NormalizerRule.Compile(Before + @"(?<a>[0-9]{1,2})(?<sep>[./\-])(?<b>[0-9]{1,2})\k<sep>(?<year>[0-9]{4}|[0-9]{2})" + After),
            (m, _, options) => options.DateOrder == DateOrder.MonthDayYear
                ? Render(m.Groups["b"].Value, m.Groups["a"].Value, m.Groups["year"].Value, options)
                : Render(m.Groups["a"].Value, m.Groups["b"].Value, m.Groups["year"].Value, options));

        // ISO order is the same whatever the options say.
        yield return new(
            "date-iso",
            RulePriority.Date,
            NormalizerRule.Compile(Before + @"(?<year>[0-9]{4})-(?<month>[0-9]{2})-(?<day>[0-9]{2})" + After),
            (m, _, options) => Render(m.Groups["day"].Value, m.Groups["month"].Value, m.Groups["year"].Value, options));

        // "14 ביולי": the month stays as written, and only the day is read, in the same feminine as
        // every other date, whatever ending the month word has. A year after it is left to the
        // number rule.
        yield return new(
            "date-month-word",
            RulePriority.Date,
            NormalizerRule.Compile(Before + $@"(?<day>[0-9]{{1,2}})[ ](?<month>[בל]?(?:{LongestFirst(Months.Append("מרס"))}))(?![א-ת])"),
            (m, _, _) => int.TryParse(m.Groups["day"].Value, out int day) && day is >= 1 and <= 31
                ? $"{HebrewNumerals.Cardinal(day, NounGender.Feminine)} {m.Groups["month"].Value}"
                : null!);
    }

    /// <summary>
    /// The alternation of <paramref name="options"/>, each escaped, longest first, so that a
    /// regex takes "מטר מעוקב" whole rather than stopping at "מטר".
    /// </summary>
    internal static string LongestFirst(IEnumerable<string> options) =>
        string.Join('|', options
            .Distinct(StringComparer.Ordinal)
            .OrderByDescending(o => o.Length)
            .ThenBy(o => o, StringComparer.Ordinal)
            .Select(Regex.Escape));

    /// <summary>
    /// "ארבע עשרה ביולי אלפיים עשרים וארבע", or null when the day does not exist in that month.
    /// </summary>
    private static string? Render(string dayText, string monthText, string yearText, NormalizerOptions options)
    {
        int day = int.Parse(dayText), month = int.Parse(monthText), year = int.Parse(yearText);
        if (month is < 1 or > 12)
            return null;
        // A two-digit year has no century, so a leap year is assumed and 29.2 passes.
        int length = DateTime.DaysInMonth(yearText.Length == 4 && year >= 1 ? year : 2000, month);
        if (day < 1 || day > length)
            return null;

        string monthWord = options.HebrewDateStyle == HebrewDateStyle.Numbers
            ? HebrewNumerals.Cardinal(month, NounGender.Feminine)
            : Months[month - 1];
        // "05" is said digit by digit, "48" as a number.
        string yearWords = yearText.Length == 2 && yearText[0] == '0'
            ? HebrewNumerals.Digits(yearText)
            : HebrewNumerals.Cardinal(year, NounGender.Feminine);
        return $"{HebrewNumerals.Cardinal(day, NounGender.Feminine)} ב{monthWord} {yearWords}";
    }
}
