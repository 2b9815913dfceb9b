/*
 * Holds the vocabulary for laying a document out as flowed blocks of styled runs. It covers where
 * a document opens, how blocks align and what kind they are, page images fetched by page number
 * and pixel width, and where a reread resumes.
 */
namespace LorvoLix.Core.DocumentViewer;

/// <summary>Where a document is opened.</summary>
public enum DocumentRoute
{
    Viewer,
    ExternalApp,
}

/// <summary>How a flowed block is aligned.</summary>
public enum FlowAlignment
{
    Natural,
    Center,
    Justify,
}

/// <summary>The kind of a flowed block.</summary>
public enum FlowBlockKind
{
    Paragraph,
    Heading,
    ListItem,
    TableCell,
    Preformatted,
}

/// <summary>The character styles of a flowed run.</summary>
[Flags]
public enum FlowStyle
{
    /// <summary>
    /// These are bit flags, so they combine: a bold italic run is Bold | Italic = 3, None = 0 is
    /// plain text, and HasFlag tests a single style.
    /// </summary>
    None = 0,
    Bold = 1,
    Italic = 2,
    Underline = 4,
}

/// <summary>Renders a page at the given pixel width.</summary>
public delegate Task<PageImage> PageImageSource(int page, int pixelWidth);

/// <summary>Where a document that was read before opens again.</summary>
public enum ResumeChoice
{
    ContinueReading,
    /// <summary>The same choice as ContinueReading: open where the reader left off.</summary>
    Resume = ContinueReading,
    FromBeginning,
}
