/*
 * Decides a Hebrew noun's grammatical gender and builds counted noun phrases from it. Of tries
 * several forms of the word, the word itself and then up to two copies with a leading prefix
 * letter removed, against four sources in a fixed order: caller overrides, the Lexicon, the
 * exception sets, and finally a guess from the word's ending. CountPhrase gets the gender from Of
 * and hands it to HebrewNumerals so the number word agrees with the noun. All tables are static
 * and read-only after type initialisation, so concurrent calls share them without setup.
 */
namespace LorvoLix.Core.Tts.Local.Text.Normalization;

public static class HebrewNounGender
{
    /// <summary>
    /// Short aliases that keep the Lexicon table compact; they are only used inside it.
    /// </summary>
    private const NounGender M = NounGender.Masculine;
    private const NounGender F = NounGender.Feminine;

    /// <summary>
    /// Prefix letters that LookupForms may strip from the front of a word, at most two, one at a
    /// time.
    /// </summary>
    private static readonly char[] Clitics = ['ה', 'ו', 'ב', 'ל', 'כ', 'מ', 'ש'];

    /// <summary>
    /// Ordinal comparison means only exact character matches count. Because Build assigns by
    /// indexer, a word listed twice keeps its last gender and never throws.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, NounGender> Lexicon = Build(
        ("איש", M), ("אנשים", M), ("אישה", F), ("נשים", F), ("אדם", M), ("גבר", M), ("ילד", M), ("ילדים", M), ("ילדה", F), ("ילדות", F),
        ("תינוק", M), ("נער", M), ("נערה", F), ("בחור", M), ("בחורה", F), ("בן", M), ("בנים", M), ("בת", F), ("בנות", F),
        ("אח", M), ("אחים", M), ("אחות", F), ("אחיות", F), ("אב", M), ("אבא", M), ("אם", F), ("אמא", F), ("הורים", M),
        ("סבא", M), ("סבתא", F), ("משפחה", F), ("זוג", M), ("חבר", M), ("חברים", M), ("חברה", F), ("שכן", M), ("אורח", M),
        ("תלמיד", M), ("תלמידה", F), ("מורה", M), ("סטודנט", M), ("עובד", M), ("עובדת", F), ("מנהל", M), ("נהג", M), ("רופא", M), ("רופאה", F),
        ("אחיין", M), ("שוטר", M), ("חייל", M), ("חיילת", F), ("לקוח", M), ("משתמש", M),
        ("קבוצה", F), ("צוות", M), ("כיתה", F), ("עם", M), ("שנה", F), ("שנים", F), ("חודש", M), ("חודשים", M), ("שבוע", M), ("שבועות", M),
        ("יום", M), ("ימים", M), ("שעה", F), ("שעות", F), ("דקה", F), ("דקות", F), ("שנייה", F), ("שניות", F), ("רגע", M), ("לילה", M), ("לילות", M),
        ("בוקר", M), ("ערב", M), ("עונה", F), ("עשור", M), ("דור", M), ("פעם", F), ("פעמים", F), ("זמן", M), ("תאריך", M),
        ("שקל", M), ("שקלים", M), ("אגורה", F), ("אגורות", F), ("דולר", M), ("אירו", M), ("יורו", M), ("לירה", F), ("סנט", M),
        ("מטבע", M), ("מטבעות", M), ("כסף", M), ("מחיר", M), ("תשלום", M), ("חשבון", M), ("הנחה", F), ("אחוז", M), ("אחוזים", M), ("מס", M),
        ("משכורת", F), ("עלות", F), ("הכנסה", F), ("הלוואה", F), ("חוב", M),
        ("מקום", M), ("מקומות", M), ("עיר", F), ("ערים", F), ("כפר", M), ("מדינה", F), ("ארץ", F), ("ארצות", F),
        ("רחוב", M), ("רחובות", M), ("שכונה", F),
        ("בית", M), ("בתים", M), ("דירה", F), ("חדר", M), ("חדרים", M), ("קומה", F), ("בניין", M), ("משרד", M), ("חנות", F), ("חנויות", F),
        ("גן", M), ("פארק", M), ("שדה", M), ("הר", M), ("ים", M), ("נהר", M), ("נהרות", M),
        ("כביש", M), ("דרך", F), ("תחנה", F),
        ("יד", F), ("ידיים", F), ("רגל", F), ("רגליים", F), ("עין", F), ("עיניים", F), ("אוזן", F), ("אוזניים", F), ("אצבע", F), ("אצבעות", F),
        ("ראש", M), ("שיער", M), ("שן", F), ("שיניים", F), ("לב", M), ("פה", M), ("אף", M), ("גב", M), ("בטן", F), ("כתף", F),
        ("ברך", F), ("עצם", F), ("דם", M),
        ("שולחן", M), ("שולחנות", M), ("כיסא", M), ("כיסאות", M), ("מיטה", F), ("ארון", M), ("ארונות", M), ("דלת", F), ("דלתות", F),
        ("חלון", M), ("חלונות", M), ("קיר", M), ("קירות", M), ("רצפה", F), ("מנורה", F), ("מקרר", M), ("תנור", M), ("סיר", M),
        ("כוס", F), ("כוסות", F), ("צלחת", F), ("כף", F), ("סכין", F), ("מזלג", M), ("בקבוק", M), ("שקית", F), ("קופסה", F),
        ("מפתח", M), ("מגבת", F), ("שטיח", M), ("ספה", F), ("מטבח", M),
        ("ספר", M), ("ספרים", M), ("עמוד", M), ("דף", M), ("מילה", F), ("מילים", F), ("משפט", M), ("אות", F), ("אותיות", F),
        ("שורה", F), ("פרק", M), ("סרט", M), ("סרטון", M), ("שיר", M), ("תמונה", F), ("הודעה", F), ("הודעות", F),
        ("מייל", M), ("אתר", M), ("מחשב", M), ("טלפון", M), ("מכשיר", M), ("מסך", M), ("מקלדת", F), ("עכבר", M),
        ("קובץ", M), ("קבצים", M), ("תיקייה", F), ("תוכנית", F), ("אפליקציה", F),
        ("שאלה", F), ("תשובה", F), ("בעיה", F), ("פתרון", M), ("רעיון", M), ("דוגמה", F), ("נושא", M), ("עניין", M), ("שלב", M), ("חלק", M),
        ("סוג", M), ("דבר", M), ("דברים", M), ("קול", M), ("קולות", M), ("שם", M), ("שמות", M), ("חלום", M), ("חלומות", M), ("לוח", M),
        ("לוחות", M), ("ביצה", F), ("ביצים", F), ("לחם", M), ("חלב", M), ("מים", M), ("עוגה", F), ("תפוח", M), ("עגבנייה", F),
        ("מכונית", F), ("רכב", M), ("אוטובוס", M), ("רכבת", F), ("מטוס", M), ("אופניים", M), ("נסיעה", F), ("טיסה", F), ("כרטיס", M));

    // -IM plurals that are nevertheless feminine.
    private static readonly HashSet<string> FeminineDespiteIm = new(StringComparer.Ordinal)
    {
        "כנפיים", "לחיים", "ציפורניים", "מותניים", "נשים", "שנים", "מילים", "ביצים", "פעמים", "אבנים", "ערים", "נמלים", "דבורים",
        "חיטים", "ידיים", "רגליים", "עיניים", "אוזניים", "שיניים", "ברכיים", "כתפיים",
    };

    // -OT plurals (and a few others) that are nevertheless masculine.
    private static readonly HashSet<string> MasculineDespiteOt = new(StringComparer.Ordinal)
    {
        "מקומות", "שולחנות", "קירות", "חלונות", "לילות", "רחובות", "אבות", "שמות", "קולות", "כיסאות", "לוחות", "ארונות", "חלומות",
        "זנבות", "מטבחות", "רהיטים", "שבועות", "נהרות", "פירות", "כוחות", "מטבעות", "גגות",
    };

    // Words that look feminine but are masculine.
    private static readonly HashSet<string> MasculineDespiteFeminineSuffix = new(StringComparer.Ordinal)
    {
        "לילה", "אבא", "סבא", "מורה", "שדה", "מקרה", "מנהיג", "כוכבית",
    };

    // Lexicalized feminine words without a feminine suffix (anatomy, nature).
    private static readonly HashSet<string> FeminineDespiteNoSuffix = new(StringComparer.Ordinal)
    {
        "עיר", "ארץ", "אבן", "דרך", "יד", "רגל", "עין", "אוזן", "נפש", "שמש", "רוח", "אש", "כוס", "שן", "בטן", "ברך", "כתף", "אצבע", "סכין",
        "כף", "בת", "אם", "עצם", "ציפורן",
    };

    /// <summary>
    /// Stage order decides conflicts: an override on a stripped form beats a Lexicon entry for the
    /// full word, and the Lexicon beats the exception sets. Within a stage the full word is tried
    /// before its stripped forms.
    /// </summary>
    public static NounGender Of(string word, NormalizerOptions options)
    {
        var forms = LookupForms(word);

        foreach (var form in forms)
        {
            if (options.GenderOverrides.TryGetValue(form, out var custom))
            {
                return custom;
            }
        }

        foreach (var form in forms)
        {
            if (Lexicon.TryGetValue(form, out var known))
            {
                return known;
            }
        }

        // For each form the feminine sets are checked before the masculine ones, so a form in both
        // would come out feminine.
        foreach (var form in forms)
        {
            if (FeminineDespiteIm.Contains(form) || FeminineDespiteNoSuffix.Contains(form))
            {
                return NounGender.Feminine;
            }

            if (MasculineDespiteOt.Contains(form) || MasculineDespiteFeminineSuffix.Contains(form))
            {
                return NounGender.Masculine;
            }
        }

        // Unknown noun: guess from the suffix, defaulting to masculine.
        return BySuffix(word);
    }

    /// <summary>
    /// Nothing here rejects zero or negative counts; they fall through to the last branch and go to
    /// HebrewNumerals unchanged.
    /// </summary>
    public static string CountPhrase(long n, string noun, NormalizerOptions options)
    {
        var gender = Of(noun, options);
        // The escape is the Unicode letter he, the same character as the first Clitics entry. A
        // word must be longer than two characters to count as definite, matching the length guard
        // in LookupForms.
        var isDefinite = noun.Length > 2 && noun[0] == '\u05D4';

        // For one, the number word follows the noun instead of preceding it.
        if (n == 1)
        {
            return noun + " " + HebrewNumerals.Cardinal(1, gender);
        }

        // Two always takes the construct form before the noun. Three to ten do so only when the
        // noun is definite. For example, n = 5 with a definite noun takes this path, while n = 11
        // with the same noun goes to the plain form below.
        if (n == 2 || (isDefinite && n is >= 3 and <= 10))
        {
            return HebrewNumerals.Cardinal(n, gender, construct: true) + " " + noun;
        }

        return HebrewNumerals.Cardinal(n, gender) + " " + noun;
    }

    /// <summary>
    /// Example: a four-letter word whose first two letters are both in Clitics gives three forms of
    /// four, three and two letters. The loop stops after two strips, when the current form is two
    /// letters or fewer, or when the next first letter is not a prefix.
    /// </summary>
    private static List<string> LookupForms(string word)
    {
        var forms = new List<string> { word };
        var current = word;
        for (var i = 0; i < 2 && current.Length > 2 && Array.IndexOf(Clitics, current[0]) >= 0; i++)
        {
            current = current[1..];
            forms.Add(current);
        }

        return forms;
    }

    /// <summary>
    /// The two plural endings are tested before the single-letter endings. A word ending in the
    /// feminine plural pair also ends in the final letter of the last test, so both give feminine.
    /// Any word matching none of the tests, including an empty string, defaults to masculine.
    /// </summary>
    private static NounGender BySuffix(string word)
    {
        if (word.EndsWith("ות", StringComparison.Ordinal))
        {
            return NounGender.Feminine;
        }

        if (word.EndsWith("ים", StringComparison.Ordinal))
        {
            return NounGender.Masculine;
        }

        if (word.EndsWith('ה') || word.EndsWith('ת'))
        {
            return NounGender.Feminine;
        }

        return NounGender.Masculine;
    }

    /// <summary>
    /// The capacity is preset to the entry count, so building the table does not resize it.
    /// </summary>
    private static Dictionary<string, NounGender> Build(params (string Word, NounGender Gender)[] entries)
    {
        var map = new Dictionary<string, NounGender>(entries.Length, StringComparer.Ordinal);
        foreach (var (word, gender) in entries)
        {
            map[word] = gender;
        }

        return map;
    }
}
