/*
 * Opening a document to read and importing it for an audiobook, through the two entries the
 * program calls: ReadableDocumentLoader.Load for the viewer and DocumentImporter.Import for a
 * conversion. Every accepted format opens to its text and outline; a PDF line keeps its raised
 * punctuation (apostrophes, quotation marks) in place; a script holding a comparison or an empty
 * list leaves the text after it as written; a PDF page whose Hebrew text layer is
 * reversed is left for recognition; unreadable, empty, missing and foreign files give
 * the import error the code defines.
 */
using LorvoLix.Core.Documents;
using LorvoLix.Core.DocumentViewer;
using LorvoLix.Core.Models;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace LorvoLix.Core.Tests.Documents;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own temporary folder and
/// Dispose removes it afterwards.
/// </summary>
public sealed class DocumentOpeningTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named folder under the system temp path, so
    /// tests running in parallel never share files.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("lorvolix-documents").FullName;

    /// <summary>
    /// The delete is recursive because the tests leave written documents in the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The Word sample carries a title of its own; for the other formats the test expects the
    /// imported title to be the file name without its extension, "a".
    /// </summary>
    [Theory]
    [InlineData("a.docx", "Word Title", "Chapter One")]
    [InlineData("a.odt", "a", "Chapter One")]
    [InlineData("a.html", "a", "Chapter One")]
    [InlineData("a.md", "a", "Chapter One")]
    [InlineData("a.rtf", "a", "Chapter One")]
    public void AFormattedDocumentOpensToItsTextAndOutline(string fileName, string importedTitle, string heading)
    {
        // The sample is expected to hold "First paragraph." and "Second paragraph.", one heading,
        // and a passage containing "never spoken" that both entries must drop.
        var path = DocumentFiles.Write(_dir, fileName);

        var document = ReadableDocumentLoader.Load(path);
        // Joining every section's text keeps the checks independent of how the loader splits the
        // document into sections.
        var text = string.Concat(document.Sections.Select(s => s.Text));
        Assert.Equal(ReadableKind.Text, document.Kind);
        Assert.Contains("First paragraph.", text);
        Assert.Contains("Second paragraph.", text);
        Assert.DoesNotContain("never spoken", text);
        var item = Assert.Single(document.Outline);
        // The single outline entry must carry the heading's text and point at section 0.
        Assert.Equal((heading, 0), (item.Title, item.Section));

        // The importer is checked on the same file because it reads the document along a path
        // separate from the viewer's loader.
        var imported = DocumentImporter.Import(path);
        Assert.Equal(importedTitle, imported.Title);
        Assert.Contains("Second paragraph.", imported.FullText);
        Assert.DoesNotContain("never spoken", imported.FullText);
    }

    [Fact]
    public void AWindowsHebrewTextFileReadsAsHebrew()
    {
        var path = DocumentFiles.Write(_dir, "hebrew.txt");

        // Exact equality means both entries must decode the Hebrew bytes unchanged, with nothing
        // trimmed or added.
        Assert.Equal(DocumentFiles.HebrewText, ReadableDocumentLoader.Load(path).Sections[0].Text);
        Assert.Equal(DocumentFiles.HebrewText, DocumentImporter.Import(path).FullText);
    }

    [Fact]
    public void AnEpubOpensAsOneBookWithAChapterPerFile()
    {
        var path = DocumentFiles.Write(_dir, "book.epub");

        var book = ReadableDocumentLoader.Load(path);
        // The book is expected to count one page for each of its two chapter files.
        Assert.Equal(("Book Title", ReadableKind.Book, 2), (book.Title, book.Kind, book.PageCount));
        Assert.Equal(["Chapter One", "Chapter Two"], book.Outline.Select(o => o.Title));
        Assert.Equal([0, 1], book.ChapterStartSections!);
        // ChapterStartSections is zero-based, while ChapterOf(1) is expected to return 2.
        Assert.Equal(2, book.ChapterOf(1));

        var imported = DocumentImporter.Import(path);
        Assert.Equal("Book Title", imported.Title);
        Assert.Equal([0, 1], imported.ChapterStartSections!);
        // The second imported section holds the second chapter's text.
        Assert.Contains("Second paragraph.", imported.Sections[1]);
    }

    [Fact]
    public void APdfOpensPageByPageWithItsBookmarks()
    {
        var path = DocumentFiles.Write(_dir, "two.pdf");

        var pdf = ReadableDocumentLoader.Load(path);
        Assert.Equal(("Two Pages", ReadableKind.Pdf, 2), (pdf.Title, pdf.Kind, pdf.PageCount));
        // There is one section per PDF page, and page numbers start at 0.
        Assert.Equal([0, 1], pdf.Sections.Select(s => s.Page));
        // Only containment is checked on page 0 because its text also carries the "Chapter One"
        // heading, as the imported sections below show.
        Assert.Contains("First paragraph of the book.", pdf.Sections[0].Text);
        Assert.Equal("Second paragraph of the book.", pdf.Sections[1].Text);
        // Both pages have a text layer, so nothing is queued for recognition.
        Assert.False(pdf.HasPagesToRecognize);
        var bookmark = Assert.Single(pdf.Outline);
        Assert.Equal(("Part Two", 1), (bookmark.Title, bookmark.Section));
        // Each character of the page text has its box on the page, top-left based.
        var page = pdf.Pdf!.Pages[1];
        // BoxOf takes a character index into the page's Text.
        var box = page.BoxOf(page.Text.IndexOf('S'));
        // The ranges assume the letter was drawn at x 72 with its baseline at y 760, measured
        // upward on an 842-high page in 12-point type.
        Assert.InRange(box.X, 71, 73);
        // Measured from the top, that baseline sits at 842 − 760 = 82, and the box may start up to
        // 12 points higher, so Y must lie between 70 and 82.
        Assert.InRange(box.Y, 842 - 760 - 12, 842 - 760);

        var imported = DocumentImporter.Import(path);
        // The importer keeps the page-0 heading joined to its paragraph by a newline, one string
        // per page.
        Assert.Equal(["Chapter One\nFirst paragraph of the book.", "Second paragraph of the book."], imported.Sections);
    }

    [Fact]
    public void APdfLineWithRaisedPunctuationReadsAsOneLineInOrder()
    {
        // The apostrophes and quotation marks sit higher than the letters, so the line must not be
        // split or reordered around them.
        const string line = "It's the keeper's lamp. \"Stay,\" he said.";
        using var builder = new PdfDocumentBuilder();
        // This is an A4 page of 595 × 842 points using a standard-14 font, so the PDF needs no
        // embedded font file.
        builder.AddPage(595, 842).AddText(line, 12, new PdfPoint(72, 760), builder.AddStandard14Font(Standard14Font.Helvetica));
        var path = Path.Combine(_dir, "quotes.pdf");
        File.WriteAllBytes(path, builder.Build());

        // Exact equality proves the line came back as one line with its characters in their
        // written order.
        Assert.Equal(line, ReadableDocumentLoader.Load(path).Sections[0].Text);
        Assert.Equal(line, DocumentImporter.Import(path).FullText);
    }

    [Fact]
    public void AScriptWithAComparisonOrAnEmptyListLeavesTheTextAfterItAsWritten()
    {
        var html = Path.Combine(_dir, "script.html");
        // The "<" inside the script must not be taken as the start of markup that swallows the
        // paragraph after it.
        File.WriteAllText(html, "<html><body><script>if (1 < 2) go();</script><p>First paragraph.</p></body></html>");
        var odt = Path.Combine(_dir, "list.odt");
        // This is a minimal OpenDocument archive holding only content.xml, with an empty
        // self-closing list placed before the paragraph.
        DocumentFiles.Zip(odt, ("content.xml",
            """<office:document-content xmlns:office="urn:oasis:names:tc:opendocument:xmlns:office:1.0" xmlns:text="urn:oasis:names:tc:opendocument:xmlns:text:1.0"><office:body><office:text>"""
            + "<text:list/><text:p>First paragraph.</text:p></office:text></office:body></office:document-content>"));

        // Each file must open to exactly one page; Trim ignores surrounding whitespace.
        foreach (var path in new[] { html, odt })
            Assert.Equal("First paragraph.", ReadableDocumentLoader.Load(path).Pages.Single().Text.Trim());
    }

    [Fact]
    public void APageWhoseHebrewIsStoredReversedIsLeftForRecognition()
    {
        const string line = "שלום לכם חברים טובים";
        // Page 0 stores the line in reading order and page 1 stores it reversed, so only page 1
        // should be flagged.
        var source = new GlyphSource([Line(line, reversed: false), Line(line, reversed: true)]);

        // The glyph source ignores the path, so scan.pdf never has to exist.
        var document = PdfReadableLoader.Load(Path.Combine(_dir, "scan.pdf"), source);

        Assert.Equal(line, document.Sections[0].Text);
        Assert.False(document.Sections[0].NeedsRecognition);
        Assert.True(document.Sections[1].NeedsRecognition);
        // One flagged section is enough to set HasPagesToRecognize.
        Assert.True(document.HasPagesToRecognize);
    }

    /// <summary>
    /// The cases are a .docx that is not a zip, a PDF header with no body, a whitespace-only text
    /// file, an EPUB that is never written, and an unknown extension whose content is plain text.
    /// </summary>
    [Theory]
    [InlineData("broken.docx", "not a zip", DocumentImportFailure.Unreadable)]
    [InlineData("broken.pdf", "%PDF-1.4 nothing", DocumentImportFailure.Unreadable)]
    [InlineData("blank.txt", "  \r\n\t ", DocumentImportFailure.Empty)]
    [InlineData("missing.epub", null, DocumentImportFailure.Unreadable)]
    [InlineData("notes.xyz", "text", DocumentImportFailure.UnsupportedType)]
    public void AFileWithNothingToReadGivesItsError(string fileName, string? content, DocumentImportFailure expected)
    {
        var path = Path.Combine(_dir, fileName);
        // A null content leaves the file missing.
        if (content is not null) File.WriteAllText(path, content);

        // Both entries must fail with the same DocumentImportFailure kind, not just with any
        // exception.
        Assert.Equal(expected, Assert.Throws<DocumentImportException>(() => ReadableDocumentLoader.Load(path)).Kind);
        Assert.Equal(expected, Assert.Throws<DocumentImportException>(() => DocumentImporter.Import(path)).Kind);
    }

    /// <summary>One right-to-left line of 10-point glyphs. Stored in reading order, the first
    /// letter sits rightmost; stored reversed, it sits leftmost, as visual-order PDFs write it.</summary>
    static (double, double, IReadOnlyList<PdfGlyph>) Line(string text, bool reversed)
    {
        // For the 20-character line, reading order places glyph 0 at x 400 and glyph 19 at x 286,
        // while reversed order places them at x 100 and x 214; every glyph is 6 wide, 10 high and
        // at y 100.
        var glyphs = text.Select((c, i) => new PdfGlyph(c.ToString(),
            new RectD(reversed ? 100 + i * 6 : 400 - i * 6, 100, 6, 10), 10)).ToList();
        // Each page is A4 size, 595 × 842 points.
        return (595, 842, glyphs);
    }

    /// <summary>
    /// This hands the loader fixed glyph pages instead of parsing a file.
    /// </summary>
    sealed class GlyphSource(IReadOnlyList<(double Width, double Height, IReadOnlyList<PdfGlyph> Glyphs)> pages) : IPdfGlyphSource
    {
        /// <summary>
        /// The path argument is unused; every call returns the same "Scan" pages.
        /// </summary>
        public PdfGlyphPages Read(string path) => new("Scan", pages, []);
    }
}
