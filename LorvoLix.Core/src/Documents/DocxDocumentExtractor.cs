/*
 * Reads a Word document for import: the body comes through the viewer's reader as flow text and
 * is cut into the same sections the viewer shows, and the title is the one the document's
 * properties (docProps/core.xml) give, else the file name.
 */
using LorvoLix.Core.DocumentViewer;

namespace LorvoLix.Core.Documents;

/// <summary>
/// Turns a DOCX into the text the listener hears, titled as the document itself is titled.
/// </summary>
public sealed class DocxDocumentExtractor : IDocumentTextExtractor
{
    public ImportedDocument Extract(string path)
    {
        var flow = TextDocumentLoader.Read(path);
        string? title;
        using (var archive = ZipDocumentArchive.Open(path))
            title = XmlElementCollector.Parse(archive.ReadText("docProps/core.xml") ?? string.Empty, "title").Text("title");
        return TextDocumentLoader.FromFlow(path, title ?? Path.GetFileNameWithoutExtension(path), flow).Imported;
    }
}
