/*
 * The local voice's normalizer: a Hebrew sentence with a date, a time, a price, a count and a phone
 * number comes out as words, then the rules that reading rests on.
 */
using LorvoLix.Core.Tts.Local.Text.Normalization;

namespace LorvoLix.Core.Tests.Tts.Local;

public sealed class HebrewTextNormalizerTests
{
    [Fact]
    public void ASentenceOfFiguresIsReadAsHebrewWords()
    {
        // The sentence combines a hyphen-prefixed date, a time, a decimal price with the shekel
        // sign, a plain count, and a hyphen-prefixed phone number.
        var spoken = HebrewTextNormalizer.Normalize(
            "ב-14.7.2024 בשעה 10:30 שילמתי 12.50 ₪ על 3 ספרים והתקשרתי ל-050-1234567.");

        // A prefix letter before a hyphen is joined to the first spoken word. The price splits
        // into shekels and agorot, and the ten-digit phone number is read digit by digit in groups
        // of three, three and four, separated by commas.
        Assert.Equal(
            "בארבע עשרה ביולי אלפיים עשרים וארבע בשעה עשר ושלושים שילמתי שנים עשר שקלים וחמישים אגורות"
            + " על שלושה ספרים והתקשרתי לאפס חמש אפס, אחת שתיים שלוש, ארבע חמש שש שבע.",
            spoken);
    }

    /// <summary>
    /// For 3.4.2024, DayMonthYear gives the third of April and MonthDayYear gives the fourth of
    /// March. The Numbers style speaks the month as a number instead of its name.
    /// </summary>
    [Theory]
    [InlineData(DateOrder.DayMonthYear, HebrewDateStyle.Letters, "שלוש באפריל אלפיים עשרים וארבע")]
    [InlineData(DateOrder.MonthDayYear, HebrewDateStyle.Letters, "ארבע במרץ אלפיים עשרים וארבע")]
    [InlineData(DateOrder.DayMonthYear, HebrewDateStyle.Numbers, "שלוש בארבע אלפיים עשרים וארבע")]
    public void ADateFollowsTheOrderAndStyleAskedFor(DateOrder order, HebrewDateStyle style, string expected) =>
        Assert.Equal(expected, HebrewTextNormalizer.Normalize(
            "3.4.2024", new NormalizerOptions { DateOrder = order, HebrewDateStyle = style }));

    /// <summary>
    /// February 29 counts as a date only in the leap year 2024, and the 30th of February never
    /// does. Detection is checked by whether the month name appears.
    /// </summary>
    [Theory]
    [InlineData("29.2.2024", true)]
    [InlineData("29.2.2023", false)]
    [InlineData("30.2.2024", false)]
    public void OnlyADayThatExistsIsReadAsADate(string written, bool isDate) =>
        Assert.Equal(isDate, HebrewTextNormalizer.Normalize(written).Contains("בפברואר"));

    [Theory]
    [InlineData("14 ביולי")]
    [InlineData("14 באוקטובר")]
    public void TheDayBeforeAMonthNameIsFeminineWhateverTheMonthEndsIn(string written) =>
        Assert.StartsWith("ארבע עשרה ", HebrewTextNormalizer.Normalize(written));

    /// <summary>
    /// In twelve-hour style, 20:15 gets an evening word and 00:05 is read as twelve at night. Both
    /// ends of a range take their part of the day, and 25:00 is out of range, so it is left as
    /// written.
    /// </summary>
    [Theory]
    [InlineData(ClockStyle.TwelveHour, "20:15", "שמונה וחמש עשרה בערב")]
    [InlineData(ClockStyle.TwentyFourHour, "20:15", "עשרים וחמש עשרה")]
    [InlineData(ClockStyle.TwelveHour, "00:05", "שתים עשרה וחמש בלילה")]
    [InlineData(ClockStyle.TwelveHour, "14:00-16:30", "שתיים אחר הצהריים עד ארבע ושלושים אחר הצהריים")]
    [InlineData(ClockStyle.TwelveHour, "25:00", "25:00")]
    public void ATimeIsReadOnTheClockAskedFor(ClockStyle clock, string written, string expected) =>
        Assert.Equal(expected, HebrewTextNormalizer.Normalize(written, new NormalizerOptions { Clock = clock }));

    /// <summary>
    /// The international prefix and the ten-digit number are read digit by digit in groups. The
    /// four-digit 0123 is read as the number one hundred twenty-three, with its leading zero
    /// dropped.
    /// </summary>
    [Theory]
    [InlineData("+972-50-123-4567", "פלוס תשע שבע שתיים, חמש אפס, אחת שתיים שלוש, ארבע חמש שש שבע")]
    [InlineData("0501234567", "אפס חמש אפס, אחת שתיים שלוש, ארבע חמש שש שבע")]
    [InlineData("0123 ספרים", "מאה עשרים ושלושה ספרים")]
    public void OnlyAFigureOfAPhoneNumbersLengthIsReadDigitByDigit(string written, string expected) =>
        Assert.Equal(expected, HebrewTextNormalizer.Normalize(written));

    /// <summary>
    /// Two agrees with the noun's gender in its construct form. A count before a noun with the
    /// definite prefix takes the construct form, here for three.
    /// </summary>
    [Theory]
    [InlineData("2 ק״ג", "שני קילוגרמים")]
    [InlineData("2 דקות", "שתי דקות")]
    [InlineData("3 הספרים", "שלושת הספרים")]
    public void TwoAndADefiniteCountTakeTheConstructForm(string written, string expected) =>
        Assert.Equal(expected, HebrewTextNormalizer.Normalize(written));
}
