/*
 * Turns text into trimmed source ranges, in text order, that each fit a character budget. Split
 * chains three lazy stages: Blocks groups lines into paragraphs or list items, Sentences cuts
 * blocks after terminators, and Limit breaks up sentences still over budget. Pieces without a
 * letter or digit, such as '***', are dropped.
 */
namespace LorvoLix.Core.Tts.Local.Text;

/// <summary>
/// Language-neutral sentence planning for local speech synthesis.
/// It keeps pieces within a character budget while preferring clause
/// and word boundaries when a sentence is too long.
/// </summary>
public static class SentenceSplitter
{
    /// <summary>
    /// Sentence terminators, including Hebrew's sof pasuq.
    /// </summary>
    private const string Terminators = ".!?…׃";

    private const string Closers = "\"'”’)]}»״׳";
    /// <summary>
    /// These count only at a line's start and before a space or tab, so '- item' opens a new block.
    /// </summary>
    private const string Bullets = "•◦▪▫●○■□‣⁃∙·-–—*+>";

    public static IReadOnlyList<SourceSpan> Split(string text, int maxCharacters = 300)
    {
        // With at least 20, even a hard cut at limit - 1 lands after start, so Limit always
        // advances.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxCharacters, 20);
        var spans = new List<SourceSpan>();
        foreach (var block in Blocks(text))
            foreach (var sentence in Sentences(text, block))
                foreach (var piece in Limit(text, sentence, maxCharacters))
                {
                    // Pieces cut at a plain space or at a hard limit can still end in whitespace.
                    if (Trim(text, piece) is not { } trimmed) continue;
                    if (HasLetterOrDigit(text, trimmed)) spans.Add(trimmed);
                }
        return spans;
    }

    /// <summary>
    /// A blank line or a list-marker line closes the open block, and a bullet line opens a new one
    /// that starts after its marker. A line whose last visible character is a terminator also
    /// closes its block. Other lines merge with the next, inner newlines included.
    /// </summary>
    private static IEnumerable<SourceSpan> Blocks(string text)
    {
        var blockStart = -1;
        var blockEnd = 0;

        // Using <= visits the empty line after a trailing '\n' as blank; empty text is one blank
        // line and yields nothing.
        for (var lineStart = 0; lineStart <= text.Length;)
        {
            var newline = text.IndexOf('\n', lineStart);
            var lineEnd = newline < 0 ? text.Length : newline;
            var line = new SourceSpan(lineStart, lineEnd - lineStart);
            var contentStart = SkipSpace(text, lineStart, lineEnd);
            var blank = contentStart >= lineEnd;
            var bulletEnd = blank ? -1 : BulletEnd(text, contentStart, lineEnd);

            if (blank || bulletEnd >= 0)
            {
                if (blockStart >= 0)
                    yield return new SourceSpan(blockStart, blockEnd - blockStart);
                blockStart = -1;
            }
            if (!blank)
            {
                if (blockStart < 0)
                    blockStart = bulletEnd >= 0 ? bulletEnd : contentStart;
                blockEnd = line.End;
                // A line ending in a terminator closes its block.
                if (EndsSentence(text, lineStart, lineEnd))
                {
                    yield return new SourceSpan(blockStart, blockEnd - blockStart);
                    blockStart = -1;
                }
            }

            if (newline < 0) break;
            lineStart = newline + 1;
        }
        if (blockStart >= 0)
            yield return new SourceSpan(blockStart, blockEnd - blockStart);
    }

    /// <summary>
    /// Splits after each run of terminators and closers, e.g. after the quote in 'Really?!” Yes.'.
    /// A run followed by a non-space, or a lone '.' after an abbreviation or initial, is not a
    /// split. Text after the last split is yielded whole.
    /// </summary>
    private static IEnumerable<SourceSpan> Sentences(string text, SourceSpan block)
    {
        var sentenceStart = block.Start;
        for (var i = block.Start; i < block.End; i++)
        {
            if (Terminators.IndexOf(text[i]) < 0) continue;
            var end = i + 1;
            while (end < block.End
                   && (Terminators.IndexOf(text[end]) >= 0 || Closers.IndexOf(text[end]) >= 0))
                end++;
            if ((end < block.End && !char.IsWhiteSpace(text[end]))
                || (text[i] == '.' && end == i + 1 && IsAbbreviation(text, block.Start, i)))
            {
                // `92.5`, decimal points and `Dr.` belong to one phrase.
                i = end - 1;
                continue;
            }
            yield return new SourceSpan(sentenceStart, end - sentenceStart);
            sentenceStart = end;
            i = end - 1;
        }
        if (sentenceStart < block.End)
            yield return new SourceSpan(sentenceStart, block.End - sentenceStart);
    }

    /// <summary>
    /// Prefers a space right after a clause mark, then any space, and otherwise cuts hard. E.g.
    /// with max 20 and no space 11 to 19 characters after start, the piece is exactly 20
    /// characters, or 19 if 20 would split a surrogate pair.
    /// </summary>
    private static IEnumerable<SourceSpan> Limit(
        string text,
        SourceSpan sentence,
        int max)
    {
        var start = sentence.Start;
        while (Trim(text, new SourceSpan(start, sentence.End - start)) is { } rest)
        {
            start = rest.Start;
            if (rest.Length <= max)
            {
                yield return rest;
                yield break;
            }
            var limit = start + max;
            var cut = LastBoundary(text, start, limit, ",;:–—", afterMark: true)
                      ?? LastBoundary(text, start, limit, null, afterMark: false)
                      ?? (char.IsLowSurrogate(text[limit]) ? limit - 1 : limit);
            yield return new SourceSpan(start, cut - start);
            start = cut;
        }
    }

    /// <summary>
    /// Scans down from limit - 1 to just above the window's midpoint, e.g. 299 down to 151 for
    /// start 0 and limit 300. It returns the first whitespace found, which must follow a mark when
    /// afterMark is set.
    /// </summary>
    private static int? LastBoundary(
        string text,
        int start,
        int limit,
        string? marks,
        bool afterMark)
    {
        for (var i = limit - 1; i > start + (limit - start) / 2; i--)
        {
            if (!char.IsWhiteSpace(text[i])) continue;
            if (!afterMark || marks!.IndexOf(text[i - 1]) >= 0)
                return i;
        }
        return null;
    }

    /// <summary>
    /// Returns where a list item's text begins, or -1. A marker is a Bullets symbol, or one to
    /// three ASCII digits or one Hebrew letter followed by ')' or '.', then a space or tab: '12.
    /// Item' counts, while '1.5 kg' and '2024. ' do not.
    /// </summary>
    private static int BulletEnd(string text, int at, int lineEnd)
    {
        if (Bullets.IndexOf(text[at]) >= 0
            && at + 1 < lineEnd
            && text[at + 1] is '\t' or ' ')
        {
            return SkipSpace(text, at + 1, lineEnd);
        }

        var i = at;
        while (i < lineEnd && i - at < 3 && char.IsAsciiDigit(text[i])) i++;
        if (i == at && i < lineEnd && text[i] is >= 'א' and <= 'ת')
        {
            i++;
        }
        if (i == at || i + 1 >= lineEnd || text[i] is not (')' or '.') || text[i + 1] is not ('\t' or ' '))
            return -1;
        return SkipSpace(text, i + 1, lineEnd);
    }

    private static bool EndsSentence(string text, int lineStart, int lineEnd)
    {
        var end = lineEnd - 1;
        while (end >= lineStart && char.IsWhiteSpace(text[end])) end--;
        while (end >= lineStart && Closers.IndexOf(text[end]) >= 0) end--;
        return end >= lineStart && Terminators.IndexOf(text[end]) >= 0;
    }

    /// <summary>
    /// Takes the letters and dots before the dot, e.g. 'e.g' or 'Dr'. A last part of one letter
    /// counts as an initial in any script.
    /// </summary>
    private static bool IsAbbreviation(string text, int blockStart, int dot)
    {
        var token = dot;
        while (token > blockStart && (char.IsLetter(text[token - 1]) || text[token - 1] == '.'))
            token--;
        var word = text[token..dot];
        if (word.Length == 0) return false;
        var last = word[(word.LastIndexOf('.') + 1)..];
        // Initial in a name: `J.K.`
        if (last.Length == 1 && char.IsLetter(last[0])) return true;
        return LatinAbbreviations.Contains(word);
    }

    private static int SkipSpace(string text, int i, int end)
    {
        while (i < end && char.IsWhiteSpace(text[i])) i++;
        return i;
    }

    private static SourceSpan? Trim(string text, SourceSpan span)
    {
        var start = span.Start;
        var end = span.End;
        while (start < end && char.IsWhiteSpace(text[start])) start++;
        while (end > start && char.IsWhiteSpace(text[end - 1])) end--;
        return end <= start ? null : new SourceSpan(start, end - start);
    }

    private static bool HasLetterOrDigit(string text, SourceSpan span)
    {
        for (var i = span.Start; i < span.End; i++)
            if (char.IsLetterOrDigit(text[i])) return true;
        return false;
    }

    private static readonly HashSet<string> LatinAbbreviations = new(StringComparer.OrdinalIgnoreCase)
    {
        "mr", "mrs", "ms", "dr", "prof", "sr", "jr", "st",
        "vs", "etc", "inc", "ltd", "co", "corp", "no", "e.g",
        "i.e", "ave", "blvd", "fig", "vol", "p", "pp",
    };
}
