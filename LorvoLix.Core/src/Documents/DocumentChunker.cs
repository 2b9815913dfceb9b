/*
 * Normalize reduces raw text to single-spaced lines with one empty line between paragraphs, and
 * Chunk splits at exactly that "\n\n" separator. Chunk packs whole paragraphs up to the target and
 * breaks paragraphs longer than twice the target into sentence groups through SplitLongParagraph
 * and SplitIntoSentences. Anything still over twice the target goes to HardSplit, which cuts at
 * spaces, or at a fixed length for one oversized word.
 */
namespace LorvoLix.Core.Documents;

// Turns an imported document into the chunks a read-along can follow, and cleans the
// mess that PDFs in particular arrive with.
public static class DocumentChunker
{
    public const int DefaultTargetChars = 2200;

    // Collapses whitespace inside each line; any run of blank lines becomes a single
    // paragraph break.
    public static string Normalize(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return string.Empty;

        // CRLF is replaced before a lone CR so Windows line ends don't become blank lines;
        // no-break spaces become spaces so they collapse.
        var text = raw.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\u00A0', ' ').Replace("\0", string.Empty);
        var lines = new List<string>();
        var blankRun = 0;
        foreach (var rawLine in text.Split('\n'))
        {
            // "  a\t b " becomes "a b", and a line of only whitespace becomes empty.
            var line = string.Join(" ", rawLine.Replace('\t', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries));
            if (line.Length == 0)
            {
                blankRun++;
                continue;
            }
            // An empty line is emitted only between two text lines, so blank runs at the start or
            // end vanish and "a\n\n\n\nb" becomes "a\n\nb".
            if (lines.Count > 0 && blankRun > 0) lines.Add(string.Empty);
            blankRun = 0;
            lines.Add(line);
        }
        return string.Join("\n", lines).Trim();
    }

    public static IReadOnlyList<string> Chunk(string? text, int targetChars = DefaultTargetChars)
    {
        var trimmed = (text ?? string.Empty).Trim();
        if (trimmed.Length == 0) return [];
        // Text that fits in the target stays one chunk, even if it has several paragraphs.
        if (targetChars < 1) targetChars = DefaultTargetChars;
        if (trimmed.Length <= targetChars) return [trimmed];

        // Paragraphs are packed together up to the target; a paragraph far longer
        // than the target is first broken at sentence ends.
        var chunks = new List<string>();
        var current = string.Empty;
        foreach (var paragraph in trimmed.Split("\n\n").Select(p => p.Trim()).Where(p => p.Length > 0))
        {
            // With the default of 2200, a 4000-character paragraph stays whole and a
            // 4500-character one is split into sentence groups.
            IReadOnlyList<string> pieces = paragraph.Length <= targetChars * 2
                ? new[] { paragraph }
                : SplitLongParagraph(paragraph, targetChars);
            foreach (var piece in pieces)
            {
                if (current.Length == 0)
                    current = piece;
                else if (current.Length + piece.Length + 2 <= targetChars)
                    current = current + "\n\n" + piece;
                else
                {
                    chunks.Add(current);
                    current = piece;
                }
            }
        }
        if (current.Length > 0) chunks.Add(current);
        if (chunks.Count == 0) chunks.Add(trimmed);

        // No chunk may exceed twice the target, whatever its sentences look like.
        var max = targetChars * 2;
        var bounded = new List<string>(chunks.Count);
        foreach (var chunk in chunks)
        {
            // Only a single sentence over twice the target, or a long paragraph with no sentence
            // end followed by whitespace, can exceed max here.
            if (chunk.Length <= max) bounded.Add(chunk);
            else bounded.AddRange(HardSplit(chunk, max));
        }
        return bounded;
    }

    static List<string> HardSplit(string text, int max)
    {
        var pieces = new List<string>();
        var current = string.Empty;
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (word.Length > max)
            {
                if (current.Length > 0)
                {
                    pieces.Add(current);
                    current = string.Empty;
                }
                var start = 0;
                // An oversized word is cut into slices of max characters: with a max of 4400, a
                // 10000-character word gives 4400, 4400 and 1200. A slice ending on a high
                // surrogate is shortened by one.
                while (start < word.Length)
                {
                    var length = Math.Min(max, word.Length - start);
                    // Never cut a surrogate pair in half.
                    if (start + length < word.Length && char.IsHighSurrogate(word[start + length - 1]))
                        length--;
                    pieces.Add(word.Substring(start, length));
                    start += length;
                }
            }
            else if (current.Length == 0)
                current = word;
            else if (current.Length + 1 + word.Length <= max)
                current = current + " " + word;
            else
            {
                pieces.Add(current);
                current = word;
            }
        }
        if (current.Length > 0) pieces.Add(current);
        return pieces.Count > 0 ? pieces : [text];
    }

    static IReadOnlyList<string> SplitLongParagraph(string paragraph, int targetChars)
    {
        var sentences = SplitIntoSentences(paragraph);
        if (sentences.Count == 0) return [paragraph];

        var pieces = new List<string>();
        var current = string.Empty;
        foreach (var sentence in sentences)
        {
            if (current.Length == 0)
                current = sentence;
            else if (current.Length + sentence.Length + 1 <= targetChars)
                current = current + " " + sentence;
            else
            {
                pieces.Add(current);
                current = sentence;
            }
        }
        if (current.Length > 0) pieces.Add(current);
        return pieces;
    }

    public static IReadOnlyList<string> SplitIntoSentences(string? paragraph)
    {
        var text = paragraph ?? string.Empty;
        var sentences = new List<string>();
        var start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (!IsSentenceTerminator(text[i])) continue;

            var end = i + 1;
            // Trailing terminators and closing marks stay with their sentence, so 'He said "Stop!"
            // Then' splits after the closing quote.
            while (end < text.Length && (IsSentenceTerminator(text[end]) || IsClosingMark(text[end])))
                end++;
            // A terminator not followed by whitespace ("3.14", "e.g.x") ends nothing.
            if (end < text.Length && !char.IsWhiteSpace(text[end]))
            {
                // i skips past the consumed run so its terminators are not examined again; the end
                // of the text also closes a sentence.
                i = end - 1;
                continue;
            }
            var sentence = text[start..end].Trim();
            if (sentence.Length > 0) sentences.Add(sentence);
            start = end;
            i = end - 1;
        }
        var rest = text[start..].Trim();
        if (rest.Length > 0) sentences.Add(rest);
        return sentences;
    }

    /// <summary>
    /// Besides Latin punctuation, this accepts the ellipsis, the Hebrew sof pasuq, the Arabic
    /// question mark and the Arabic full stop.
    /// </summary>
    static bool IsSentenceTerminator(char c) =>
        c is '.' or '!' or '?' or '…' or '\u05C3' or '\u061F' or '\u06D4';

    static bool IsClosingMark(char c) =>
        c is '"' or '\'' or ')' or ']' or '}' or '‘' or '’' or '“' or '”' or '»' or '›';
}
