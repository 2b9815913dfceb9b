/*
 * Turns a plain-text file into an imported document. The file is size-checked and read whole,
 * decoded and normalized, then chunked with a size argument of 2200. The title is the file name
 * without its extension.
 */
namespace LorvoLix.Core.Documents;

/// <summary>
/// Reads plain text files: the bytes are decoded through the byte-order-aware reading in
/// <see cref="DocumentText"/>, normalized, and chunked for the retrieval path. Title is
/// the file name without its extension.
/// </summary>
public sealed class PlainTextDocumentExtractor : IDocumentTextExtractor
{
    /// <summary>
    /// 64 × 1024 × 1024 = 67,108,864 bytes. Larger or missing files are rejected as unreadable
    /// before any bytes are read.
    /// </summary>
    private const long MaxBytes = 64L * 1024 * 1024;

    public ImportedDocument Extract(string path)
    {
        var fileName = Path.GetFileName(path);
        byte[] bytes;
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length > MaxBytes) throw DocumentImportException.Unreadable(fileName);
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Read errors, permission errors and path-format errors all report the same unreadable
            // reason.
            throw DocumentImportException.Unreadable(fileName);
        }

        var normalized = DocumentChunker.Normalize(DocumentText.Decode(bytes));
        var chunks = DocumentChunker.Chunk(normalized, DocumentChunker.DefaultTargetChars);
        return new ImportedDocument(Path.GetFileNameWithoutExtension(path), chunks, null);
    }
}
