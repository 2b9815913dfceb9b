/*
 * Reads a document file into flow text and builds the viewer's reading model from it. Read checks
 * the extension and the file size, picks a reader by extension (a .doc is identified by its
 * content instead), and turns parser failures into a single unreadable-file error. FromFlow cuts
 * the text into search sections of about 2200 characters and attaches each heading to the section
 * that contains it. When the text is longer than the part size, it also splits the flow into parts
 * at section starts that begin a block, never inside a table, and rebases each section's offsets
 * onto its part.
 */
using System.IO.Compression;
using System.Text;
using System.Xml;
using LorvoLix.Core.Documents;
using LorvoLix.Core.Models;

namespace LorvoLix.Core.DocumentViewer;

/// <summary>
/// Turns a text-bearing document into a ReadableDocument for the viewer:
/// formatted flow text with search sections, an outline and, for a long
/// document, bounded parts.
/// </summary>
public static class TextDocumentLoader
{
    /// <summary>Refuse binary blobs wearing a document suffix.</summary>
    const long MaxBytes = 64L * 1024 * 1024;

    /// <summary>
    /// The part size above which a document is split into several parts, so
    /// the viewer lays out a bounded amount of text at a time.
    /// </summary>
    public const int PartChars = 25_000;

    /// <summary>
    /// Lower-case extensions without a dot. CanLoad lower-cases its argument before comparing.
    /// </summary>
    public static readonly IReadOnlyList<string> Extensions =
        ["docx", "doc", "rtf", "odt", "txt", "text", "md", "markdown", "html", "htm"];

    public static bool CanLoad(string extension) => Extensions.Contains(extension.ToLowerInvariant());

    /// <summary>
    /// A word-processing document decoded into the viewer's reading format,
    /// titled after its file name.
    /// </summary>
    public static ReadableDocument Load(string path)
    {
        FlowText flow = Read(path);
        string title = Path.GetFileNameWithoutExtension(path);
        return FromFlow(path, title, flow);
    }

    /// <summary>
    /// Sections, outline and the part split come from the flow text the
    /// viewer lays out. Whitespace-only sections are left out.
    /// </summary>
    public static ReadableDocument FromFlow(string path, string title, FlowText flow)
        => FromFlow(path, title, flow, PartChars);

    /// <summary>
    /// The same with a chosen part size.
    /// </summary>
    public static ReadableDocument FromFlow(string path, string title, FlowText flow, int partChars)
    {
        // Sections and ranges are parallel lists that share indices, and every range is an offset
        // into the whole text on page 0.
        var (sections, ranges) = Sections(flow.Text, 0);
        var outline = new List<OutlineItem>();
        foreach (var (heading, level, offset) in flow.Headings())
        {
            // A heading belongs to the last section starting at or before it, and its offset is
            // stored relative to that section. A heading before every kept section is left out.
            int index = ranges.FindLastIndex(range => range.Location <= offset);
            if (index >= 0)
                outline.Add(new(heading, level, index, Math.Max(0, offset - ranges[index].Location)));
        }
        // InParts keeps the section count and order, so the outline's section indices stay valid.
        var (parts, spread) = InParts(flow, sections, ranges, partChars);
        return new(path, title, ReadableKind.Text, spread, parts, outline: outline);
    }

    /// <summary>
    /// A small document stays one part and one set of sections. A larger one
    /// is split at section starts that begin a block into parts of at least
    /// the part size, and each section is mapped into its part with offsets
    /// relative to the part's start.
    /// </summary>
    static (IReadOnlyList<FlowText> Parts, List<ReadableSection> Sections) InParts(
        FlowText flow, List<ReadableSection> sections, List<TextRange> ranges, int partChars)
    {
        // Text no longer than one part, or fewer than two sections, stays whole with its sections
        // unchanged.
        if (flow.Text.Length <= partChars || ranges.Count < 2)
            return ([flow], sections);
        // Part boundaries only between sections, so each part's offsets begin
        // at zero and keep matching its range.
        var boundaries = new List<int> { 0 };
        // Character offset where each part starts, kept parallel to the block indices in
        // boundaries.
        var starts = new List<int> { 0 };
        for (int index = 1; index < ranges.Count; index++)
        {
            int offset = ranges[index].Location;
            // A part must reach the part size before it can end. With 25000 and a part starting at
            // 0, a section at 24000 is passed over and one at 26200 is considered.
            if (offset - starts[^1] < partChars) continue;
            int block = flow.BlockAt(offset);
            // The cut must fall exactly at a block start and after the previous boundary. That
            // keeps block at 1 or more, so block - 1 below is always valid.
            if (block <= boundaries[^1] || flow.BlockStarts[block] != offset) continue;
            // A table never continues into the next part.
            if (flow.Blocks[block].Cell is { } here
                && flow.Blocks[block - 1].Cell is { } before && before.Table == here.Table)
                continue;
            boundaries.Add(block);
            starts.Add(offset);
        }
        // If no section qualified as a cut, the document stays one part.
        if (boundaries.Count == 1) return ([flow], sections);
        var parts = flow.Parts(boundaries);
        var spread = new List<ReadableSection>(sections.Count);
        int page = 0;
        for (int index = 0; index < sections.Count; index++)
        {
            int offset = ranges[index].Location;
            while (page + 1 < starts.Count && starts[page + 1] <= offset) page++;
            spread.Add(sections[index] with
            {
                Map = TextMap.Identity(ranges[index].Length, page, offset - starts[page]),
                Page = page,
            });
        }
        return (parts, spread);
    }

    /// <summary>
    /// One document's search sections and the text range of each, carrying
    /// the map from section text back to the page text.
    /// </summary>
    public static (List<ReadableSection> Sections, List<TextRange> Ranges) Sections(string text, int page)
    {
        var sections = new List<ReadableSection>();
        var ranges = new List<TextRange>();
        // Sections of about 2200 characters.
        foreach (TextRange range in TextSections.Ranges(text, 2200))
        {
            // The silenced copy has the same length as the range, so the range offsets still match
            // the page text.
            string section = SilentMarks.Silenced(text.Substring(range.Location, range.Length));
            // Whitespace-only sections are skipped, and their ranges are skipped too, so the two
            // lists stay aligned.
            if (string.IsNullOrWhiteSpace(section)) continue;
            sections.Add(new(section, TextMap.Identity(range.Length, page, range.Location), page));
            ranges.Add(range);
        }
        return (sections, ranges);
    }

    /// <summary>
    /// A document decoded into the reader's flow format: styled runs and
    /// paragraph blocks, read by the reader for its extension.
    /// </summary>
    public static FlowText Read(string path)
    {
        string name = Path.GetFileName(path);
        string ext = DocumentImporter.ExtensionOf(path);
        // An unsupported extension is refused before the file is touched.
        if (!CanLoad(ext))
            throw DocumentImportException.UnsupportedType(ext);
        try
        {
            var info = new FileInfo(path);
            // A missing file, or one over 64 MiB, is reported as unreadable without being read.
            if (!info.Exists || info.Length > MaxBytes)
                throw DocumentImportException.Unreadable(name);
            return ext switch
            {
                "txt" or "text" => PlainTextFlow.Read(TextFileDecoder.Decode(File.ReadAllBytes(path))),
                "md" or "markdown" => MarkdownFlow.Read(TextFileDecoder.Decode(File.ReadAllBytes(path))),
                "htm" or "html" => HtmlFlowReader.Read(HtmlSource.Decode(File.ReadAllBytes(path))),
                "docx" => DocxFlowReader.Read(path),
                "odt" => OdtFlowReader.Read(path),
                "rtf" => RtfFlowReader.Read(File.ReadAllBytes(path)),
                // A .doc is not assumed to be Word's binary format: what the
                // file actually is decides how it is read.
                "doc" => ReadDoc(path, name),
                _ => throw DocumentImportException.UnsupportedType(ext),
            };
        }
        catch (DocumentImportException)
        {
            // The importer's own errors pass through unchanged instead of being wrapped again.
            // Exceptions not in the list below also propagate unchanged.
            throw;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or InvalidDataException or NotSupportedException
            or ArgumentException or FormatException or IndexOutOfRangeException
            or InvalidOperationException or XmlException or OverflowException)
        {
            // A malformed file's parser exception is its diagnostic, not the
            // user's, and one name for an unreadable file beats thirty suffixes.
            throw DocumentImportException.Unreadable(name);
        }
    }

    /// <summary>
    /// The reader that matches what the file actually is — see <see cref="Read"/>.
    /// </summary>
    static FlowText ReadDoc(string path, string name)
    {
        // The content is checked in order: a ZIP signature, then an RTF header, then HTML markup.
        // Only if none matches is the file handed to the Word binary reader.
        byte[] bytes = File.ReadAllBytes(path);
        // OOXML reads as the OOXML it is, whatever the name says.
        if (bytes.AsSpan().StartsWith("PK"u8))
            return DocxFlowReader.Read(path);
        // RTF bytes under a Word name read as RTF.
        if (bytes.AsSpan().StartsWith("{\\rtf"u8))
            return RtfFlowReader.Read(bytes);
        // Only the first 512 bytes are examined, with leading whitespace trimmed and case ignored.
        string head = Encoding.Latin1
            .GetString(bytes, 0, Math.Min(bytes.Length, 512)).TrimStart().ToLowerInvariant();
        if (head.StartsWith("<html", StringComparison.Ordinal)
            || head.StartsWith("<!doctype html", StringComparison.Ordinal))
            return HtmlFlowReader.Read(HtmlSource.Decode(bytes));
        return WordBinaryReader.Read(bytes, name);
    }

}

/// <summary>
/// Plain text as flow text, one block per line.
/// </summary>
public static class PlainTextFlow
{
    public static FlowText Read(string text)
    {
        var builder = new FlowTextBuilder { CollapseWhiteSpace = false };
        // CRLF and lone CR are first normalised to LF, so every line becomes exactly one block,
        // and whitespace is kept as written.
        foreach (string line in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            // NUL characters become spaces so they show as blank space.
            builder.Append(line.Replace('\0', ' '), FlowStyle.None, null);
            builder.EndBlock();
        }
        return builder.Build();
    }
}
