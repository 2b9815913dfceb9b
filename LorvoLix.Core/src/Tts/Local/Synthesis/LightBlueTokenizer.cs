/*
 * Turns phoneme text into model token ids. Preprocess first cleans the text: it removes tags,
 * folds Unicode, replaces emoji and symbols, tidies spacing and makes sure the text ends with a
 * mark. Each Unicode scalar is then looked up in a map built from vocab.json, and characters not
 * in the map become the pad id. FromFile parses the JSON and reports parse failures as
 * InvalidDataException.
 */
using System.Buffers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using LorvoLix.Core.Tts.Local.Text;

namespace LorvoLix.Core.Tts.Local.Synthesis;

public sealed partial class LightBlueTokenizer : IPhonemeTokenizer
{
    public const string FileName = "vocab.json";

    /// <summary>
    /// These marks must sit against the word before them, so one space in front of each is removed;
    /// "Hi , there" becomes "Hi, there".
    /// </summary>
    private static readonly string[] SpacedMarks = { ",", ".", "!", "?", ";", ":", "'" };

    /// <summary>
    /// Keyed by Unicode scalar value, so a surrogate pair maps as one character.
    /// </summary>
    private readonly Dictionary<int, long> _ids;

    public LightBlueTokenizer(IReadOnlyDictionary<string, int> charToId, int padId)
    {
        ArgumentNullException.ThrowIfNull(charToId);
        PadId = padId;

        _ids = new Dictionary<int, long>(charToId.Count);
        // A key that is not exactly one scalar (empty, several characters, or a lone surrogate) is
        // skipped without error.
        foreach (var (key, id) in charToId)
        {
            // vocab.json keys are single characters, written as UTF-16.
            if (System.Text.Rune.DecodeFromUtf16(key.AsSpan(), out var rune, out var consumed) == OperationStatus.Done &&
                consumed == key.Length) _ids[rune.Value] = id;
        }
    }

    public int PadId { get; }

    public static LightBlueTokenizer FromFile(string vocabPath)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(vocabPath));
            var root = document.RootElement;

            // pad_id is optional and defaults to 0.
            var pad = root.TryGetProperty("pad_id", out var padId) ? padId.GetInt32() : 0;
            if (!root.TryGetProperty("char_to_id", out var map) || map.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException($"{vocabPath} has no char_to_id map.");

            var charToId = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var property in map.EnumerateObject()) charToId[property.Name] = property.Value.GetInt32();
            if (charToId.Count == 0) throw new InvalidDataException($"{vocabPath} has an empty char_to_id map.");

            return new LightBlueTokenizer(charToId, pad);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
        {
            // GetInt32 throws FormatException for a fractional or out-of-range number and
            // InvalidOperationException for a non-number. Both, like JSON syntax errors, are
            // reported as a bad vocab file.
            throw new InvalidDataException($"{vocabPath} is not a LightBlue vocab.json.", ex);
        }
    }

    public long[] Encode(string phonemes)
    {
        ArgumentNullException.ThrowIfNull(phonemes);
        var prepared = Preprocess(phonemes);

        var ids = new List<long>(prepared.Length);
        // Each scalar yields exactly one id, so a cleaned text of n scalars gives n ids. Unknown
        // characters become PadId rather than failing.
        foreach (var rune in prepared.EnumerateRunes())
            ids.Add(_ids.TryGetValue(rune.Value, out var id) ? id : PadId);
        return ids.ToArray();
    }

    internal static string Preprocess(string text)
    {
        text = StripLanguageTags(text);
        // Folding runs before the character table below, so the table sees folded characters.
        text = UnicodeFolding.Nfkd(text);

        text = StripEmoji(text);

        var builder = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            switch (c)
            {
                // These symbols are dropped outright.
                case '\\': case '©': case '☆': case '♡': case '♥': continue;
                case '‑' or '–' or '—': builder.Append('-'); continue;
                // Separators become spaces, and the whitespace pass below collapses them.
                case '#' or '/' or '[' or ']' or '_' or '|' or '←' or '→': builder.Append(' '); continue;
                case '“' or '”': builder.Append('"'); continue;
                case '`' or '´' or '‘' or '’': builder.Append('\''); continue;
                default: builder.Append(c); continue;
            }
        }

        // "a@b" becomes "a at b"; the phrase expansions match only when a comma follows.
        text = builder.ToString()
            .Replace("@", " at ", StringComparison.Ordinal)
            .Replace("e.g.,", "for example, ", StringComparison.Ordinal)
            .Replace("i.e.,", "that is, ", StringComparison.Ordinal);

        // After this, a repeated quote pair is squeezed until only single quotes remain; """"
        // becomes ".
        foreach (var mark in SpacedMarks) text = text.Replace($" {mark}", mark, StringComparison.Ordinal);
        while (text.Contains("\"\"", StringComparison.Ordinal)) text = text.Replace("\"\"", "\"", StringComparison.Ordinal);
        while (text.Contains("''", StringComparison.Ordinal)) text = text.Replace("''", "'", StringComparison.Ordinal);
        // Collapses the extra spaces added by the replacements above.
        text = Whitespace().Replace(text, " ").Trim();

        // An empty result becomes "."; text not ending in a listed mark gets a full stop, so
        // "hello" becomes "hello.".
        if (text.Length == 0 || !EndsWithPunctuation(text[^1])) text += ".";
        return AnyTag().Replace(text, "");
    }

    public static string StripLanguageTags(string phonemes) =>
        Whitespace().Replace(AnyTag().Replace(phonemes, ""), " ").Trim();

    /// <summary>
    /// Scans first, so text without emoji only has its whitespace collapsed. Otherwise each emoji
    /// scalar becomes a space, so "hi😀there" becomes "hi there".
    /// </summary>
    internal static string StripEmoji(string text)
    {
        var any = false;
        foreach (var rune in text.EnumerateRunes())
            if (IsEmoji(rune.Value)) { any = true; break; }
        if (!any) return Whitespace().Replace(text, " ").Trim();

        var sb = new StringBuilder(text.Length);
        foreach (var rune in text.EnumerateRunes())
            if (IsEmoji(rune.Value)) sb.Append(' ');
            else sb.Append(rune.ToString());
        return Whitespace().Replace(sb.ToString(), " ").Trim();
    }

    /// <summary>
    /// The ranges cover the main pictograph blocks, transport symbols, the supplemental symbols,
    /// regional indicator letters and the miscellaneous symbols and dingbats block.
    /// </summary>
    internal static bool IsEmoji(int cp) =>
        cp is >= 0x1F300 and <= 0x1F64F
        or >= 0x1F680 and <= 0x1FAFF
        or >= 0x1F1E6 and <= 0x1F1FF
        or >= 0x2600 and <= 0x27BF;

    /// <summary>
    /// Closing marks, CJK brackets included, that count as an ending, so no full stop is added
    /// after them.
    /// </summary>
    private static bool EndsWithPunctuation(char c) => c is '!' or '"' or '\'' or ')' or ',' or '.' or ':'
        or ';' or '?' or ']' or '}' or '»' or '…' or '›' or '。' or '〉' or '》' or '」' or '』' or '】';

    /// <summary>
    /// Matches simple tags such as &lt;en&gt; or &lt;/en&gt;; only word characters are allowed, so
    /// a space or attribute stops the match.
    /// </summary>
    [GeneratedRegex("</?\\w+>")]
    private static partial Regex AnyTag();

    [GeneratedRegex("\\s+")]
    private static partial Regex Whitespace();
}
