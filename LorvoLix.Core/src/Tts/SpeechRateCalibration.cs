/*
 * Turns timed speech recordings into the rate table and writes that table out as C# source.
 * AudibleSeconds measures one 16-bit PCM rendering, and Median can reduce repeated lengths to one.
 * MultipliersFromSeconds divides a voice's rate-0 length by its length at each rate. Combine then
 * averages the voices per rate and forces the result to rise with the rate. RenderTableSource
 * needs a Combine result that IsComplete accepts; it adds a FitGeometric summary, embeds the
 * RenderReport table in the doc comment and emits the Points array. No function here keeps state
 * or plays audio.
 */
using System.Globalization;
using System.Text;

namespace LorvoLix.Core.Tts;

/// <summary>
/// One voice's measurement: multiples of its own pace at rate 0, keyed by
/// <c>SpeechSynthesizer.Rate</c> (-10…10).
/// </summary>
public sealed record VoiceRateMeasurement(string Voice, IReadOnlyDictionary<int, double> Multipliers);

/// <summary>
/// The arithmetic that turns measured audio lengths into <c>SapiSpeechRateTable.Points</c>.
///
/// <para>It lives in Core — not in the tool that plays the sentences — because it has no SAPI in it and
/// can be tested without speaking.</para>
/// </summary>
public static class SpeechRateCalibration
{
    /// <summary>
    /// The Hebrew sentence the probe renders. HEBREW, not transliteration, so the table measures the
    /// text the app actually reads.
    /// </summary>
    public const string HebrewSentence =
        "הקראה בקול עוזרת לעקוב אחרי טקסט ארוך, ולכן כדאי לבחור מהירות שנוחה לכם להקשבה.";

    /// <summary>The English sentence the probe renders. ASCII only — see <see cref="HebrewSentence"/>.</summary>
    public const string EnglishSentence =
        "Reading aloud helps you follow a long text, so it is worth choosing a speed that feels comfortable to listen to.";

    /// <summary>
    /// How loud a sample has to be to count as speech, as a fraction of full scale. Low enough not to cut
    /// a quiet voice's first syllable, high enough that near-silence does not decide where the sentence
    /// starts.
    /// </summary>
    public const double DefaultThreshold = 0.01;

    /// <summary>
    /// Seconds from the first to the last frame with a sample louder than <paramref name="threshold"/>, in
    /// 16-bit little-endian PCM.
    ///
    /// <para>Internal silence IS counted. A sentence with a long pause in the middle is measured as being
    /// that much longer — uniformly at every rate, so it shifts the whole curve rather than skewing it.</para>
    /// </summary>
    public static double AudibleSeconds(ReadOnlySpan<byte> pcm16, int sampleRate, int channels = 1,
        double threshold = DefaultThreshold)
    {
        // Both checks guard the divisions below: frame size by channels, and seconds by sample
        // rate.
        if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
        if (channels <= 0) throw new ArgumentOutOfRangeException(nameof(channels));

        int frameSize = 2 * channels;
        // Integer division drops a trailing partial frame, so an odd byte or an incomplete last
        // frame is never read.
        int frames = pcm16.Length / frameSize;
        // With the default threshold, 0.01 × 32767 = 327.67 rounds to 328. Only samples whose
        // magnitude exceeds that count as speech.
        int limit = (int)Math.Round(threshold * short.MaxValue);

        int first = -1;
        int last = -1;
        for (int frame = 0; frame < frames; frame++)
        {
            // The threshold applies PER CHANNEL, not to an average of the frame; for mono the two agree.
            for (int channel = 0; channel < channels; channel++)
            {
                int b = frame * frameSize + channel * 2;
                // Each sample is assembled little-endian, low byte first, and sign-extended
                // through the short cast. It is kept as an int, so Math.Abs on −32768 does not
                // overflow.
                int sample = (short)(pcm16[b] | (pcm16[b + 1] << 8));
                if (Math.Abs(sample) <= limit) continue;
                if (first < 0) first = frame;
                last = frame;
                // One loud channel is enough to mark the frame, so the remaining channels of that
                // frame are skipped.
                break;
            }
        }
        // The count includes both end frames. First 100 and last 16099 at 16000 Hz give 16000
        // frames, which is 1.0 s. Audio that is silent everywhere returns 0.
        return first < 0 ? 0 : (double)(last - first + 1) / sampleRate;
    }

    /// <summary>The median — the middle value of an odd-length set, the mean of the two middle values of an even one.</summary>
    public static double Median(IEnumerable<double> values)
    {
        // Sorting happens before the empty check, so the input is enumerated once even when it
        // then throws. For {3, 1, 2, 4} the result is (2 + 3) / 2 = 2.5.
        var v = values.OrderBy(x => x).ToArray();
        if (v.Length == 0) throw new ArgumentException("No values.", nameof(values));
        int mid = v.Length / 2;
        return v.Length % 2 == 1 ? v[mid] : (v[mid - 1] + v[mid]) / 2.0;
    }

    /// <summary>
    /// Converts lengths (seconds) into multipliers of the voice's pace AT 0 — the quantity
    /// <c>SapiSpeechRateTable</c> stores — relative to the rate-0 length of the SAME voice, so a voice's
    /// own speaking-rate setting cancels out.
    /// </summary>
    public static IReadOnlyDictionary<int, double> MultipliersFromSeconds(IReadOnlyDictionary<int, double> secondsByRate)
    {
        // Rate 0 is the divisor for every other rate, so a missing or zero rate-0 length cannot be
        // turned into multipliers.
        if (!secondsByRate.TryGetValue(0, out double atNormal) || atNormal <= 0)
            throw new ArgumentException("The length at rate 0 is needed, and it must be audible.", nameof(secondsByRate));

        // Rates with no audible length are dropped rather than divided by zero. If rate 0 lasts
        // 6.0 s and rate 5 lasts 3.3 s, rate 5 gets 6.0 / 3.3 ≈ 1.818.
        return secondsByRate
            .Where(pair => pair.Value > 0)
            .ToDictionary(pair => pair.Key, pair => atNormal / pair.Value);
    }

    /// <summary>
    /// Combines the per-voice tables into the one the app ships — the MEAN of the measured voices,
    /// which is what "used" in <see cref="RenderReport"/> prints.
    ///
    /// <para>Speaking slower cannot produce LESS speech, so the table is made monotone: a rate that
    /// measured no faster (or no slower) than its neighbour toward 0 is recorded just past it, with a note.
    /// Rate 0 itself is exactly 1 by definition.</para>
    ///
    /// <para>A voice missing from any one rate is left out OF THAT RATE, not from the result; a rate no
    /// voice produced audible speech at is left out of the table, with a note.</para>
    /// </summary>
    public static IReadOnlyList<(int Rate, double Multiplier)> Combine(IReadOnlyList<VoiceRateMeasurement> voices, out IReadOnlyList<string> notes)
    {
        // With no voices every rate except 0 would be missing, so an empty input is refused
        // outright.
        if (voices.Count == 0) throw new ArgumentException("No voices were measured.", nameof(voices));
        var notesList = new List<string>();

        var combined = new SortedDictionary<int, double>();
        for (int rate = SapiSpeechRate.Min; rate <= SapiSpeechRate.Max; rate++)
        {
            // The lambdas below capture this per-iteration copy rather than the loop variable.
            int r = rate;
            var readings = voices.Where(v => v.Multipliers.ContainsKey(r)).Select(v => v.Multipliers[r]).ToArray();
            // Rate 0 is set to 1.0 whatever the voices measured there. Other rates store the voice
            // mean rounded to three decimals.
            if (rate == 0) combined[0] = 1.0;
            else if (readings.Length == 0) notesList.Add($"rate {rate}: no voice produced audible speech; left out of the table");
            else combined[rate] = System.Math.Round(readings.Average(), 3);
        }

        // The floor walks upward from rate 0, so each positive rate is compared with the nearest
        // rate below it that is present. If rate 1 is 1.159 and rate 2 averages 1.150, rate 2 is
        // recorded as 1.160, and that becomes the next floor.
        double floor = 1.0;
        for (int rate = 1; rate <= SapiSpeechRate.Max; rate++)
        {
            if (!combined.TryGetValue(rate, out double value)) continue;
            if (value <= floor)
            {
                double raised = System.Math.Round(floor + 0.001, 3);
                notesList.Add($"rate {rate}: measured {value:0.000}, no faster than the rate below it; recorded as {raised:0.000}");
                value = raised;
                combined[rate] = value;
            }
            floor = value;
        }

        // The mirror pass walks down from rate 0 with a ceiling. Each negative rate must come out
        // below the nearest present rate above it, or it is lowered to 0.001 under that rate.
        double ceiling = 1.0;
        for (int rate = -1; rate >= SapiSpeechRate.Min; rate--)
        {
            if (!combined.TryGetValue(rate, out double value)) continue;
            if (value >= ceiling)
            {
                double lowered = System.Math.Round(ceiling - 0.001, 3);
                notesList.Add($"rate {rate}: measured {value:0.000}, no slower than the rate above it; recorded as {lowered:0.000}");
                // A multiplier that would reach zero or below is dropped from the table. The
                // ceiling is left where it was for the next rate.
                if (lowered <= 0) { combined.Remove(rate); continue; }
                value = lowered;
                combined[rate] = value;
            }
            ceiling = value;
        }

        notes = notesList;
        // The SortedDictionary returns the points in ascending rate order, which is the order
        // SpeedCurve requires.
        return combined.Select(pair => (pair.Key, pair.Value)).ToList();
    }

    /// <summary>
    /// True once every SAPI rate the app can set, -10 through 10 in order, has a multiplier.
    /// </summary>
    public static bool IsComplete(IReadOnlyList<(int Rate, double Multiplier)> table) =>
        table.Select(p => p.Rate).SequenceEqual(Enumerable.Range(SapiSpeechRate.Min, SapiSpeechRate.Max - SapiSpeechRate.Min + 1));

    /// <summary>
    /// Least-squares fit of <c>m(r) = base^(r/10)</c> through the table, with the largest relative error
    /// and the rate it occurs at. The probe prints it beside the measurement.
    /// </summary>
    public static (double Base, double MaxRelativeError, int AtRate) FitGeometric(IReadOnlyList<(int Rate, double Multiplier)> table)
    {
        // The fit regresses ln m on x = r/10 through the origin, so num / den is the least-squares
        // ln(base). Rate 0 adds nothing to either sum. A table holding only (−10, 1/3) and (10, 3)
        // gives ln 3, which is base 3.
        double num = 0, den = 0;
        foreach (var (rate, multiplier) in table)
        {
            double exponent = rate / 10.0;
            num += exponent * System.Math.Log(multiplier);
            den += exponent * exponent;
        }
        // When den is 0 (only rate 0, or an empty table), the exponent is 0 and the base comes out
        // as 1.
        double rateExponent = den == 0 ? 0 : num / den;
        double b = System.Math.Exp(rateExponent);

        double worst = 0; int worstRate = 0;
        foreach (var (rate, multiplier) in table)
        {
            double fitted = System.Math.Exp(rateExponent * rate / 10.0);
            // The error is relative, measured / fitted − 1, so a 5% miss counts the same at a slow
            // rate and a fast one. On a tie the earlier rate is kept.
            double error = System.Math.Abs(multiplier / fitted - 1);
            if (error > worst) { worst = error; worstRate = rate; }
        }
        return (b, worst, worstRate);
    }

    /// <summary>A names-and-numbers table for the console — what the tool prints, and every value below it.</summary>
    public static string RenderReport(IReadOnlyList<VoiceRateMeasurement> voices, IReadOnlyList<(int Rate, double Multiplier)> combined, string linePrefix = "")
    {
        var names = voices.Select(v => ShortName(v.Voice)).ToArray();
        // Each column is at least 7 wide, or the longest short name plus two spaces.
        // DefaultIfEmpty keeps Max from throwing when there are no voices.
        int column = System.Math.Max(7, (names.Select(c => c.Length + 2).DefaultIfEmpty(7).Max()));

        var sb = new StringBuilder();
        sb.Append(linePrefix).Append("rate ");
        foreach (var name in names) sb.Append(name.PadLeft(column));
        sb.Append("used".PadLeft(column)).AppendLine();

        foreach (var (rate, multiplier) in combined)
        {
            // The format "+0;-0;0" prints +5, −5 and 0, so the sign of every non-zero rate shows.
            // The rate is padded into a four-character column.
            sb.Append(linePrefix).Append(rate.ToString("+0;-0;0", CultureInfo.InvariantCulture).PadLeft(4)).Append(' ');
            foreach (var voice in voices)
            {
                // A voice with no reading at this rate shows "-" instead of a number.
                string cell = voice.Multipliers.TryGetValue(rate, out double m) ? m.ToString("0.000", CultureInfo.InvariantCulture) : "-";
                sb.Append(cell.PadLeft(column));
            }
            sb.Append(multiplier.ToString("0.000", CultureInfo.InvariantCulture).PadLeft(column)).AppendLine();
        }
        return sb.ToString();
    }

    /// <summary>
    /// The whole table's SOURCE FILE, rendered — what the probe's <c>--write</c> mode writes over
    /// <c>SapiSpeechRateTable.cs</c>.
    /// </summary>
    public static string RenderTableSource(IReadOnlyList<VoiceRateMeasurement> voices, IReadOnlyList<(int Rate, double Multiplier)> combined, string measuredOn)
    {
        // Only a complete table may be written out, because the generated SpeedCurve needs every
        // rate and SapiSpeechRate clamps to −10…10.
        if (!IsComplete(combined))
            throw new ArgumentException("A table the app reads must have every rate from -10 to 10.", nameof(combined));

        var (fitBase, worstError, worstRate) = FitGeometric(combined);
        string voiceList = string.Join(", ", voices.Select(v => v.Voice));
        string source = $"Measured by tools/LorvoLix.SpeechRateProbe {measuredOn}; voices: {voiceList}.";

        var sb = new StringBuilder();
        sb.AppendLine("namespace LorvoLix.Core.Tts;");
        sb.AppendLine();
        sb.AppendLine("/// <summary>");
        sb.AppendLine("/// How fast the on-device (SAPI) voices actually speak at each <c>SpeechSynthesizer.Rate</c>, as a");
        sb.AppendLine("/// multiple of their pace at rate 0. Read through <see cref=\"SapiSpeechRate\"/>; never directly.");
        sb.AppendLine("///");
        sb.AppendLine("/// <para><b>MEASURED</b> " + Xml(measuredOn) + " by <c>tools/LorvoLix.SpeechRateProbe</c>, which");
        sb.AppendLine("/// rendered a fixed Hebrew and a fixed English sentence at every rate and timed the audio from the");
        sb.AppendLine("/// first to the last audible sample (<see cref=\"SpeechRateCalibration\"/>). Multiplier = length at");
        sb.AppendLine("/// rate 0 divided by length at the rate; \"used\" is the mean of the voices.</para>");
        sb.AppendLine("/// <code>");
        // TrimEnd removes the final newline so no empty code line is emitted. Each line is
        // stripped of '\r', so CRLF newlines from AppendLine leave no stray characters, and each
        // line is XML-escaped for the doc comment.
        foreach (var line in RenderReport(voices, combined).TrimEnd().Split('\n'))
            sb.AppendLine("/// " + Xml(line.TrimEnd('\r')));
        sb.AppendLine("/// </code>");
        // The base is printed to two decimals and the worst error as a percentage to one decimal,
        // both in the invariant culture, so the generated file never depends on the machine's
        // locale.
        sb.AppendLine($"/// <para>Closest geometric curve: multiplier = {fitBase.ToString("0.00", CultureInfo.InvariantCulture)}^(rate/10), at worst {(worstError * 100).ToString("0.0", CultureInfo.InvariantCulture)}% off (rate {worstRate.ToString("+0;-0;0", CultureInfo.InvariantCulture)}). Microsoft documents 3^(rate/10). The table, not the curve, is what the app uses.</para>");
        sb.AppendLine("/// <para>Measure again with:</para>");
        sb.AppendLine("/// <code>");
        sb.AppendLine("/// dotnet run --project tools/LorvoLix.SpeechRateProbe -- --write src/LorvoLix.Core/Tts/SapiSpeechRateTable.cs");
        sb.AppendLine("/// </code>");
        sb.AppendLine("/// </summary>");
        sb.AppendLine("public static class SapiSpeechRateTable");
        sb.AppendLine("{");
        sb.AppendLine("    /// <summary>True until the probe has replaced this table with a measurement.</summary>");
        // The generated file always declares the table as measured.
        sb.AppendLine("    public static readonly bool IsProvisional = false;");
        sb.AppendLine();
        sb.AppendLine("    /// <summary>Where these figures came from.</summary>");
        sb.AppendLine("    public const string Source =");
        sb.AppendLine("        " + CSharpString(source) + ";");
        sb.AppendLine();
        sb.AppendLine("    /// <summary>SAPI rate → multiplier of the voice's pace at rate 0.</summary>");
        sb.AppendLine("    public static readonly IReadOnlyList<(int Rate, double Multiplier)> Points = new (int, double)[]");
        sb.AppendLine("    {");
        // Points are written five per row, so 21 points give four full rows and a last row with
        // rate 10 alone.
        for (int start = 0; start < combined.Count; start += 5)
        {
            var row = combined.Skip(start).Take(5).Select(p => "(" + p.Rate.ToString(CultureInfo.InvariantCulture) + ", " + p.Multiplier.ToString("0.000", CultureInfo.InvariantCulture) + "),");
            sb.AppendLine("        " + string.Join(" ", row));
        }
        sb.AppendLine("    };");
        sb.AppendLine("}");
        return sb.ToString();
    }

    /// <summary>
    /// SAPI voice names are "Microsoft David Desktop", "Microsoft Zira Desktop",
    /// "Microsoft Mobile Irit - Hebrew (Israel)" — shortened for a column of <see cref="RenderReport"/>.
    /// </summary>
    internal static string ShortName(string voice)
    {
        string name = voice.Trim();
        // Everything from the first " - " onward is cut off, but only when the dash is not at the
        // very start.
        int dash = name.IndexOf(" - ", StringComparison.Ordinal);
        if (dash > 0) name = name[..dash];
        if (name.StartsWith("Microsoft ", StringComparison.OrdinalIgnoreCase)) name = name["Microsoft ".Length..];
        foreach (var suffix in new[] { " Desktop", " Mobile" })
            if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) name = name[..^suffix.Length];
        name = name.Trim();
        // If stripping leaves nothing, the trimmed full name is used. The result is capped at 12
        // characters to fit a report column.
        if (name.Length == 0) name = voice.Trim();
        return name.Length <= 12 ? name : name[..12];
    }

    /// <summary>
    /// The ampersand is replaced first, so the entities created by the later replacements are not
    /// escaped a second time.
    /// </summary>
    private static string Xml(string text) =>
        text.Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal);

    /// <summary>
    /// Backslashes are doubled before quotes are escaped. Otherwise the backslash added before each
    /// quote would itself be doubled.
    /// </summary>
    private static string CSharpString(string text) =>
        "\"" + text.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
}
