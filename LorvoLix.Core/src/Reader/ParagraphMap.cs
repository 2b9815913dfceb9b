/*
 * Splits text at every '\n' into paragraphs, each carrying its start offset and a direction from
 * TextDirection.Base. It also converts between whole-document offsets and (paragraph, local
 * offset) pairs. The newline itself belongs to no paragraph, so paragraph i ends at its GlobalEnd
 * and paragraph i+1 starts one past it.
 */
using LorvoLix.Core.Support;

namespace LorvoLix.Core.Reader;

/// <summary>
/// Splits a document's text into paragraphs – one per line of text, so the document's own
/// line breaks stay line breaks and a speaker readout, an RTL line and an LTR line never
/// share one list row, one speech piece or one direction guess.
///
/// <para>
/// Every paragraph remembers where it starts in the document as a whole, so the reading
/// pane can hand its rows back to the middle of a paragraph by character offset instead of
/// starting again from its top.
/// </para>
/// </summary>
public sealed class ParagraphMap
{
    /// <summary>One paragraph: its text, where it starts in the document, and the text direction inferred for it.</summary>
    public sealed record Paragraph(string Text, int GlobalStart, TextDirectionKind Direction)
    {
        public int Length => Text.Length;
        public int GlobalEnd => GlobalStart + Text.Length;
    }

    ParagraphMap(IReadOnlyList<Paragraph> paragraphs, int textLength)
    {
        Paragraphs = paragraphs;
        TextLength = textLength;
    }

    public IReadOnlyList<Paragraph> Paragraphs { get; }

    /// <summary>The document's whole text length, i.e. one past its last character.</summary>
    public int TextLength { get; }

    public static ParagraphMap Create(string? text)
    {
        var input = text ?? string.Empty;
        var paragraphs = new List<Paragraph>();
        var start = 0;
        while (true)
        {
            // Every line becomes a paragraph, even an empty one: "a\n\nb" yields "a" at 0, "" at 2
            // and "b" at 3. Null or empty text yields one empty paragraph at 0, and a '\r' before
            // a newline stays in the body.
            var newline = input.IndexOf('\n', start);
            var body = newline < 0
                ? input[start..]
                : input[start..newline];
            paragraphs.Add(new Paragraph(body, start, TextDirection.Base(body)));
            if (newline < 0) break;
            start = newline + 1;
        }
        return new ParagraphMap(paragraphs, input.Length);
    }

    /// <summary>
    /// Resolves a global character offset to (paragraph index, local offset). An offset on
    /// the boundary between two paragraphs resolves to the *start* of the later one, so
    /// where the cursor reopens a document is always a well-defined place.
    /// </summary>
    public (int Paragraph, int LocalOffset) Locate(int globalOffset)
    {
        // Offsets past either end clamp to 0 or TextLength.
        var clamped = Math.Clamp(globalOffset, 0, TextLength);
        // Scanning back from the last paragraph returns the first whose start is at or before the
        // offset, so a boundary offset lands in the later paragraph. With "ab\ncd", offset 3 gives
        // (1, 0), and offset 2, the newline, gives (0, 2).
        for (var i = Paragraphs.Count - 1; i >= 0; i--)
        {
            var paragraph = Paragraphs[i];
            if (clamped >= paragraph.GlobalStart)
                return (i, Math.Min(clamped - paragraph.GlobalStart, paragraph.Length));
        }
        // Create always puts a paragraph at 0, so the loop returns before this line for any
        // clamped offset.
        return (0, 0);
    }

    /// <summary>The document's global offset for a paragraph-local one – the inverse of <see cref="Locate"/>.</summary>
    public int GlobalOffset(int paragraphIndex, int localOffset)
    {
        // Out-of-range indexes and offsets clamp instead of throwing, which works because Create
        // always leaves at least one paragraph. For example, GlobalOffset(5, 99) on "ab\ncd" gives
        // 3 + 2 = 5.
        var paragraph = Paragraphs[Math.Clamp(paragraphIndex, 0, Paragraphs.Count - 1)];
        return paragraph.GlobalStart + Math.Clamp(localOffset, 0, paragraph.Length);
    }
}
