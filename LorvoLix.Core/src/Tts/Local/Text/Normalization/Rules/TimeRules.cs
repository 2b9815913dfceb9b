/*
 * Reads clock times in Hebrew through one rule at the time priority: hours and minutes joined by a
 * colon, optionally followed by a dash and a second time, which is read as a span with עד. Hours
 * and minutes are feminine cardinals, as שעה and דקה are feminine; a whole hour is the hour
 * alone. The twelve-hour clock, the default, says an afternoon or night hour as its twelve-hour
 * figure with the part of the day after it. A figure that is no time of day declines.
 */
namespace LorvoLix.Core.Tts.Local.Text.Normalization.Rules;

/// <summary>
/// Times: <c>10:30</c>, <c>8:05</c>, <c>14:00-16:30</c>.
/// </summary>
internal static class TimeRules
{
    /// <summary>Hours of one or two digits, minutes of exactly two.</summary>
    private const string Clock = @"[0-9]{1,2}:[0-9]{2}";

    public static IEnumerable<NormalizerRule> Create()
    {
        // Not inside a longer figure, and not followed by seconds or a second colon: "10:30:15"
        // is not claimed.
        yield return new(
            "time",
            RulePriority.Time,
            NormalizerRule.Compile(
                $@"(?<![0-9.,/:])(?<from>{Clock})(?:[ ]?[\-‑–—][ ]?(?<to>{Clock}))?(?![0-9])(?!:[0-9])"),
            (m, _, options) =>
            {
                string? from = Say(m.Groups["from"].Value, options);
                if (from is null || !m.Groups["to"].Success)
                    return from!;
                string? to = Say(m.Groups["to"].Value, options);
                return to is null ? null! : $"{from} עד {to}";
            });
    }

    /// <summary>"עשר ושלושים", "שתיים וחמש אחר הצהריים", or null for no time of day.</summary>
    private static string? Say(string clock, NormalizerOptions options)
    {
        int colon = clock.IndexOf(':');
        int hour = int.Parse(clock[..colon]), minute = int.Parse(clock[(colon + 1)..]);
        if (hour > 23 || minute > 59)
            return null;

        string? part = null;
        int spoken = hour;
        if (options.Clock == ClockStyle.TwelveHour)
        {
            // Only an hour the twelve-hour figure changes gets the part of the day: 8:00 stays
            // "שמונה", 20:00 becomes "שמונה בערב".
            (spoken, part) = hour switch
            {
                0 => (12, "בלילה"),
                >= 13 and <= 17 => (hour - 12, "אחר הצהריים"),
                >= 18 and <= 20 => (hour - 12, "בערב"),
                >= 21 => (hour - 12, "בלילה"),
                _ => (hour, null),
            };
        }

        string said = HebrewNumerals.Cardinal(spoken, NounGender.Feminine);
        if (minute > 0)
            said += " ו" + HebrewNumerals.Cardinal(minute, NounGender.Feminine);
        return part is null ? said : said + " " + part;
    }
}
