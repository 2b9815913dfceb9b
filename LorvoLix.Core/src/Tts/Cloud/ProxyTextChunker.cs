/*
 * Splits text into ordered chunks of at most maxChars characters, each tagged with its start
 * offset. ChunkWithRanges moves a start index forward, cutting at a sentence break, else the last
 * whitespace, else a hard limit. It then skips whitespace before the next chunk, and Chunk drops
 * the offsets.
 */
namespace LorvoLix.Core.Tts.Cloud;

public readonly record struct ProxyTextChunk(string Text, int Start);

public static class ProxyTextChunker
{
    public static IEnumerable<string> Chunk(string text, int maxChars)
    {
        return ChunkWithRanges(text, maxChars).Select(chunk => chunk.Text);
    }

    /// <summary>
    /// Being an iterator, this runs lazily, so the maxChars check throws only when enumeration
    /// begins.
    /// </summary>
    public static IEnumerable<ProxyTextChunk> ChunkWithRanges(string text,
        int maxChars,
        bool preferSentenceEnds = false)
    {
        if (maxChars <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxChars));
        }

        if (string.IsNullOrEmpty(text))
        {
            yield break;
        }

        if (text.Length <= maxChars)
        {
            yield return new ProxyTextChunk(text, 0);
            yield break;
        }

        var start = 0;
        while (start < text.Length)
        {
            if (text.Length - start <= maxChars)
            {
                yield return new ProxyTextChunk(text[start..], start);
                yield break;
            }

            var cut = preferSentenceEnds ? LastSentenceBreak(text, start, maxChars) : -1;
            // The cut is the whitespace index itself, so that character is left out: with "aaa
            // bbb" and maxChars 5, cut is 3, giving "aaa" at 0, then "bbb" at 4.
            for (var i = start + maxChars - 1; cut < 0 && i > start; i--)
            {
                if (char.IsWhiteSpace(text[i]))
                {
                    cut = i;
                    break;
                }
            }

            if (cut <= start)
            {
                cut = start + maxChars;
            }
            // Stepping back keeps a surrogate pair from being split across chunks.
            if (char.IsHighSurrogate(text[cut - 1]))
            {
                cut--;
            }

            var item = text[start..cut];
            if (item.Length > 0)
            {
                yield return new ProxyTextChunk(item, start);
            }
            start = cut;
            while (start < text.Length && char.IsWhiteSpace(text[start]))
            {
                start++;
            }
        }
    }

    private static int LastSentenceBreak(string text, int index, int maxChars)
    {
        // Only the back half of the window is searched, so a sentence cut leaves a chunk longer
        // than half maxChars; with index 0 and maxChars 10, boundaries 9 down to 6 are tried.
        var lowest = index + maxChars / 2;
        var highest = index + maxChars - 1;
        for (var boundary = highest; boundary > lowest; boundary--)
        {
            if (!char.IsWhiteSpace(text[boundary]))
            {
                continue;
            }
            if (text[boundary] == '\n')
            {
                return boundary;
            }

            var punctuation = boundary - 1;
            // Closing quotes and brackets are skipped, so a period followed by a quote still ends
            // a sentence.
            while (punctuation > index && text[punctuation] is '"' or '\'' or ')' or ']' or
                '»' or '’' or '”')
            {
                punctuation--;
            }
            if (text[punctuation] is '.' or '!' or '?' or '׃' or '؟' or '…')
            {
                return boundary;
            }
        }

        return -1;
    }
}
