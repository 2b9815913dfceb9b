/*
 * Finds recognizer word rows that look like stray Latin inside a Hebrew page, settles each from
 * two fresh readings, and writes the result back into the same tab-separated text. PlanRepair
 * parses the rows and keeps only Latin words that sit in Hebrew-majority paragraphs. It then picks
 * the least confident of them that fit on a bounded crop sheet, and each Candidate records its
 * index into Plan.Rows and the padded crop to read. The caller reads each crop in Hebrew and
 * English and passes both Readings to Decide, giving one Decision per candidate in Plan.Candidates
 * order. Rewrite applies those decisions by position to the text the plan came from and returns
 * counts.
 */
using System.Globalization;
using System.Text;
using LorvoLix.Core.Models;
using LorvoLix.Core.Telemetry;

namespace LorvoLix.Core.Ocr;

/// <summary>
/// Repairs Latin junk that OCR wrote into an otherwise Hebrew paragraph: suspicious rows are cropped for a
/// second pass, and a Hebrew and an English reading of each crop decide whether the row is kept, replaced
/// or dropped.
/// </summary>
public static class OcrLatinNoiseRepair
{
    public const int MinimumHebrewShare = 2;

    /// <summary>
    /// An English reading at or above this confidence counts as sure when it has a Latin core, so
    /// its confidence becomes evidence against Hebrew even if it looks like garble.
    /// </summary>
    public const double TrustedConfidence = 90;

    /// <summary>
    /// Cap on how many candidates one plan sends for rereading; the least confident rows win the
    /// places.
    /// </summary>
    public const int MaxCandidates = 48;

    public const double ConfirmedEnglishConfidence = 0;
    /// <summary>
    /// A noise candidate is kept on an identical English reading only at this confidence; other
    /// candidates need no minimum.
    /// </summary>
    public const double ConfirmedGarbleConfidence = 80;

    /// <summary>The Hebrew floor for replacing a garbled Latin row.</summary>
    public const double MinimumHebrewConfidence = 20;

    /// <summary>
    /// Hebrew floor for replacing a row that is not garble; nikud in the Hebrew reading waives both
    /// Hebrew floors.
    /// </summary>
    public const double ConfidentHebrewConfidence = 50;

    /// <summary>
    /// A plausible or sure English reading at this confidence keeps a garble row that Hebrew did
    /// not replace.
    /// </summary>
    public const double PlausibleEnglishConfidence = 60;

    /// <summary>
    /// Rows taller than this many median word heights are skipped, so with heights 10, 12, 14 and
    /// 20 the median is 14 and the limit 35.
    /// </summary>
    public const double MaxHeightToMedian = 2.5;

    /// <summary>
    /// Limit on the summed crop heights plus gaps for one sheet.
    /// </summary>
    public const double MaxSheetHeight = 8000;

    /// <summary>
    /// Added to English confidence when it corroborates the original letters, so Hebrew must beat
    /// English by this margin.
    /// </summary>
    public const double SimilarEnglishMargin = 10;

    /// <summary>
    /// Minimum English confidence for a Roman numeral, unit, acronym or science-symbol reading to
    /// keep the row.
    /// </summary>
    public const double KnownLatinConfidence = 40;
    /// <summary>
    /// Rows read at this confidence or higher are left alone unless the classifier marks them as
    /// noise.
    /// </summary>
    public const double SureEnglishConfidence = 90;

    /// <summary>
    /// Fraction of box height padded around a crop, at least 2 pixels: height 12 gives 2, height 30
    /// gives 6.
    /// </summary>
    public const double Padding = 0.2;
    /// <summary>
    /// Rows below this confidence take no part in counts, medians or selection, but stay in
    /// Plan.Rows so candidate indexes match ParseRows.
    /// </summary>
    private const double KeptConfidence = 30;

    public static Plan PlanRepair(string tsv, int imageWidth, int imageHeight)
    {
        IReadOnlyList<Row> all = ParseRows(tsv);
        List<Row> rows = all.Where(r => r.Confidence >= KeptConfidence).ToList();
        (int hebrew, int latin) = Counts(rows);
        // Page gate: Hebrew words must be at least twice the Latin words, so 10 Hebrew and 5 Latin
        // pass while 10 and 6 return a plan with no candidates.
        if (hebrew <= 0 || hebrew < 2 * latin)
        {
            return new Plan(all, Array.Empty<Candidate>());
        }

        // Word counts per block and paragraph let each row be judged by its own paragraph; a
        // paragraph with more Latin than Hebrew words is skipped.
        var script = new Dictionary<string, (int Hebrew, int Latin)>(StringComparer.Ordinal);
        foreach (Row r in rows)
        {
            (int Hebrew, int Latin) row = ScriptCount(r.Text);
            script.TryGetValue(r.ParagraphKey, out (int Hebrew, int Latin) total);
            script[r.ParagraphKey] = (total.Hebrew + row.Hebrew, total.Latin + row.Latin);
        }

        List<double> heights = rows.Select(r => r.Box.Height).Order().ToList();
        // Takes the upper median, heights[Count / 2]; an empty list gives 0.
        double median = heights.Count == 0 ? 0 : heights[heights.Count / 2];

        var selected = new List<(Candidate Candidate, double Score)>();
        for (int index = 0; index < all.Count; index++)
        {
            Row row = all[index];
            if (row.Confidence < KeptConfidence
                || !script.TryGetValue(row.ParagraphKey, out (int Hebrew, int Latin) paragraph)
                || paragraph.Hebrew < paragraph.Latin
                || row.Box.Height > MaxHeightToMedian * median
                || EligibleCore(row.Text) is not { } core)
            {
                continue;
            }

            // A row the classifier calls noise is always a candidate; otherwise a confident read
            // or a mid-word capital marks a real Latin word to leave alone.
            bool noise = OcrNoiseClassifier.IsNoiseInHebrewText(core);
            if (!noise && (row.Confidence >= SureEnglishConfidence || HasInnerCapital(core)))
            {
                continue;
            }

            RectD crop = PaddedBox(row, all, imageWidth, imageHeight);
            // Crops under 2 pixels on either side are not reread.
            if (crop.Width < 2 || crop.Height < 2)
            {
                continue;
            }

            bool garble = OcrNoiseClassifier.IsGarbleInHebrewText(core);
            selected.Add((new Candidate(index, core, noise, garble, crop), row.Confidence));
        }

        var chosen = new HashSet<int>();
        double height = 0;
        // Each crop takes its own height plus the sheet gap computed for 1.4 times the median
        // height.
        double gap = OcrCropSheet.Gap(median * 1.4);
        // Lowest confidence first; the loop stops at the first crop that would pass MaxCandidates
        // or MaxSheetHeight, so later, smaller crops are not tried.
        foreach (Candidate candidate in selected.OrderBy(static c => c.Score).Select(static c => c.Candidate))
        {
            double added = candidate.Crop.Height + gap;
            if (chosen.Count >= MaxCandidates || height + added > MaxSheetHeight)
            {
                break;
            }

            chosen.Add(candidate.Row);
            height += added;
        }

        // Chosen candidates come back in row order, not score order, and decisions must follow
        // this order.
        return new Plan(all, selected.Where(c => chosen.Contains(c.Candidate.Row)).Select(static c => c.Candidate).ToList());
    }

    /// <summary>
    /// Whether the page passes the gate <see cref="PlanRepair"/> opens with: among the words kept at
    /// the confidence floor there is Hebrew, and at least <see cref="MinimumHebrewShare"/> Hebrew
    /// words for every Latin one.
    /// </summary>
    public static bool IsHebrewMajority(string tsv)
    {
        (int hebrew, int latin) = Counts(ParseRows(tsv).Where(r => r.Confidence >= KeptConfidence));
        return hebrew > 0 && hebrew >= MinimumHebrewShare * latin;
    }

    /// <summary>The row's Latin core if it is eligible: not a known unit, acronym or science symbol.</summary>
    public static string? EligibleCore(string text)
    {
        string? core = LatinCore(text);
        if (core is null)
        {
            return null;
        }

        // Lookups use lowercase letters only, so K.G. is looked up as kg.
        string folded = LatinLetters(core);
        return !OcrNoiseClassifier.HebrewTextUnits.Contains(folded)
            && !OcrNoiseClassifier.HebrewTextAcronyms.Contains(folded)
            && !OcrNoiseClassifier.IsScienceSymbol(core)
            ? core : null;
    }

    public static string? LatinCore(string text)
    {
        // Every rune of the classifier's core must be a Latin letter, apostrophe, hyphen, period
        // or right single quote; any digit or Hebrew letter rules the word out.
        string core = OcrNoiseClassifier.Core(text);
        int latin = 0;
        foreach (Rune r in core.EnumerateRunes())
        {
            if (OcrNoiseClassifier.IsLatinLetter(r.Value))
            {
                latin++;
            }
            else if (r.Value is not ('\'' or '-' or '.' or '\u2019'))
            {
                return null;
            }
        }

        // At least two Latin letters are needed, and address-like or web text is excluded.
        if (latin < 2 || IsAddressLike(core) || text.ToLowerInvariant().Contains("www.", StringComparison.Ordinal))
        {
            return null;
        }

        // A hyphenated word with a one-letter piece, such as x-ray, is excluded.
        return core.Contains('-') && core.Split('-', StringSplitOptions.RemoveEmptyEntries).Any(p => p.Length == 1) ? null : core;
    }

    public static bool HasInnerCapital(string core)
    {
        bool lower = false;
        foreach (char c in core)
        {
            // Only ASCII letters count: an uppercase letter after any lowercase one returns true,
            // so iPhone is true while Hello and NASA are false.
            if (c is >= 'a' and <= 'z')
            {
                lower = true;
            }
            else if (c is >= 'A' and <= 'Z' && lower)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Two or more dot-separated pieces of two or more characters, as in ab.cd, make a word
    /// address-like; e.g. has only one-character pieces and passes.
    /// </summary>
    public static bool IsAddressLike(string core) =>
        core.Contains('.') && core.Split('.', StringSplitOptions.RemoveEmptyEntries).Count(p => p.Length >= 2) >= 2;

    public static RectD PaddedBox(Row row, IReadOnlyList<Row> rows, int imageWidth, int imageHeight)
    {
        RectD box = row.Box;
        // Neighbours on the same line shrink the horizontal pad to half the gap, never below 1, so
        // the crop keeps out their letters; a 7-pixel gap gives 3.
        double pad = Math.Max(2, Math.Round(box.Height * Padding, MidpointRounding.AwayFromZero));
        double left = pad;
        double right = pad;
        foreach (Row neighbour in rows)
        {
            // Line holds the TSV line index, so comparing it skips the row itself.
            if (neighbour.LineKey != row.LineKey || neighbour.Line == row.Line)
            {
                continue;
            }

            // The 1-pixel slack still counts touching or barely overlapping boxes as neighbours on
            // that side.
            if (neighbour.Box.Right <= box.X + 1)
            {
                left = Math.Min(left, Math.Max(1, Math.Floor((box.X - neighbour.Box.Right) / 2)));
            }
            else if (neighbour.Box.X >= box.Right - 1)
            {
                right = Math.Min(right, Math.Max(1, Math.Floor((neighbour.Box.X - box.Right) / 2)));
            }
        }

        double x = Math.Max(0, box.X - left);
        double y = Math.Max(0, box.Y - pad);
        double r = Math.Min(imageWidth, box.Right + right);
        double b = Math.Min(imageHeight, box.Bottom + pad);
        // When clamping to the image leaves no area, RectD.Zero is returned.
        if (r <= x || b <= y)
        {
            return RectD.Zero;
        }

        // The origin is floored and the far edge ceiled so the crop covers whole pixels.
        x = Math.Floor(x); y = Math.Floor(y);
        return new RectD(x, y, Math.Ceiling(r) - x, Math.Ceiling(b) - y);
    }

    public static Decision Decide(Candidate candidate, Reading? hebrew, Reading? english)
    {
        // A missing English reading counts as confidence 0 with no letters.
        double englishConfidence = english?.Confidence ?? 0;
        string englishLetters = english is null ? "" : FoldedLetters(english.Text);
        string garbleLetters = FoldedLetters(candidate.Core);
        // English repeats the original letters after folding 1, I, l and | to i.
        if (english is not null && englishConfidence >= (candidate.Noise ? ConfirmedGarbleConfidence : 0)
            && englishLetters == garbleLetters)
        {
            return Decision.Keep;
        }

        if (english is not null && englishConfidence >= KnownLatinConfidence && IsKnownLatin(english.Text))
        {
            return Decision.Keep;
        }

        // Corroboration means the same folded letters or, for four or more letters, one edit
        // apart, as hovse against house.
        bool corroborates = english is not null &&
            (englishLetters == garbleLetters || garbleLetters.Length >= 4 && EditDistance(englishLetters, garbleLetters) <= 1);
        bool plausibleEnglish = english is not null && IsPlausibleLatinReading(english.Text);
        bool sureEnglish = englishConfidence >= TrustedConfidence && english is not null && LatinCore(english.Text) is not null;
        // Evidence is the confidence Hebrew must reach: English confidence when it looks like a
        // word, plus 10 when it corroborates, else 0.
        double evidence = plausibleEnglish || sureEnglish ? englishConfidence : 0;
        if (corroborates)
        {
            evidence = englishConfidence + SimilarEnglishMargin;
        }

        bool hebrewReading = hebrew is not null && IsHebrewReading(hebrew.Text);
        // With plausible English at 45, Hebrew at 40 loses; with corroborating English at 70,
        // Hebrew needs 80.
        if (hebrewReading && hebrew!.Confidence >= evidence)
        {
            bool nikud = HasNikud(hebrew.Text);
            // Garble rows need Hebrew at 20 and other rows 50, unless the reading has nikud.
            if (hebrew.Confidence >= (candidate.Garble ? MinimumHebrewConfidence : ConfidentHebrewConfidence) || nikud)
            {
                return Decision.Replace(hebrew.Text);
            }
        }

        // Non-garble rows, and rows English corroborates, are kept once Hebrew has not replaced
        // them.
        if (!candidate.Garble || corroborates)
        {
            return Decision.Keep;
        }

        if ((plausibleEnglish || sureEnglish) && englishConfidence >= PlausibleEnglishConfidence)
        {
            return Decision.Keep;
        }

        // A garble row, plausible English at 45 and Hebrew at 40 fall through to here and are
        // dropped; with neither reading the row stays.
        bool englishGarble = english is not null && !plausibleEnglish;
        return hebrewReading || englishGarble ? Decision.Drop : Decision.Keep;
    }

    /// <summary>English was read and is not garble.</summary>
    public static bool IsPlausibleLatinReading(string text)
    {
        // Whitespace means English read more than one word, which is never plausible.
        return !HasWhitespace(text) && LatinCore(text) is { } core && !OcrNoiseClassifier.IsGarbleInHebrewText(core);
    }

    /// <summary>A Latin read that is a Roman numeral, a known unit or acronym, or a science symbol.</summary>
    public static bool IsKnownLatin(string text)
    {
        // Roman numerals must use only uppercase IVXLCDM before the classifier check.
        return !HasWhitespace(text) && LatinCore(text) is { } core
            && ((core.All(c => "IVXLCDM".Contains(c)) && OcrNoiseClassifier.IsRomanNumeral(LatinLetters(core)))
                || OcrNoiseClassifier.HebrewTextUnits.Contains(LatinLetters(core))
                || OcrNoiseClassifier.HebrewTextAcronyms.Contains(LatinLetters(core))
                || OcrNoiseClassifier.IsScienceSymbol(core));
    }

    public static bool IsHebrewReading(string text)
    {
        int nonSpace = 0;
        int hebrew = 0;
        bool unit = false;
        foreach (Rune r in text.EnumerateRunes())
        {
            int value = r.Value;
            // Whitespace and marks in the Hebrew block that are not letters are not counted.
            if (Rune.IsWhiteSpace(r)
                || (value is >= 0x0591 and <= 0x05c7 && !OcrNoiseClassifier.IsHebrewLetter(value)))
            {
                continue;
            }

            nonSpace++;
            // Any Latin letter or decimal digit rules the reading out.
            if (OcrNoiseClassifier.IsLatinLetter(value) || Rune.GetUnicodeCategory(r) == System.Globalization.UnicodeCategory.DecimalDigitNumber)
            {
                return false;
            }

            if (OcrNoiseClassifier.IsHebrewLetter(value))
            {
                hebrew++;
                // unit turns true once a letter other than vav, yod or final nun appears, so a
                // reading made only of those letters fails.
                unit |= value is not (0x05d5 or 0x05d9 or 0x05df);
            }
        }

        // Needs at least two Hebrew letters, more than half of the counted runes, and at most two
        // words; four letters among seven counted runes pass.
        return hebrew >= 2 && hebrew * 2 > nonSpace && unit
            && text.Split(null as char[], StringSplitOptions.RemoveEmptyEntries).Length <= 2;
    }

    public static string FoldedLetters(string text)
    {
        var result = new StringBuilder(text.Length);
        foreach (Rune r in text.EnumerateRunes())
        {
            // Maps 1, I, l and | to i so confusion among these shapes does not break a match.
            if (r.Value is '1' or 'I' or 'l' or '|')
            {
                result.Append('i');
            }
            else if (OcrNoiseClassifier.IsLatinLetter(r.Value))
            {
                result.Append(r.ToString().ToLowerInvariant());
            }
        }

        return result.ToString();
    }

    public static int EditDistance(string a, string b)
    {
        if (a.Length == 0)
        {
            return b.Length;
        }

        if (b.Length == 0)
        {
            return a.Length;
        }

        int[] prev = Enumerable.Range(0, b.Length + 1).ToArray();
        for (int i = 0; i < a.Length; i++)
        {
            var next = new int[b.Length + 1];
            next[0] = i + 1;
            for (int j = 0; j < b.Length; j++)
            {
                // Levenshtein distance kept in two rows, by deletion, insertion or substitution;
                // cat against cut gives 1.
                next[j + 1] = Math.Min(Math.Min(prev[j + 1] + 1, next[j] + 1), prev[j] + (a[i] == b[j] ? 0 : 1));
            }

            prev = next;
        }

        return prev[b.Length];
    }

    public static bool HasNikud(string text) =>
        text.Any(c => c is >= '\u05b0' and <= '\u05bd' or '\u05bf' or '\u05c1' or '\u05c2' or '\u05c7');

    public static string LatinLetters(string text)
    {
        var result = new StringBuilder(text.Length);
        foreach (Rune r in text.EnumerateRunes())
        {
            if (OcrNoiseClassifier.IsLatinLetter(r.Value))
            {
                result.Append(r.ToString());
            }
        }

        // Unlike FoldedLetters, letters are kept as read and only lowercased.
        return result.ToString().ToLowerInvariant();
    }

    public static (string Tsv, Report Report) Rewrite(string tsv, Plan plan, IReadOnlyList<Decision> decisions)
    {
        string[] lines = tsv.Split('\n');
        int replaced = 0, dropped = 0, repaired = 0;
        // Candidates and decisions are paired by position; extras on either side are ignored.
        for (int i = 0; i < plan.Candidates.Count && i < decisions.Count; i++)
        {
            Candidate candidate = plan.Candidates[i];
            Decision decision = decisions[i];
            // The candidate index goes through Plan.Rows to the TSV line, so tsv must be the text
            // the plan was parsed from.
            int index = plan.Rows[candidate.Row].Line;
            if (index < lines.Length)
            {
                string[] fields = lines[index].Split('\t');
                if (fields.Length >= 12)
                {
                    // Text is the twelfth column; a trailing carriage return from CRLF lines is
                    // kept after replacing or emptying it.
                    string ending = fields[11].EndsWith('\r') ? "\r" : "";
                    if (decision.Kind == DecisionKind.Keep)
                    {
                        continue;
                    }

                    if (decision.Kind == DecisionKind.Replace)
                    {
                        fields[11] = decision.Text + ending;
                        replaced++;
                    }
                    else
                    {
                        // Drop empties the text but leaves the row and its box in place.
                        fields[11] = ending;
                        dropped++;
                    }

                    // RepairedNoise counts only changed rows that the classifier had called noise.
                    if (candidate.Noise)
                    {
                        repaired++;
                    }

                    lines[index] = string.Join('\t', fields);
                }
            }
        }

        // The report's candidate count is the planned count, not the number of decisions applied.
        return (string.Join('\n', lines),
            new Report(plan.Candidates.Count, replaced, dropped, repaired));
    }

    public static IReadOnlyList<Row> ParseRows(string tsv)
    {
        var rows = new List<Row>();
        string[] lines = tsv.Split('\n');
        for (int index = 0; index < lines.Length; index++)
        {
            string[] fields = lines[index].Split('\t');
            // Only rows with 5 in the first column, text left after removing bidi controls, and
            // four parseable box numbers become Rows; an unparseable confidence becomes 0.
            if (fields.Length >= 12 && fields[0] == "5"
                && TsvParser.StripBidiControls(fields[11]).Trim() is { Length: > 0 } text
                && TryDouble(fields[6], out double left) && TryDouble(fields[7], out double top)
                && TryDouble(fields[8], out double width) && TryDouble(fields[9], out double height))
            {
                // LineKey joins columns 2 to 4 and ParagraphKey columns 2 and 3.
                rows.Add(new Row(index, text,
                    TryDouble(fields[10], out double confidence) ? confidence : 0,
                    new RectD(left, top, width, height),
                    $"{fields[2]}.{fields[3]}.{fields[4]}", fields[2] + "." + fields[3]));
            }
        }

        return rows;
    }

    private static (int Hebrew, int Latin) Counts(IEnumerable<Row> rows)
    {
        int hebrew = 0, latin = 0;
        foreach (Row row in rows)
        {
            (int hebrew, int latin) count = ScriptCount(row.Text);
            hebrew += count.hebrew;
            latin += count.latin;
        }

        return (hebrew, latin);
    }

    /// <summary>
    /// A word counts as Latin if it has any Latin letter, even mixed with Hebrew, as Hebrew if it
    /// has Hebrew letters only, and as neither otherwise.
    /// </summary>
    private static (int Hebrew, int Latin) ScriptCount(string text)
    {
        bool hebrew = false;
        foreach (Rune r in text.EnumerateRunes())
        {
            if (OcrNoiseClassifier.IsLatinLetter(r.Value))
            {
                return (0, 1);
            }

            hebrew |= OcrNoiseClassifier.IsHebrewLetter(r.Value);
        }

        return hebrew ? (1, 0) : (0, 0);
    }

    private static bool HasWhitespace(string text) => text.Any(char.IsWhiteSpace);

    private static bool TryDouble(string s, out double d) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d);

    public enum DecisionKind
    {
        Keep,
        Replace,
        Drop,
    }

    /// <summary>One recognized word row with its line and paragraph keys.</summary>
    public readonly record struct Row(int Line, string Text, double Confidence, RectD Box, string LineKey, string ParagraphKey);

    /// <summary>A row to rescan, with its Latin core and the crop to read it from.</summary>
    public readonly record struct Candidate(int Row, string Core, bool Noise, bool Garble, RectD Crop);

    /// <summary>
    /// Candidates index into Rows, not into TSV lines.
    /// </summary>
    public sealed record Plan(IReadOnlyList<Row> Rows, IReadOnlyList<Candidate> Candidates);

    /// <summary>
    /// Decide accepts null for a reading that is missing.
    /// </summary>
    public sealed record Reading(string Text, double Confidence);

    public readonly record struct Decision(DecisionKind Kind, string? Text = null)
    {
        public static Decision Keep => new(DecisionKind.Keep);

        public static Decision Drop => new(DecisionKind.Drop);

        public static Decision Replace(string text) => new(DecisionKind.Replace, text);

        public override string ToString() => Kind == DecisionKind.Replace ? "Replace(" + Text + ")" : Kind.ToString();
    }

    public sealed record Report(int Candidates, int Replaced, int Dropped, int RepairedNoise)
    {
        /// <summary>
        /// Repaired counts every changed row, of which RepairedNoise is the noise share.
        /// </summary>
        public int Repaired => Replaced + Dropped;
    }
}
