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
    /// <summary>The viewer's name for <see cref="Text"/>: one flowing document.</summary>
    Ordinary = Text,
    /// <summary>The viewer's name for <see cref="Pdf"/>: fixed pages.</summary>
    MultiPage = Pdf,
    /// <summary>The viewer's name for <see cref="Book"/>: chapters.</summary>
    Chaptered = Book,
}
