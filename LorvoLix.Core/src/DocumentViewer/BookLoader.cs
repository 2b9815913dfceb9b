/*
 * Loads an EPUB as one continuous book. It finds the package document through container.xml and
 * walks its reading order, reading each XHTML file into a flow and splitting that flow into
 * sections. Every file's sections go into one list. Each flow's position in flows is the bundle
 * number its sections carry. firstOfChapter records where each chapter's sections start, and a
 * heading-derived title adds an outline item pointing at that same start.
 */
using LorvoLix.Core.Documents;

namespace LorvoLix.Core.DocumentViewer;

/// <summary>Every reading-order section joined into one continuous book, mapped back to the source documents.</summary>
public static class BookLoader
{
    public static ReadableDocument Load(string path)
    {
        var name = Path.GetFileName(path);
        using var archive = ZipDocumentArchive.Open(path);
        var rootPath = EpubDocumentExtractor.RootFilePath(archive.ReadText("META-INF/container.xml"));
        var opfXml = rootPath is null ? string.Empty : archive.ReadText(rootPath) ?? string.Empty;
        if (opfXml.Length == 0)
            throw DocumentImportException.Unreadable(name);
        var spec = EpubDocumentExtractor.ParseOpf(opfXml);
        // rootPath is not null here, since an empty opfXml has already thrown. Reading-order hrefs
        // resolve against the package's folder: "OEBPS/content.opf" gives "OEBPS", and a
        // root-level file gives an empty string.
        var slash = rootPath!.LastIndexOf('/');
        var directory = slash < 0 ? string.Empty : rootPath[..slash];

        var flows = new List<FlowText>();
        var sections = new List<ReadableSection>();
        var outline = new List<OutlineItem>();
        var firstOfChapter = new List<int>();
        foreach (var href in spec.ReadingOrderHrefs)
        {
            var xhtml = archive.ReadText(EpubDocumentExtractor.Resolve(href, directory));
            if (xhtml is null) continue;
            var flow = HtmlFlowReader.Read(xhtml);
            // The index this flow is about to take in flows, so sections point back to their own
            // flow.
            var bundle = flows.Count;
            flows.Add(flow);
            var (items, _) = TextDocumentLoader.Sections(flow.Text, bundle);
            // The flow stays in flows even without sections, which keeps bundle numbers equal to
            // flow indexes.
            if (items.Count == 0) continue;
            firstOfChapter.Add(sections.Count);
            if (ChapterTitle(flow) is { } heading)
                outline.Add(new OutlineItem(heading, 0, sections.Count, 0));
            sections.AddRange(items);
        }
        // Only a book with no readable reading-order file fails; files that all yield no sections
        // still load as an empty book.
        if (flows.Count == 0)
            throw DocumentImportException.Unreadable(name);
        var title = DocumentText.NonBlank(spec.Title) ?? Path.GetFileNameWithoutExtension(path);
        return new ReadableDocument(path, title, ReadableKind.Book, sections, flows, null, outline, firstOfChapter);
    }

    /// <remarks>
    /// The leading headings of a chapter, followed by the tight blocks after them, ending at the first block
    /// that is not tight. Truncated to 120 characters.
    /// </remarks>
    private static string? ChapterTitle(FlowText flow)
    {
        var parts = new List<string>();
        foreach (var block in flow.Blocks)
        {
            // Only headings at level 3 or above start or extend the title; blocks before the first
            // such heading are skipped, and later headings and tight blocks are appended.
            if (block.Kind == FlowBlockKind.Heading && block.HeadingLevel <= 3 && block.Text.Trim().Length > 0)
                parts.Add(block.Text.Trim());
            else if (parts.Count > 0 && !block.Tight)
                break;
            else if (parts.Count > 0)
                parts.Add(block.Text.Trim());
        }
        // Tight blocks whose trimmed text is empty were added above and are dropped here.
        var joined = string.Join(" ", parts.Where(p => p.Length > 0));
        return joined.Length == 0 ? null :
            joined.Length <= 120 ? joined : joined[..120];
    }
}
