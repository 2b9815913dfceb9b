/*
 * Makes the start page's choices and wording from values the host hands in. HomeContent filters
 * and orders entries: history is cut to the newest few and grouped under local days. Continue
 * listening keeps the newest unfinished documents whose file still exists. HomeFormat turns these
 * results into text, and its visible and spoken durations share one rounding step, so both name
 * the same minutes. Each Loc.L template is filled with invariant-culture numbers.
 */
using LorvoLix.Core.History;
using LorvoLix.Core.Library;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Settings;

namespace LorvoLix.Core.Home;

/// <summary>One day's listening in the past-listening pages: a local date and its entries, newest first.</summary>
public sealed record HomeHistoryDay(DateOnly Day, IReadOnlyList<ReadingHistoryEntry> Entries);

/// <summary>
/// The start page's decisions: which quick reads exist, what a listening source is called, and which
/// documents to continue. Host-neutral like the rest of Core.
/// </summary>
public static class HomeContent
{
    /// <summary>One page of the past-listening list.</summary>
    public const int HistoryPageSize = 40;

    /// <summary>How many listening-ready documents Continue listening shows.</summary>
    public const int ContinueListeningCount = 3;

    /// <summary>The listening methods the start page offers, in the order they are presented.</summary>
    public static IReadOnlyList<HomeQuickAction> QuickActions(bool offersSelection) =>
        [.. Enum.GetValues<HomeQuickAction>().Distinct().Where(a => a != HomeQuickAction.Selection || offersSelection)];

    /// <summary>The shortcut a platform would bind to the action, or <c>null</c> when it needs no binding.</summary>
    public static HotkeyAction? Hotkey(this HomeQuickAction action) => action switch
    {
        HomeQuickAction.FullScreen => HotkeyAction.FullScreen,
        HomeQuickAction.Region => HotkeyAction.Region,
        HomeQuickAction.Selection => HotkeyAction.ReadText,
        _ => null,
    };

    /// <summary>Whether the screen is consulted only once the listener chooses the action.</summary>
    public static bool NeedsScreen(this HomeQuickAction action) => action != HomeQuickAction.Document;

    /// <summary>
    /// Recent listening grouped by local day, newest first: <paramref name="limit"/> caps how many of the newest
    /// entries are considered.
    /// </summary>
    public static IReadOnlyList<HomeHistoryDay> GroupByDay(
        IEnumerable<ReadingHistoryEntry> entries, int limit, TimeZoneInfo? zone = null)
    {
        ArgumentNullException.ThrowIfNull(entries);
        TimeZoneInfo tz = zone ?? TimeZoneInfo.Local;
        // Sorting before Take makes the limit keep the newest entries, and a negative limit
        // becomes 0, which yields no days. GroupBy keeps keys in first-seen order and elements in
        // source order, so days and entries both stay newest first. The day comes from the
        // converted time, so an entry at 23:30 UTC lands on the next date in a zone two hours
        // ahead.
        return [.. entries
            .OrderByDescending(e => e.StartedAt)
            .Take(Math.Max(limit, 0))
            .GroupBy(e => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(e.StartedAt, tz).DateTime))
            .Select(g => new HomeHistoryDay(g.Key, [.. g]))];
    }

    /// <summary>
    /// The documents the card rotates over, newest-opened first: unfinished and still reachable, because a
    /// finished book has nothing left to listen to and an unreachable one has nothing to speak. A document
    /// counts as reachable when either its audiobook or its own file exists according to <paramref name="exists"/>.
    /// </summary>
    public static IReadOnlyList<LibraryEntry> ContinueListening(
        IEnumerable<LibraryEntry> entries, Func<string, bool> exists)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(exists);
        // Finished entries are dropped before sorting. The existence check runs after sorting and
        // before Take, and because the query is lazy, exists is called only until three entries
        // pass. && binds tighter than ||, so an audiobook path that is set but missing still falls
        // back to the document's own path.
        return [.. entries
            .Where(e => !e.IsFinished)
            .OrderByDescending(e => e.LastOpened)
            .Where(e => e.AudiobookPath is { } audiobook && exists(audiobook) || exists(e.Path))
            .Take(ContinueListeningCount)];
    }

    /// <summary>
    /// The words that name what an entry was read from: the document's own name when it has one, otherwise the
    /// application it was heard in.
    /// </summary>
    public static string SourceName(ReadingHistoryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // A document entry with a blank title falls through to the application name, like any
        // other kind.
        if (entry.Kind == ReadingHistoryKind.Document && !string.IsNullOrWhiteSpace(entry.DocumentTitle))
        {
            return ReadingHistoryText.Snippet(entry.DocumentTitle, 40);
        }

        // A null, empty or whitespace application name falls back to the application's own name,
        // so a row is never left blank.
        return string.IsNullOrWhiteSpace(entry.SourceAppName) ? "LorvoLix" : entry.SourceAppName!;
    }

    /// <summary>
    /// The writing direction the phrase's first signalling letter calls for: <c>true</c> for a right-to-left
    /// script, <c>false</c> for left-to-right text, <c>null</c> when every character is neutral (digits,
    /// punctuation, marks).
    /// </summary>
    /// <remarks>
    /// Text may begin with neutral characters before its first letter, so the decision walks past everything a
    /// script does not signal instead of asking one character.
    /// </remarks>
    public static bool? StartsRightToLeft(string text)
    {
        // Null is read as empty, which has no characters and so returns null.
        string value = text ?? "";
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            // The right-to-left ranges are tested before IsLetter because Hebrew and Arabic
            // letters are letters too; in the other order they would answer false. "12 abc" skips
            // the digits and the space and returns false at 'a'.
            bool rtl = c is >= '\u0590' and <= '\u08FF'   // Hebrew, Arabic, Syriac, Thaana, NKo, Samaritan
                or >= '\uFB1D' and <= '\uFDFF'             // Hebrew and Arabic presentation forms
                or >= '\uFE70' and <= '\uFEFF';            // Arabic presentation forms and controls
            if (rtl)
            {
                return true;
            }

            if (char.IsLetter(c))
            {
                return false;
            }
        }

        // Reached only when no character was a letter or fell inside the ranges, as in "12.5%".
        return null;
    }

    /// <summary>Whether a listening was long enough to name its duration (30 seconds).</summary>
    public static bool ShowsDuration(ReadingHistoryEntry entry) => entry.DurationSeconds >= 30;
}

/// <summary>
/// The start page's formatting: how long listening lasted, how counts are written, and how a day is named.
/// Host-neutral like the rest of Core in this file.
/// </summary>
public static class HomeFormat
{
    /// <summary>
    /// Numbers are formatted with the invariant culture, so digits and separators do not follow the
    /// machine's culture; the localised wording comes from the Loc.L templates.
    /// </summary>
    static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Indexed by DayOfWeek, which counts from Sunday as 0, so the array must start with Sunday.
    /// Its English names are the keys Loc.L translates.
    /// </summary>
    static readonly string[] DayNames =
    [
        "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday",
    ];

    /// <summary>
    /// The briefest names for a listening time, in minutes and hours.
    /// </summary>
    public static string Duration(double seconds, AppLanguage? language = null)
    {
        AppLanguage lang = language ?? Loc.Language;
        (long hours, long minutes) = HoursAndMinutes(seconds);
        // 5400 seconds gives "1 h 30 min", 3600 gives "1 h" and 45 rounds to "1 min". 20 seconds
        // rounds to 0 and reads "0 min".
        return hours == 0
            ? string.Format(Invariant, Loc.L("{0} min", lang), minutes)
            : minutes == 0
                ? string.Format(Invariant, Loc.L("{0} h", lang), hours)
                : string.Format(Invariant, Loc.L("{0} h {1} min", lang), hours, minutes);
    }

    /// <summary>
    /// The same duration in the words a screen reader would read: the words a sighted listener reads as numbers
    /// and unit suffixes.
    /// </summary>
    public static string SpokenDuration(double seconds, AppLanguage? language = null)
    {
        AppLanguage lang = language ?? Loc.Language;
        (long hours, long minutes) = HoursAndMinutes(seconds);
        // The singular phrase is used only for exactly one minute.
        string Minutes() => minutes == 1
            ? Loc.L("one minute", lang)
            : string.Format(Invariant, Loc.L("{0} minutes", lang), minutes);

        if (hours == 0)
        {
            return Minutes();
        }

        string hoursText = hours == 1
            ? Loc.L("one hour", lang)
            : string.Format(Invariant, Loc.L("{0} hours", lang), hours);
        // 3900 seconds reads "one hour, 5 minutes", and 7200 reads "2 hours".
        return minutes == 0 ? hoursText : hoursText + ", " + Minutes();
    }

    /// <summary>
    /// A listening time as whole hours and remaining whole minutes, rounded to the nearest minute; below an hour
    /// it is minutes only. A non-finite or negative input is treated as zero rather than letting one bad value
    /// into the page.
    /// </summary>
    static (long Hours, long Minutes) HoursAndMinutes(double seconds)
    {
        // NaN, infinities and negatives all become 0 seconds.
        double safe = double.IsFinite(seconds) ? Math.Max(seconds, 0d) : 0d;
        // Half minutes round up: 150 seconds is 2.5 minutes and becomes 3, where the default
        // to-even rounding would give 2.
        long total = (long)Math.Round(safe / 60d, MidpointRounding.AwayFromZero);
        // The hour split is decided on the unrounded seconds. 3590 seconds rounds to 60 minutes
        // but stays (0, 60), shown as 60 min, while 3600 gives (1, 0).
        return safe < 3600d ? (0, total) : (total / 60, total % 60);
    }

    /// <summary>A count with thousands separators.</summary>
    public static string Count(long value) => value.ToString("N0", Invariant);

    /// <summary>
    /// The clock time a history entry was recorded, shown in the host's time zone. Twenty-four-hour for the
    /// default language, otherwise twelve-hour.
    /// </summary>
    public static string Time(DateTimeOffset at, TimeZoneInfo? zone = null, AppLanguage? language = null)
    {
        DateTimeOffset local = TimeZoneInfo.ConvertTime(at, zone ?? TimeZoneInfo.Local);
        // The default language is whichever AppLanguage value is zero. 21:05 shows as "21:05" for
        // that language and as "9:05 PM" otherwise, with the designator taken from the invariant
        // culture.
        return local.ToString((language ?? Loc.Language) == default(AppLanguage) ? "HH:mm" : "h:mm tt", Invariant);
    }

    /// <summary>
    /// A day's section heading: Today, Yesterday, otherwise the weekday name with day and month, and the year
    /// only when it is not the current one.
    /// </summary>
    public static string Day(DateOnly day, DateOnly today, AppLanguage? language = null)
    {
        AppLanguage lang = language ?? Loc.Language;
        if (day == today)
        {
            return Loc.L("Today", lang);
        }

        // AddDays crosses month and year ends, so on the first day of a year the last day of the
        // previous one is Yesterday, before the year test below is reached.
        if (day == today.AddDays(-1))
        {
            return Loc.L("Yesterday", lang);
        }

        string weekday = WeekdayName(day, lang);
        // Month runs from 1 to 12, so it is shifted to the array's 0 to 11.
        string month = Loc.L(MonthNames[day.Month - 1], lang);
        // A day in any other year, earlier or later, gets the template that takes the year as a
        // fourth argument.
        return day.Year != today.Year
            ? string.Format(Invariant, Loc.L("{0}, {1} {2} {3}", lang), weekday, day.Day, month, day.Year)
            : string.Format(Invariant, Loc.L("{0}, {1} {2}", lang), weekday, day.Day, month);
    }

    /// <summary>
    /// Indexed by DayOfWeek like DayNames, so this array also starts with Sunday.
    /// </summary>
    static readonly string[] DayInitials =
        ["Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat"];
    static readonly string[] MonthNames =
    [
        "January", "February", "March", "April", "May", "June",
        "July", "August", "September", "October", "November", "December",
    ];

    /// <summary>The three-letter abbreviation of a day's name.</summary>
    public static string WeekdayInitial(DateOnly day, AppLanguage? language = null)
        => Loc.L(DayInitials[(int)day.DayOfWeek], language ?? Loc.Language);

    /// <summary>The full day name: Monday, Tuesday.</summary>
    public static string WeekdayName(DateOnly day, AppLanguage? language = null)
        => Loc.L(DayNames[(int)day.DayOfWeek], language ?? Loc.Language);

    /// <summary>
    /// The greeting the start page opens on: good morning / afternoon / evening / night, all four across the
    /// day — 22:00 is good night, not the evening it would otherwise leak into.
    /// </summary>
    public static string Greeting(int hour, AppLanguage? language = null)
    {
        AppLanguage lang = language ?? Loc.Language;
        // Hours 5 to 11 are morning, 12 to 16 afternoon and 17 to 21 evening. 22, 23, 0 to 4 and
        // any out-of-range value such as 24 or -1 fall to good night.
        return hour switch
        {
            >= 5 and < 12 => Loc.L("Good morning", lang),
            >= 12 and < 17 => Loc.L("Good afternoon", lang),
            >= 17 and < 22 => Loc.L("Good evening", lang),
            _ => Loc.L("Good night", lang),
        };
    }
}
