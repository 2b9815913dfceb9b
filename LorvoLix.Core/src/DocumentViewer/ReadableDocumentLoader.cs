using LorvoLix.Core.Documents;
using SixLabors.ImageSharp;

namespace LorvoLix.Core.DocumentViewer;

/// <summary>Turns an imported document into one we can display: text and formats that already
/// hold their words, and scans and images that first need recognition to find them.</summary>
public static class ReadableDocumentLoader
{
    public static bool CanLoad(string path) => DocumentImporter.IsViewable(path);

    public static ReadableDocument Load(
        string path,
        Func<string, (double Width, double Height)?>? imageSize = null,
        Action<int, int>? pdfProgress = null,
        CancellationToken ct = default)
    {
        var name = Path.GetFileName(path);
        var extension = DocumentImporter.ExtensionOf(path);

        if (!File.Exists(path))
            throw DocumentImportException.Unreadable(name);

        ReadableDocument document;
        if (TextDocumentLoader.CanLoad(extension))
            document = TextDocumentLoader.Load(path);
        else if (extension == "pdf")
            document = PdfReadableLoader.Load(path, null, pdfProgress, ct);
        else if (extension == "epub")
            document = BookLoader.Load(path);
        else if (DocumentImporter.ImageExtensions.Contains(extension))
        {
            var size = (imageSize ?? PortableImageSize)(path)
                ?? throw DocumentImportException.Unreadable(name);
            document = PdfReadableLoader.LoadImage(path, size.Width, size.Height);
        }
        else
            throw DocumentImportException.UnsupportedType(extension);

        if (document.IsEmpty && !document.HasPagesToRecognize)
            throw DocumentImportException.Empty(name);

        return document;
    }

    /// <summary>An image's pixel size scaled by three quarters, or null when it cannot be read.</summary>
    static (double Width, double Height)? PortableImageSize(string path)
    {
        try
        {
            var info = Image.Identify(path);
            return info is null ? null : (info.Width * 0.75, info.Height * 0.75);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException
                                      or ImageFormatException or InvalidOperationException)
        {
            return null;
        }
    }
}
