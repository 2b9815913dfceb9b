/*
 * Holds the options that shape text normalization, namely clock style, date order, noun gender and
 * Hebrew date style. It also holds the priorities that settle overlapping rule matches.
 */
namespace LorvoLix.Core.Tts.Local.Text.Normalization;

public enum ClockStyle { TwelveHour, TwentyFourHour }

public enum DateOrder { DayMonthYear, MonthDayYear }

public enum NounGender { Masculine, Feminine }

/// <summary>How an expanded Hebrew date is spoken: in letters or in numbers.</summary>
public enum HebrewDateStyle { Letters, Numbers }

// Which rule wins where matches overlap: the higher priority.
static class RulePriority
{
    /// <summary>
    /// For example, where one span matches both as a date and as a number, Date at 90 beats Number
    /// at 40; Protect, at 100, beats every other rule.
    /// </summary>
    public const int Protect = 100;
    public const int Date = 90;
    public const int Time = 85;
    public const int Phone = 80;
    public const int Currency = 70;
    public const int Percent = 65;
    public const int Range = 62;
    public const int Unit = 60;
    public const int Abbreviation = 55;
    public const int Ordinal = 50;
    public const int Number = 40;
}
