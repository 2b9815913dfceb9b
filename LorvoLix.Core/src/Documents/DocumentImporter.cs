/*
 * Chooses an extractor from a file's extension, runs it, and turns each expected failure into a
 * DocumentImportException whose Kind tells the caller what went wrong. Import checks in a fixed
 * order: unsupported type, missing file, extraction errors, then an empty result, each with a
 * localized message.
 */
using LorvoLix.Core.DocumentViewer;
using LorvoLix.Core.Localization;

namespace LorvoLix.Core.Documents;

public static class DocumentImporter
{
    /// <summary>
    /// ViewerExtensions is built from this list and static initializers run in textual order, so
    /// this declaration must stay above it; Distinct drops names that TextDocumentLoader also
    /// lists.
    /// </summary>
    public static readonly IReadOnlyList<string> SupportedExtensions =
        new[] { "pdf", "epub" }.Concat(TextDocumentLoader.Extensions).Distinct().ToArray();

    // Pictures of text: photographed books, screenshots, scans.
    public static readonly IReadOnlyList<string> ImageExtensions =
        ["png", "jpg", "jpeg", "heic", "heif", "tiff", "tif"];

    // Everything the viewer opens: the supported documents plus pictures of text.
    public static readonly IReadOnlyList<string> ViewerExtensions =
        SupportedExtensions.Concat(ImageExtensions).ToArray();

    public static bool IsViewable(string? path) => ViewerExtensions.Contains(ExtensionOf(path));
    public static bool IsSupported(string? path) => SupportedExtensions.Contains(ExtensionOf(path));

    public static string ExtensionOf(string? path)
    {
        var extension = Path.GetExtension(path ?? string.Empty);
        // "Book.PDF" gives "pdf"; a trailing dot, no extension or a null path gives an empty
        // string, which matches no list entry.
        return extension.Length > 1 ? extension[1..].ToLowerInvariant() : string.Empty;
    }

    /// <summary>
    /// Arms are tried in order: a page-text source selects PdfDocumentExtractor, and docx and txt
    /// get their own extractors before the TextDocumentLoader arm can claim them.
    /// </summary>
    public static IDocumentTextExtractor? ExtractorFor(string extension, IPdfPageTextSource? pdfSource = null) =>
        extension.ToLowerInvariant() switch
        {
            "pdf" when pdfSource is not null => new PdfDocumentExtractor(pdfSource),
            "pdf" => new CleanPdfDocumentExtractor(),
            "epub" => new EpubDocumentExtractor(),
            "docx" => new DocxDocumentExtractor(),
            "txt" => new PlainTextDocumentExtractor(),
            var format when TextDocumentLoader.CanLoad(format) => new FormattedTextExtractor(),
            _ => null,
        };

    public static ImportedDocument Import(string path, IPdfPageTextSource? pdfSource = null)
    {
        var fileName = Path.GetFileName(path);
        var extension = ExtensionOf(path);
        // The extension is judged before existence, so a missing ".xyz" file reports
        // UnsupportedType, not Unreadable.
        var extractor = ExtractorFor(extension, pdfSource)
            ?? throw DocumentImportException.UnsupportedType(extension);
        if (!File.Exists(path)) throw DocumentImportException.Unreadable(fileName);
        ImportedDocument document;
        try
        {
            document = extractor.Extract(path);
        }
        catch (DocumentImportException)
        {
            throw;
        }
        // Every one of these means the file is unreadable, so say that; anything
        // else propagates.
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException
            or InvalidDataException or NotSupportedException or ArgumentException
            or FormatException or IndexOutOfRangeException or InvalidOperationException)
        {
            // ArgumentException also covers ArgumentOutOfRangeException from reads on truncated
            // data, and IOException covers a file that vanishes after the existence check.
            throw DocumentImportException.Unreadable(fileName);
        }

        if (document.IsEmpty) throw DocumentImportException.Empty(fileName);
        return document;
    }
}

/// <summary>
/// The constructor is private, so every instance comes from a factory below with a matching Kind
/// and message.
/// </summary>
public sealed class DocumentImportException : Exception
{
    public DocumentImportFailure Kind { get; }
    DocumentImportException(DocumentImportFailure kind, string message) : base(message) => Kind = kind;

    public static DocumentImportException UnsupportedType(string extension)
    {
        // A file without an extension is described as "this file"; "csv" is described as "“.csv”
        // files" before being placed into the full message.
        var kind = string.IsNullOrWhiteSpace(extension)
            ? Loc.L("this file")
            : Loc.L("“.{0}” files", extension);
        return new(DocumentImportFailure.UnsupportedType,
            Loc.L("LorvoLix can't open {0}. It reads PDF, EPUB, Word (DOCX, DOC), RTF, ODT, text, Markdown and HTML files, and pictures of text.", kind));
    }

    public static DocumentImportException Unreadable(string fileName) => new(
        DocumentImportFailure.Unreadable,
        Loc.L("“{0}” couldn't be opened. It may be corrupt or not a real document.", fileName));

    public static DocumentImportException Locked(string fileName) => new(
        DocumentImportFailure.Locked,
        Loc.L("“{0}” is password-protected. Remove the password and try again.", fileName));

    public static DocumentImportException Empty(string fileName) => new(
        DocumentImportFailure.Empty,
        Loc.L("“{0}” has no text to turn into audio. If it is scanned, open it in LorvoLix and it is read from the page itself.", fileName));

    public static DocumentImportException ComponentMissing(string fileName) => new(
        DocumentImportFailure.ComponentMissing,
        Loc.L("“{0}” is a PDF, and PDF support is missing from this installation. Reinstalling LorvoLix restores it; Word, EPUB and text files still open.", fileName));
}
