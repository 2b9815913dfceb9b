/*
 * Splits a text into ranges of about target characters. Ranges walks the line ends from
 * ParagraphEnds and closes a section at the last line end before it would pass target. A single
 * line longer than twice target goes to SentenceCuts, which cuts it with the same rule at the ends
 * found by SentenceEnds. Whitespace-only sections are removed at the end, so the ranges never
 * overlap but may leave gaps.
 */
using LorvoLix.Core.Models;

namespace LorvoLix.Core.DocumentViewer;

/// <summary>
/// A plain text file read as sections the reader can move between: cut at
/// line ends, and at sentence ends where a paragraph runs long, so skip
/// respects the speech.
/// </summary>
public static class TextSections
{
    public static IReadOnlyList<TextRange> Ranges(string text, int target = 2200)
    {
        List<TextRange> sections = new();
        int start = 0;
        int last = 0;
        foreach (int next in ParagraphEnds(text))
        {
            // A line end that would push the section past target closes it at the previous line
            // end, but only if the section already holds a line, so a long line is never split
            // here.
            if (next - start > target && last > start)
            {
                sections.Add(new TextRange(start, last - start));
                start = last;
            }
            last = next;
            // A section over twice target (4400 by default) can only be one line, since the check
            // above would otherwise have closed it; such a line is cut at sentence ends instead.
            if (last - start > target * 2)
            {
                sections.AddRange(SentenceCuts(text, start, last, target));
                start = last;
            }
        }
        if (last > start)
            sections.Add(new TextRange(start, last - start));
        // Sections holding nothing but whitespace are dropped.
        return sections.Where(r => !string.IsNullOrWhiteSpace(text.Substring(r.Location, r.Length))).ToList();
    }

    static IEnumerable<int> ParagraphEnds(string text)
    {
        // Yields the index just past each newline, plus the text length when the last line has no
        // newline; an empty text yields nothing, so Ranges returns no sections.
        int end;
        for (int at = 0; at < text.Length; at = end)
        {
            int line = text.IndexOf('\n', at);
            end = line < 0 ? text.Length : line + 1;
            yield return end;
        }
    }

    static IEnumerable<TextRange> SentenceCuts(string text, int from, int to, int target)
    {
        List<TextRange> cuts = new();
        int piece = from;
        int previous = from;
        foreach (int end in SentenceEnds(text, from, to))
        {
            // As with lines, a piece closes at the previous sentence end once the next one would
            // take it past target.
            if (end - piece > target && previous > piece)
            {
                cuts.Add(new TextRange(piece, previous - piece));
                piece = previous;
            }
            previous = end;
        }
        // The tail up to the range end is always kept, however short.
        if (to > piece)
            cuts.Add(new TextRange(piece, to - piece));
        return cuts;
    }

    /// <summary>
    /// A sentence ending: . ! ? or …, then any closing quotes and brackets,
    /// then whitespace (or the end of the range).
    /// </summary>
    static IEnumerable<int> SentenceEnds(string text, int from, int to)
    {
        for (int at = from; at < to; at++)
        {
            if (text[at] is '.' or '!' or '?' or '…')
            {
                int end = at + 1;
                // Closing quotes and brackets, including the Hebrew geresh and gershayim, stay
                // with the sentence they close.
                while (end < to && text[end] is '"' or ')' or '׳' or '״' or '’' or '”')
                    end++;
                if (end >= to || char.IsWhiteSpace(text[end]))
                {
                    // The whitespace after a sentence is taken into it, so the next piece starts
                    // at a word.
                    while (end < to && char.IsWhiteSpace(text[end]))
                        end++;
                    yield return end;
                    at = end - 1;
                }
            }
        }
        // The range end is always yielded last, so SentenceCuts also sees the final stretch.
        yield return to;
    }
}
