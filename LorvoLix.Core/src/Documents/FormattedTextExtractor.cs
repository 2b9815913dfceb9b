/*
 * Reads the other formats the viewer opens as flowing text (Word 97, RTF, ODT, Markdown, HTML)
 * for import, through TextDocumentLoader, so an audiobook holds the same sections the viewer
 * shows.
 */
using LorvoLix.Core.DocumentViewer;

namespace LorvoLix.Core.Documents;

/// <summary>
/// Turns any format <see cref="TextDocumentLoader"/> reads into the text the listener hears,
/// titled after the file name.
/// </summary>
public sealed class FormattedTextExtractor : IDocumentTextExtractor
{
    public ImportedDocument Extract(string path) => TextDocumentLoader.Load(path).Imported;
}
