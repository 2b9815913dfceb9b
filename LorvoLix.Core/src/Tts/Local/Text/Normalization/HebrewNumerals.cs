/*
 * Spells out integers as Hebrew words for speech. Cardinal splits off the sign and hands the
 * magnitude to Unsigned. Unsigned either returns a single construct word or breaks the number into
 * milliard, million and thousand groups plus a remainder under a thousand. Each group count is
 * spelled recursively through Unsigned, and Join puts the conjunction ו on the last word. Ordinal,
 * Decimal and Digits reuse the same tables, and Digits always reads each digit in the feminine
 * form.
 */
using System.Text;

namespace LorvoLix.Core.Tts.Local.Text.Normalization;

/// <summary>
/// Hebrew number expansion. Genders follow the noun being counted:
/// <c>3 ילדים</c> but <c>3 שנים</c>; cardinals in construct position add the dual
/// <c>שני/שתי</c> and the -it forms <c>שלושת/ארבעת/…/עשרת</c>.
/// </summary>
public static class HebrewNumerals
{
    /// <summary>
    /// Indexed by digit value, so slot 0 holds zero and Digits can read any digit straight from
    /// here.
    /// </summary>
    internal static readonly string[] OnesFeminine =
        ["אפס", "אחת", "שתיים", "שלוש", "ארבע", "חמש", "שש", "שבע", "שמונה", "תשע"];
    internal static readonly string[] OnesMasculine =
        ["אפס", "אחד", "שניים", "שלושה", "ארבעה", "חמישה", "שישה", "שבעה", "שמונה", "תשעה"];
    /// <summary>
    /// Indexed by under - 10 for values 10 to 19, so slot 0 is the bare ten.
    /// </summary>
    private static readonly string[] TeensFeminine =
        ["עשר", "אחת עשרה", "שתים עשרה", "שלוש עשרה", "ארבע עשרה", "חמש עשרה",
         "שש עשרה", "שבע עשרה", "שמונה עשרה", "תשע עשרה"];
    private static readonly string[] TeensMasculine =
        ["עשרה", "אחד עשר", "שנים עשר", "שלושה עשר", "ארבעה עשר", "חמישה עשר",
         "שישה עשר", "שבעה עשר", "שמונה עשר", "תשעה עשר"];
    /// <summary>
    /// Starts at twenty, so UnderThousand indexes it with tens - 2.
    /// </summary>
    private static readonly string[] Tens =
        ["עשרים", "שלושים", "ארבעים", "חמישים", "שישים", "שבעים", "שמונים", "תשעים"];
    /// <summary>
    /// Slot 0 is one hundred, so this is indexed with hundreds - 1.
    /// </summary>
    private static readonly string[] Hundreds =
        ["מאה", "מאתיים", "שלוש מאות", "ארבע מאות", "חמש מאות", "שש מאות", "שבע מאות",
         "שמונה מאות", "תשע מאות"];
    /// <summary>
    /// Indexed by the count itself, 2 to 10. Slots 0 and 1 are never read, because every caller
    /// checks the range before the lookup.
    /// </summary>
    private static readonly string[] ConstructMasculine =
        [null!, null!, "שני", "שלושת", "ארבעת", "חמשת", "ששת", "שבעת", "שמונת", "תשעת", "עשרת"];
    /// <summary>
    /// Indexed by the ordinal itself. Slot 0 is never read, because Ordinal only looks up 1 to 10.
    /// </summary>
    private static readonly string[] OrdinalsMasculine =
        [null!, "ראשון", "שני", "שלישי", "רביעי", "חמישי", "שישי", "שביעי", "שמיני", "תשיעי", "עשירי"];
    private static readonly string[] OrdinalsFeminine =
        [null!, "ראשונה", "שנייה", "שלישית", "רביעית", "חמישית", "שישית", "שביעית",
         "שמינית", "תשיעית", "עשירית"];

    public const string Zero = "אפס";
    public const string Minus = "מינוס";

    private const long Milliard = 1_000_000_000L;
    private const long Million = 1_000_000L;
    private const long Thousand = 1_000L;

    public static string Cardinal(long n, NounGender gender, bool construct = false)
    {
        // Example: for -5, -(n + 1) is 4, and the cast plus one gives 5, so the result is מינוס
        // followed by the spelled 5.
        if (n < 0)
        {
            // long.MinValue's magnitude exceeds long.MaxValue, so unsign it first
            // rather than negating and overflowing (-long.MinValue throws in C#)
            var magnitude = unchecked((ulong)-(n + 1) + 1);
            return Minus + " " + Unsigned(magnitude, gender, construct);
        }
        return Unsigned((ulong)n, gender, construct);
    }

    private static string Unsigned(ulong n, NounGender gender, bool construct)
    {
        // Only 2 to 10 have a single construct word. For feminine 3 to 10 the check falls through
        // to the ordinary feminine cardinal, so 3 feminine in construct gives שלוש.
        if (construct && n >= 2 && n <= 10)
        {
            // construct state: masculine שני and the -ת forms, feminine שתי
            if (gender == NounGender.Masculine)
            {
                return ConstructMasculine[n];
            }
            if (n == 2)
            {
                return "שתי";
            }
        }
        return Join(Components(n, gender));
    }

    /// <summary>The digits after the decimal word are read one by one, feminine: תשע עשרה נקודה חמש שלוש.</summary>
    public static string Decimal(long whole, string fraction, NormalizerOptions options,
        NounGender gender)
    {
        // Only the whole part takes the requested gender. The fraction string is never parsed as a
        // number, so leading zeros in it are spoken.
        return Cardinal(whole, gender) + " " + options.DecimalWord + " " + Digits(fraction);
    }

    public static string Digits(string s)
    {
        var words = new List<string>(s.Length);
        foreach (var ch in s)
        {
            // Any non-digit, such as a separator, is skipped. A string with no digits yields an
            // empty string.
            if (ch >= '0' && ch <= '9')
            {
                words.Add(OnesFeminine[ch - '0']);
            }
        }
        return string.Join(' ', words);
    }

    public static string Ordinal(long n, NounGender gender, bool definite)
    {
        var table = gender == NounGender.Feminine ? OrdinalsFeminine : OrdinalsMasculine;
        // Only 1 to 10 have ordinal words. Zero, negatives and 11 and up fall back to the cardinal
        // in the same gender.
        var word = n is >= 1 and <= 10 ? table[n] : Cardinal(n, gender);
        // The definite article is attached without a space, as in השלישי.
        return definite ? "ה" + word : word;
    }

    /// <summary>The number component words; the join adds the conjunction.</summary>
    private static List<string> Components(ulong n, NounGender gender)
    {
        // Zero is spelled only when the whole number is zero. Inside a larger number, empty groups
        // are just skipped.
        if (n == 0)
        {
            return [Zero];
        }

        var parts = new List<string>();
        var rest = n;

        foreach (var (scale, name) in new (long Value, string Name)[]
                 {
                     (Milliard, "מיליארד"), (Million, "מיליון"), (Thousand, "אלף"),
                 })
        {
            // Example: for 1,234 the milliard and million counts are 0 and skipped, the thousand
            // count is 1, and rest becomes 234. The milliard count has no cap, so counts above 999
            // are spelled recursively through BigScale.
            var count = rest / (ulong)scale;
            rest %= (ulong)scale;
            if (count == 0)
            {
                continue;
            }
            if (scale == Thousand)
            {
                // Thousands and the larger scales take different plural forms, so each has its own
                // helper.
                parts.Add(ThousandsGroup(count));
            }
            else
            {
                parts.Add(BigScale(count, name));
            }
        }

        // rest is below 1,000 here, which keeps the Hundreds and Tens indexes in range.
        UnderThousand(rest, gender, parts);
        return parts;
    }

    private static void UnderThousand(ulong n, NounGender gender, List<string> parts)
    {
        if (n == 0)
        {
            return;
        }

        var hundreds = n / 100;
        var under = n % 100;

        if (hundreds > 0)
        {
            parts.Add(Hundreds[hundreds - 1]);
        }

        // Each teen is a single table entry, so a teen ends the number without separate tens and
        // units.
        if (under >= 10 && under < 20)
        {
            parts.Add((gender == NounGender.Feminine ? TeensFeminine : TeensMasculine)[under - 10]);
            return;
        }
        if (under == 0)
        {
            return;
        }

        // under is 1 to 9 or 20 to 99 here, so tens is 0 or 2 to 9 and Tens[tens - 2] stays in
        // range. For 34 masculine this adds שלושים and then ארבעה.
        var tens = under / 10;
        var units = under % 10;
        if (tens > 0)
        {
            parts.Add(Tens[tens - 2]);
        }
        if (units > 0)
        {
            parts.Add((gender == NounGender.Feminine ? OnesFeminine : OnesMasculine)[units]);
        }
    }

    private static string ThousandsGroup(ulong count)
    {
        // Counts above 10 are spelled masculine and followed by the singular אלף, so 11,000 gives
        // אחד עשר אלף.
        return count switch
        {
            1 => "אלף",                                 // אלף — one thousand
            2 => "אלפיים",                              // two thousand
            3 or 4 or 5 or 6 or 7 or 8 or 9 or 10 => ConstructMasculine[count] + " אלפים", // 3–10: construct
            _ => Unsigned(count, NounGender.Masculine, false) + " אלף",
        };
    }

    private static string BigScale(ulong count, string name)
    {
        // Only a count of 2 uses the construct שני. Counts of 3 and up are spelled masculine and
        // placed before the scale name.
        return count switch
        {
            1 => name,                  // מיליארד — one milliard
            2 => ConstructMasculine[2] + " " + name, // שני מיליון — two million
            _ => Unsigned(count, NounGender.Masculine, false) + " " + name,
        };
    }

    private static string Join(List<string> parts)
    {
        // A single part gets no conjunction. Otherwise all parts but the last are space-separated,
        // and the last is prefixed with ו with no space: 1,234 masculine gives אלף מאתיים שלושים
        // וארבעה.
        if (parts.Count == 1)
        {
            return parts[0];
        }
        var builder = new StringBuilder();
        for (var i = 0; i < parts.Count - 1; i++)
        {
            if (i > 0)
            {
                builder.Append(' ');
            }
            builder.Append(parts[i]);
        }
        return builder.Append(" ו").Append(parts[^1]).ToString();
    }
}
