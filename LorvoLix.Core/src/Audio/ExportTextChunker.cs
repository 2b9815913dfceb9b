/*
 * Splits a book's text into chunks of at most a given length for speech. Units breaks the text
 * into paragraphs, splits paragraphs that are too long into sentences, splits sentences that are
 * too long into words, and slices words that are too long. Each unit carries the separator that
 * came before it. Chunk then packs the units greedily in order and closes a chunk whenever the
 * next unit would push it past the limit.
 */
namespace LorvoLix.Core.Audio;

using LorvoLix.Core.Reader;

/// <summary>
/// Splits export-ready text into utterance-sized chunks of a bounded length.
/// Sentence boundaries come from <see cref="ReadingSession.SentenceStarts"/> - the
/// same segmenter the in-app reader uses - while paragraph and word boundaries are
/// preferred over cutting text mid-run. Paragraphs are joined with a blank line and
/// sentences and words with a single space, so an exported book carries the same
/// words the reader shows.
/// </summary>
public static class ExportTextChunker
{
    /// <summary>
    /// Serves as the split key in Paragraphs and as the separator before each paragraph's first
    /// unit, so a chunk that spans two paragraphs joins them with exactly one blank line.
    /// </summary>
    private const string ParagraphBreak = "\n\n";

    /// <summary>
    /// Packs the units into chunks no longer than <paramref name="maxChars"/>, starting a
    /// new chunk whenever the next unit and its separator would not fit; a chunk never
    /// starts with a separator.
    /// </summary>
    public static IReadOnlyList<string> Chunk(string text, int maxChars)
    {
        if (maxChars <= 0) throw new ArgumentOutOfRangeException(nameof(maxChars));

        var chunks = new List<string>();
        if (string.IsNullOrWhiteSpace(text)) return chunks;

        var current = new System.Text.StringBuilder();
        foreach (var unit in Units(text, maxChars))
        {
            // The first unit in a chunk gets no separator, so a chunk never opens with a blank
            // line or a space.
            var separator = current.Length == 0 ? string.Empty : unit.SeparatorBefore;
            // Example with maxChars 10: after "Hello." (6 chars), the next sentence "World." needs
            // 6 + 1 + 6 = 13 chars, so "Hello." becomes a chunk and "World." starts a new one. No
            // unit is longer than maxChars, so a unit placed in an empty chunk always fits.
            if (current.Length > 0 && current.Length + separator.Length + unit.Text.Length > maxChars)
            {
                chunks.Add(current.ToString());
                current.Clear();
                separator = string.Empty;
            }

            current.Append(separator).Append(unit.Text);
        }

        if (current.Length > 0) chunks.Add(current.ToString());
        return chunks;
    }

    /// <summary>
    /// Sentences in reading order, each trimmed; sentences that are only whitespace
    /// are dropped.
    /// </summary>
    public static IReadOnlyList<string> Sentences(string text)
    {
        var sentences = new List<string>();
        if (string.IsNullOrWhiteSpace(text)) return sentences;

        // Each sentence runs from its start offset to the next start, or to the end of the text
        // for the last one. Trimming removes the whitespace between sentences.
        var starts = ReadingSession.SentenceStarts(text);
        for (var i = 0; i < starts.Count; i++)
        {
            var begin = starts[i];
            var end = i + 1 < starts.Count ? starts[i + 1] : text.Length;
            var sentence = text[begin..end].Trim();
            if (sentence.Length > 0) sentences.Add(sentence);
        }

        return sentences;
    }

    /// <summary>Paragraphs separated by a blank line, whitespace-only ones dropped.</summary>
    public static IReadOnlyList<string> Paragraphs(string text) =>
        text.Replace("\r\n", "\n").Replace('\r', '\n')
            .Split(ParagraphBreak, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(p => p.Length > 0)
            .ToList();

    /// <summary>
    /// The smallest pieces: paragraphs are whole while they fit, longer ones split at
    /// sentences, and a sentence longer than the limit splits at whitespace. A single
    /// whitespace-free run longer than the limit is sliced at <paramref name="maxChars"/>
    /// (a slice does not end on a high surrogate), which is the only way to honour the
    /// limit for a run with no break available. The recorded separator is the break
    /// written before the unit: paragraph spacing for a paragraph's first unit, a space
    /// for later sentences and words, nothing between the slices of one run.
    /// </summary>
    private static IEnumerable<Unit> Units(string text, int maxChars)
    {
        foreach (var paragraph in Paragraphs(text))
        {
            // A paragraph that fits is kept whole, even if it holds several sentences.
            if (paragraph.Length <= maxChars)
            {
                yield return new Unit(paragraph, ParagraphBreak);
                continue;
            }

            // Only the first unit this paragraph produces carries the paragraph break; every later
            // unit gets a space.
            var newParagraph = true;
            foreach (var sentence in SentencesOrWhole(paragraph))
            {
                if (sentence.Length <= maxChars)
                {
                    yield return new Unit(sentence, newParagraph ? ParagraphBreak : " ");
                    newParagraph = false;
                    continue;
                }

                // Splitting on default(char[]) breaks at any whitespace and drops the empty
                // entries, so words rejoin with single spaces.
                foreach (var word in sentence.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries))
                {
                    if (word.Length <= maxChars)
                    {
                        yield return new Unit(word, newParagraph ? ParagraphBreak : " ");
                        newParagraph = false;
                        continue;
                    }

                    var first = true;
                    foreach (var slice in Slices(word, maxChars))
                    {
                        // Only the first slice gets a separator; the later slices get none, so the
                        // run reads back unbroken.
                        yield return new Unit(slice, first ? newParagraph ? ParagraphBreak : " " : string.Empty);
                        first = false;
                        newParagraph = false;
                    }
                }
            }
        }
    }

    private static IEnumerable<string> SentencesOrWhole(string paragraph)
    {
        var sentences = Sentences(paragraph);
        // If the segmenter finds no non-blank sentence, the whole paragraph is passed on and is
        // then split at words.
        return sentences.Count > 0 ? sentences : [paragraph];
    }

    /// <summary>
    /// A run's characters split at <paramref name="maxChars"/>; a high surrogate that
    /// would be left last in a slice moves to the next one. The slices concatenate back
    /// to the whole run.
    /// </summary>
    private static IEnumerable<string> Slices(string word, int maxChars)
    {
        var index = 0;
        while (index < word.Length)
        {
            var length = Math.Min(maxChars, word.Length - index);
            // Example: a 25-char run with maxChars 10 gives slices of 10, 10 and 5. If the tenth
            // char were a high surrogate, the first slice would be 9 chars and the pair would open
            // the next slice. The length > 1 check keeps every slice non-empty, so the loop always
            // moves forward.
            if (length > 1 && char.IsHighSurrogate(word[index + length - 1])) length--;
            yield return word.Substring(index, length);
            index += length;
        }
    }

    private readonly record struct Unit(string Text, string SeparatorBefore);
}
