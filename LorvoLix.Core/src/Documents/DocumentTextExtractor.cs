/*
 * Declares how a file path becomes ImportedDocument text, with PDFs read page by page through a
 * source that reports whether it is available. DocumentImportFailure names why an import failed,
 * from an unsupported or locked file to a missing component.
 */
using LorvoLix.Core.Models;

namespace LorvoLix.Core.Documents;

public enum DocumentImportFailure
{
    // The path's extension is not a type Quavolio knows how to turn into text.
    UnsupportedType,
    Unreadable,
    // The file is password-protected and cannot be read at all.
    Locked,
    Empty,
    // A component needed to read the file is not on this computer yet.
    ComponentMissing,
}

public interface IDocumentTextExtractor
{
    ImportedDocument Extract(string path);
}

/// <summary>
/// Reads the text of a PDF page by page.
/// </summary>
public interface IPdfPageTextSource
{
    bool IsAvailable { get; }

    PdfExtraction Read(string path);
}
