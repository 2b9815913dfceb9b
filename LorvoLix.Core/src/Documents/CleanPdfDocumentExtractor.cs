/*
 * Loads the PDF with the optional glyph source and returns the document title together with the
 * text of the readable sections, in their original order.
 */
using LorvoLix.Core.DocumentViewer;

namespace LorvoLix.Core.Documents;

// Turns a PDF into the text the listener hears, through PdfReadableLoader. Sections
// that still need recognition carry no text yet and are left out.
public sealed class CleanPdfDocumentExtractor(IPdfGlyphSource? source = null) : IDocumentTextExtractor
{
    public ImportedDocument Extract(string path)
    {
        var document = PdfReadableLoader.Load(path, source);
        var text = document.Sections.Where(s => !s.NeedsRecognition).Select(s => s.Text);
        return new ImportedDocument(document.Title, text);
    }
}
