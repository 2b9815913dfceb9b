/*
 * Writes the small documents the document tests open: one file of each format the loaders
 * accept, each holding a heading "Chapter One" (the EPUB a second chapter, the PDF a second page)
 * and the words "First paragraph" and "Second paragraph".
 */
using System.IO.Compression;
using System.Text;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Outline;
using UglyToad.PdfPig.Outline.Destinations;
using UglyToad.PdfPig.Writer;

namespace LorvoLix.Core.Tests.Documents;

/// <summary>
/// Each format is built from literal XML or text, so the fixtures depend on no external files.
/// </summary>
static class DocumentFiles
{
    /// <summary>
    /// Written to the .txt fixture through Windows code page 1255 rather than UTF-8.
    /// </summary>
    public const string HebrewText = "שלום לכם חברים\nזהו קובץ בקידוד חלונות";

    public static string Write(string directory, string fileName)
    {
        // The extension alone chooses the format; any extension not listed throws
        // ArgumentException.
        var path = Path.Combine(directory, fileName);
        switch (Path.GetExtension(fileName))
        {
            case ".docx":
                // The heading is marked by outline level 0 on the paragraph, not by a style, and
                // docProps/core.xml supplies the title "Word Title".
                Zip(path, ("word/document.xml",
                    """<w:document xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"><w:body>"""
                    + """<w:p><w:pPr><w:outlineLvl w:val="0"/></w:pPr><w:r><w:t>Chapter One</w:t></w:r></w:p>"""
                    + """<w:p><w:r><w:t>First paragraph.</w:t></w:r></w:p><w:p><w:r><w:t>Second paragraph.</w:t></w:r></w:p>"""
                    + "</w:body></w:document>"),
                    ("docProps/core.xml",
                    """<cp:coreProperties xmlns:cp="http://schemas.openxmlformats.org/package/2006/metadata/core-properties" xmlns:dc="http://purl.org/dc/elements/1.1/"><dc:title>Word Title</dc:title></cp:coreProperties>"""));
                break;
            case ".odt":
                // The heading is a text:h element with outline level 1, followed by two plain
                // paragraphs.
                Zip(path, ("content.xml",
                    """<office:document-content xmlns:office="urn:oasis:names:tc:opendocument:xmlns:office:1.0" xmlns:text="urn:oasis:names:tc:opendocument:xmlns:text:1.0"><office:body><office:text>"""
                    + """<text:h text:outline-level="1">Chapter One</text:h><text:p>First paragraph.</text:p><text:p>Second paragraph.</text:p>"""
                    + "</office:text></office:body></office:document-content>"));
                break;
            case ".epub":
                // container.xml points at OEBPS/content.opf, whose spine orders c1 before c2; the
                // second href is percent-encoded ("two%20b.xhtml") while its zip entry has a real
                // space ("two b.xhtml"), so the href must be unescaped to find the chapter.
                Zip(path, ("META-INF/container.xml",
                    """<container xmlns="urn:oasis:names:tc:opendocument:xmlns:container"><rootfiles><rootfile full-path="OEBPS/content.opf" media-type="application/oebps-package+xml"/></rootfiles></container>"""),
                    ("OEBPS/content.opf",
                    """<package xmlns="http://www.idpf.org/2007/opf" xmlns:dc="http://purl.org/dc/elements/1.1/"><metadata><dc:title>Book Title</dc:title></metadata>"""
                    + """<manifest><item id="c1" href="Text/one.xhtml" media-type="application/xhtml+xml"/><item id="c2" href="Text/two%20b.xhtml" media-type="application/xhtml+xml"/></manifest>"""
                    + """<spine><itemref idref="c1"/><itemref idref="c2"/></spine></package>"""),
                    ("OEBPS/Text/one.xhtml", Page("<h1>Chapter One</h1><p>First paragraph.</p>")),
                    ("OEBPS/Text/two b.xhtml", Page("<h1>Chapter Two</h1><p>Second paragraph.</p>")));
                break;
            case ".html":
                // The script holds text that sits in the page's markup but outside its visible
                // content.
                File.WriteAllText(path, Page("""<script>var hidden = "never spoken";</script><h1>Chapter One</h1><p>First paragraph.</p><p>Second paragraph.</p>"""));
                break;
            case ".md":
                File.WriteAllText(path, "# Chapter One\n\nFirst paragraph.\n\nSecond paragraph.\n");
                break;
            case ".rtf":
                // The heading is marked by \outlinelevel0; \par ends each paragraph.
                File.WriteAllText(path, @"{\rtf1\ansi{\fonttbl{\f0 Arial;}}\f0\pard\outlinelevel0 Chapter One\par\pard First paragraph.\par Second paragraph.\par}");
                break;
            case ".txt":
                // On .NET, code page 1255 is not available until this provider is registered, and
                // GetEncoding(1255) would throw without it.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                File.WriteAllBytes(path, Encoding.GetEncoding(1255).GetBytes(HebrewText));
                break;
            case ".pdf":
                File.WriteAllBytes(path, Pdf());
                break;
            default:
                throw new ArgumentException(fileName);
        }
        return path;
    }

    /// <summary>
    /// Wraps the body in an XHTML page titled "Page"; both EPUB chapters and the HTML file use it.
    /// </summary>
    static string Page(string body) =>
        $"""<html xmlns="http://www.w3.org/1999/xhtml"><head><title>Page</title></head><body>{body}</body></html>""";

    public static void Zip(string path, params (string Name, string Text)[] parts)
    {
        // Create mode writes a new archive; the entries appear in the order given.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in parts)
        {
            // UTF8Encoding(false) writes no byte-order mark; disposing the writer at the end of
            // each pass closes the entry, which Create mode requires before the next entry can be
            // created.
            using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
            writer.Write(text);
        }
    }

    /// <summary>Two pages, a title, and a bookmark to the second page.</summary>
    static byte[] Pdf()
    {
        using var builder = new PdfDocumentBuilder();
        builder.DocumentInformation.Title = "Two Pages";
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // 595 by 842 points is A4; the second page uses the same size.
        var first = builder.AddPage(595, 842);
        // The heading is set at 24 points against 12 for body text, near the top of the page,
        // since PDF coordinates rise from the bottom-left corner.
        first.AddText("Chapter One", 24, new PdfPoint(72, 760), font);
        first.AddText("First paragraph of the book.", 12, new PdfPoint(72, 720), font);
        var second = builder.AddPage(595, 842);
        second.AddText("Second paragraph of the book.", 12, new PdfPoint(72, 760), font);
        // One top-level bookmark, "Part Two", at level 0 with no children, pointing at page 2 and
        // fitting the whole page.
        builder.Bookmarks = new Bookmarks([new DocumentBookmarkNode("Part Two", 0,
            new ExplicitDestination(2, ExplicitDestinationType.FitPage, ExplicitDestinationCoordinates.Empty), [])]);
        // Build returns the finished PDF as bytes, which Write saves to the path.
        return builder.Build();
    }
}
