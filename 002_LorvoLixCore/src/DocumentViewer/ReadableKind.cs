namespace LorvoLix.Core.DocumentViewer;

/// <summary>
/// Which kind of reading surface a document opens on.
/// </summary>
public enum ReadableKind
{
    /// <summary>DOCX / HTML / TXT.</summary>
    Text,
    /// <summary>PDF.</summary>
    Pdf,
    /// <summary>EPUB.</summary>
    Book,
}
