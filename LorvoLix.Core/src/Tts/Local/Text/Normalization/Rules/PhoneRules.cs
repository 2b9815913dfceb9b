/*
 * Reads telephone numbers digit by digit through one rule at the phone priority. A number starts
 * with a trunk zero or an international plus and runs on in digit groups joined by single hyphens
 * or spaces. Each written group is read as its digits, with a comma between groups so the voice
 * pauses where the writer grouped; a long ungrouped run is cut into threes with up to four digits
 * at the end. A match whose digit count is not that of a phone number declines.
 */
namespace LorvoLix.Core.Tts.Local.Text.Normalization.Rules;

/// <summary>
/// Phone numbers: <c>050-1234567</c>, <c>03 123 4567</c>, <c>+972-50-123-4567</c>.
/// </summary>
internal static class PhoneRules
{
    /// <summary>A national number: 9 digits for a landline, 10 for a mobile.</summary>
    private const int MinNationalDigits = 9, MaxNationalDigits = 10;

    /// <summary>An international number, country code included.</summary>
    private const int MinInternationalDigits = 10, MaxInternationalDigits = 15;

    public static IEnumerable<NormalizerRule> Create()
    {
        // Not inside a word or a longer figure; a hyphen before it is a prefix's ("ל-050…").
        yield return new(
            "phone",
            RulePriority.Phone,
            NormalizerRule.Compile(
                @"(?<![0-9A-Za-z.,/:+])(?<phone>(?:\+[0-9]{1,3}|0[0-9]{1,3})(?:[ \-]?[0-9]{2,4}){1,4})(?![0-9])(?![.,/:][0-9])"),
            (m, _, _) => Render(m.Groups["phone"].Value)!);
    }

    private static string? Render(string phone)
    {
        bool international = phone[0] == '+';
        int digits = phone.Count(char.IsAsciiDigit);
        if (international
                ? digits is < MinInternationalDigits or > MaxInternationalDigits
                : digits is < MinNationalDigits or > MaxNationalDigits)
            return null;

        var groups = new List<string>();
        foreach (string written in phone.TrimStart('+').Split([' ', '-'], StringSplitOptions.RemoveEmptyEntries))
        {
            // "0501234567" is read "050, 123, 4567".
            var rest = written;
            while (rest.Length > 4)
            {
                groups.Add(rest[..3]);
                rest = rest[3..];
            }
            groups.Add(rest);
        }

        string said = string.Join(", ", groups.Select(HebrewNumerals.Digits));
        return international ? "פלוס " + said : said;
    }
}
