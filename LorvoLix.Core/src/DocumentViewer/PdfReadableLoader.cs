/*
 * Turns a PDF into a readable document in one pass: each page's glyphs become a layout page, the
 * pages are classified as usable text or null, and the results are grouped into sections, with
 * long ones split. A provisional document maps each outline entry's page to a section, and the
 * final document adds that outline. LoadImage returns a one-page placeholder with a single pending
 * section.
 */
using LorvoLix.Core.Documents;
using LorvoLix.Core.Models;

namespace LorvoLix.Core.DocumentViewer;

/// <summary>Makes an imported PDF readable: classifies its pages as digital or scanned from one
/// extraction pass, splits oversized sections, and pairs the outline with the loaded sections.</summary>
public static class PdfReadableLoader
{
    /// <summary>
    /// A page needs at least this many letters to count as a text page.
    /// </summary>
    public const int MinimumLetters = 12;
    const double PartSize = 4400;

    /// <summary>Classifies the extracted pages. A page with enough letters keeps its text unless it is
    /// reversed Hebrew. A page without enough letters keeps its text unless the document counts as
    /// scanned. Every other page yields null.</summary>
    public static IReadOnlyList<PdfPageText?> Classify(IReadOnlyList<PdfLayoutPage> pages)
    {
        var hasText = pages.Select(p => p.Text.Count(char.IsLetter) >= MinimumLetters).ToList();
        // For example, with 10 pages, 2 text pages give 2 < 3 and the document counts as scanned,
        // while 3 text pages do not.
        var scanned = pages.Count == 0 || hasText.Count(t => t) < pages.Count * ScannedShare;
        return pages.Select((page, index) =>
        {
            var extracted = new PdfPageText(page.Text, page.Lines);
            // A text page whose text is reversed Hebrew yields null.
            if (hasText[index]) return ReversedHebrew.IsReversed(page.Text) ? null : extracted;
            // A sparse page keeps its text only when the document as a whole is not scanned.
            return scanned ? null : extracted;
        }).ToList();
    }

    public const double ScannedShare = 0.30;

    /// <summary>Loads a PDF at once: page text, the PDF layout, the outline paired with its section,
    /// and the title.</summary>
    public static ReadableDocument Load(string path, IPdfGlyphSource? source = null,
        Action<int, int>? progress = null, CancellationToken ct = default)
    {
        var pages = new List<PdfLayoutPage>();
        var (title, rawOutline) = (source ?? PdfLayoutReader.Shared).ReadPages(path, (index, count, page) =>
        {
            // Pages are added in callback order, so list positions are assumed to match outline
            // page indexes.
            pages.Add(PdfPageBuilder.Build(page.Width, page.Height, page.Glyphs));
            progress?.Invoke(index + 1, count);
        }, ct);
        var sections = SplitOversized(PdfTextCleaner.Sections(Classify(pages)));
        // A blank title falls back to the file name without its extension.
        var name = title.NonBlank() ?? Path.GetFileNameWithoutExtension(path);
        // The outline is paired against a provisional document built from the fresh sections.
        var draft = new ReadableDocument(path, name, ReadableKind.Pdf, sections, null,
            new PdfLayout(path, pages), null);
        // Entries pointing past the loaded pages are dropped before their sections are looked up.
        var outline = rawOutline.Where(b => b.Page < pages.Count)
            .Select(b => new OutlineItem(b.Title, b.Level, draft.SectionForPage(b.Page), 0)).ToList();
        return new ReadableDocument(path, name, ReadableKind.Pdf, draft.Sections, null, draft.Pdf, outline);
    }

    /// <summary>Splits sections longer than 4400 characters into text ranges; sections awaiting
    /// recognition stay whole.</summary>
    public static List<ReadableSection> SplitOversized(List<ReadableSection> sections)
    {
        var parts = new List<ReadableSection>(sections.Count);
        foreach (var s in sections)
        {
            // Sections of 4400 characters or fewer, and pending sections, pass through unchanged.
            if (s.NeedsRecognition || s.Text.Length <= PartSize) { parts.Add(s); continue; }
            // The text and the map are sliced over the same range so they stay aligned, and each
            // piece takes the first page of its slice, or the section's page if that is missing.
            foreach (var r in TextSections.Ranges(s.Text, 2200))
                parts.Add(new ReadableSection(s.Text[r.Location..(r.Location + r.Length)],
                    s.Map.Slice(r.Location, r.Length), s.Map.Slice(r.Location, r.Length).FirstPage ?? s.Page));
        }
        return parts;
    }

    /// <summary>Placeholder PDF document: one pending section and one blank page of the given size.</summary>
    public static ReadableDocument LoadImage(string path, double width, double height) => new(
        path, Path.GetFileNameWithoutExtension(path), ReadableKind.Pdf,
        [ReadableSection.Pending(0)], null, new PdfLayout(path, [PdfLayoutPage.Blank(width, height)], true));
}
