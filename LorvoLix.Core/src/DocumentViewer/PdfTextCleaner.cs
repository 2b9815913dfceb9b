/*
 * Turns the classified pages of a PDF into the sections the listener hears, one per page. A page
 * without a usable text layer becomes a pending section for recognition. A text page is read line
 * by line into a TextMapBuilder: a page number standing alone at the top or bottom of the page is
 * left unspoken, and a word hyphenated across a line end is spoken whole. Everything kept maps
 * back to its place in the page text, so the highlight follows the speech.
 */
using LorvoLix.Core.Models;

namespace LorvoLix.Core.DocumentViewer;

/// <summary>
/// The speech text of PDF pages, mapped onto the text each page displays.
/// </summary>
public static class PdfTextCleaner
{
    /// <summary>
    /// One section per page in page order: pending where the page is null, the cleaned text
    /// where it has one. A text page with nothing left to speak gives no section.
    /// </summary>
    public static List<ReadableSection> Sections(IReadOnlyList<PdfPageText?> pages)
    {
        var sections = new List<ReadableSection>(pages.Count);
        for (var page = 0; page < pages.Count; page++)
        {
            if (pages[page] is not { } text)
            {
                sections.Add(ReadableSection.Pending(page));
                continue;
            }
            var (spoken, map) = Clean(text, page);
            if (!string.IsNullOrWhiteSpace(spoken))
                sections.Add(new ReadableSection(spoken, map, page));
        }
        return sections;
    }

    /// <summary>The page's speech text and its map onto the page text.</summary>
    public static (string Text, TextMap Map) Clean(PdfPageText page, int number)
    {
        var text = page.Text;
        // A page laid out by PdfPageBuilder lists its lines; otherwise each '\n' ends one.
        var lines = page.Lines.Count > 0
            ? page.Lines.Select(l => l.Range).ToList()
            : LinesOf(text);
        var first = 0;
        var last = lines.Count - 1;
        while (first <= last && IsPageNumber(Slice(text, lines[first]))) first++;
        while (last >= first && IsPageNumber(Slice(text, lines[last]))) last--;

        var builder = new TextMapBuilder();
        var joined = false;
        for (var i = first; i <= last; i++)
        {
            var line = lines[i];
            if (Slice(text, line).Trim().Length == 0) continue;
            // A line break between two kept lines is spoken as one; after a hyphen that joined
            // the word across the break, nothing is.
            if (!builder.IsEmpty && !joined)
            {
                if (line.Location > 0 && text[line.Location - 1] == '\n') builder.Append("\n", number, line.Location - 1);
                else builder.AppendSpokenOnly("\n");
            }
            joined = i < last && HyphenatedInto(text, line, lines[i + 1]);
            var length = joined ? line.Length - 1 : line.Length;
            builder.Append(text.Substring(line.Location, length), number, line.Location);
        }
        return (builder.Text, builder.Map);
    }

    /// <summary>A page number standing alone: 1 to 4 digits, perhaps between dashes.</summary>
    public static bool IsPageNumber(string line)
    {
        var core = line.Trim().Trim('-', '–', '—', ' ');
        return core.Length is > 0 and <= 4 && core.All(char.IsAsciiDigit);
    }

    /// <summary>
    /// Whether the line ends in a hyphen that splits a word the next line finishes: a letter
    /// before the hyphen and a lower-case letter opening the next line.
    /// </summary>
    static bool HyphenatedInto(string text, TextRange line, TextRange next)
    {
        if (line.Length < 2 || next.Length == 0) return false;
        var end = line.Location + line.Length - 1;
        return text[end] is '-' or '\u00AD' && char.IsLetter(text[end - 1])
            && char.IsLower(text[next.Location]);
    }

    static string Slice(string text, TextRange range) => text.Substring(range.Location, range.Length);

    static List<TextRange> LinesOf(string text)
    {
        var lines = new List<TextRange>();
        var start = 0;
        for (var i = 0; i <= text.Length; i++)
        {
            if (i < text.Length && text[i] != '\n') continue;
            lines.Add(new TextRange(start, i - start));
            start = i + 1;
        }
        return lines;
    }
}
