/*
 * Builds a reproducible list of random Hebrew benchmark sentences by stitching templated segments
 * together. Generate seeds one Random and passes it through every template and every Pick call, so
 * the order of draws fixes the output for a seed. Reordering the templates, the word lists or the
 * calls inside a template changes every sentence a given seed produces. FreshSeed supplies a
 * clock-based seed, and Describe prints it in invariant form so it can be passed back for a
 * replay.
 */
using System.Globalization;
using System.Text;

namespace LorvoLix.Core.Tts.Local;

/// <summary>
/// A generator of generic Hebrew sentences for the characterisation benchmarks. The sentences mix
/// dates, prices, times, percentages and Latin-script product names into everyday wording.
/// </summary>
/// <remarks>
/// The corpus is random but reproducible: the same seed always yields the same sentences, so a run
/// can be replayed by passing the seed it reported.
/// </remarks>
public static class LocalVoiceBenchText
{
    private static readonly string[] Months = { "בינואר", "בפברואר", "במרץ", "באפריל", "במאי", "ביוני",
        "ביולי", "באוגוסט", "בספטמבר", "באוקטובר", "בנובמבר", "בדצמבר" };

    private static readonly string[] Names = { "דנה", "יוסי", "מיכל", "אבי", "נועה", "רון", "שירה", "עומר", "תמר", "איתי" };
    private static readonly string[] Places = { "בספרייה העירונית", "בפארק הגדול", "בתחנה המרכזית",
        "בבית הקפה ליד הים", "במשרד החדש" };
    private static readonly string[] Items = { "המקרר", "הכרטיס החודשי", "המנוי לחדר הכושר", "הספר החדש", "האופניים החשמליים" };
    private static readonly string[] Latin = { "Microsoft Word", "WhatsApp", "Google Maps", "Excel", "Zoom", "PDF" };

    /// <summary>
    /// Generates <paramref name="count"/> sentences from <paramref name="seed"/>, each built by
    /// appending three to four independent template segments separated by a single space.
    /// </summary>
    /// <remarks>
    /// Templates are sampled with replacement, so the same category can appear twice in one sentence.
    /// </remarks>
    public static IReadOnlyList<string> Generate(int seed, int count)
    {
        // A zero or negative count throws ArgumentOutOfRangeException instead of returning an
        // empty list.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(count);
        var random = new Random(seed);
        var sentences = new List<string>(count);

        for (var i = 0; i < count; i++)
        {
            var sentence = new StringBuilder();
            // The upper bound of Next is exclusive, so each sentence gets three or four segments.
            var segments = random.Next(3, 5);
            for (var segment = 0; segment < segments; segment++)
            {
                if (segment > 0)
                    sentence.Append(' ');
                // The template index is drawn first, then the template draws its own values from
                // the same generator, so the stream stays deterministic.
                sentence.Append(Templates[random.Next(Templates.Length)](random));
            }

            sentences.Add(sentence.ToString());
        }

        return sentences;
    }

    /// <summary>
    /// Each template draws its values left to right in interpolation order, with exclusive upper
    /// bounds: the day runs from 1 to 28 and the year from 2019 to 2030. The time is built from
    /// three draws, with the hour from 5 to 22, the tens of minutes from 0 to 5 and the units from
    /// 0 to 9. For example, draws of 7, 0 and 5 give 7:05.
    /// </summary>
    private static readonly Func<Random, string>[] Templates =
    {
        r => $"ביום {r.Next(1, 29)} {Pick(r, Months)} {r.Next(2019, 2031)} הגיעו {r.Next(3, 400)} אנשים לפגישה {Pick(r, Places)}.",
        r => $"המחיר של {Pick(r, Items)} עלה ל-{r.Next(20, 2000)}.{r.Next(10, 99)} ₪ אחרי שהחנות שינתה את המדיניות שלה.",
        r => $"{Pick(r, Names)} קרא את המכתב במשך {r.Next(2, 12)} דקות, ואז יצא לטייל עם הכלב {Pick(r, Places)}.",
        r => $"בדוח הרבעוני נכתב שההכנסות גדלו ב-{r.Next(2, 60)} אחוזים לעומת השנה שעברה.",
        r => $"הרכבת יוצאת בשעה {r.Next(5, 23)}:{r.Next(0, 6)}{r.Next(0, 10)} מרציף מספר {r.Next(1, 9)}, ומגיעה אחרי כשעה.",
        r => $"{Pick(r, Names)} פתחה את {Pick(r, Latin)} ושלחה ל{Pick(r, Names)} את הקובץ עם {r.Next(2, 90)} הערות.",
        r => $"הטמפרטורה ירדה ל-{r.Next(4, 18)} מעלות, ולכן {Pick(r, Names)} לבש מעיל חם כשיצא מהבית.",
        r => $"לפי הסקר, {r.Next(10, 90)} מתוך מאה תושבים מעדיפים לנסוע באוטובוס ולא ברכב פרטי.",
    };

    /// <summary>
    /// Draws one index in the range zero to Length minus one, which also advances the shared
    /// generator for every later draw.
    /// </summary>
    private static string Pick(Random random, string[] from) => from[random.Next(from.Length)];

    /// <summary>A default seed derived from the clock, for when the run did not pass one.</summary>
    public static int FreshSeed() => (int)(DateTime.UtcNow.Ticks % int.MaxValue);

    /// <summary>Renders a seed the way the reader prints it, so a report and a replay name the same value.</summary>
    public static string Describe(int seed) => seed.ToString(CultureInfo.InvariantCulture);
}
