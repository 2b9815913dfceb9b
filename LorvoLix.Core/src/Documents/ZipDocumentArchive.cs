/*
 * Opens a zip-based document (DOCX, ODT, EPUB) read-only and hands out its text parts by name.
 * Open turns a file that is not a readable zip into DocumentImportException.Unreadable; ReadText
 * finds a part by its exact name, then ignoring case, returns null for a missing part and refuses
 * a part that inflates past the size cap.
 */
using System.IO.Compression;

namespace LorvoLix.Core.Documents;

/// <summary>
/// A zip package whose parts are read as text. The caller disposes it, which closes the file.
/// </summary>
public sealed class ZipDocumentArchive : IDisposable
{
    /// <summary>No text part of a real document comes near this; a bigger one is a zip bomb.</summary>
    const long MaxPartBytes = 64L * 1024 * 1024;

    readonly ZipArchive _zip;
    readonly string _fileName;

    ZipDocumentArchive(ZipArchive zip, string fileName)
    {
        _zip = zip;
        _fileName = fileName;
    }

    /// <summary>Opens the package, reporting a missing, locked or non-zip file as unreadable.</summary>
    public static ZipDocumentArchive Open(string path)
    {
        var fileName = Path.GetFileName(path);
        try
        {
            return new ZipDocumentArchive(ZipFile.OpenRead(path), fileName);
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException
            or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            throw DocumentImportException.Unreadable(fileName);
        }
    }

    /// <summary>
    /// The part's text, decoded like a text file, or null when the package has no such part.
    /// A leading slash is ignored, since package paths are rooted at the archive.
    /// </summary>
    public string? ReadText(string partName)
    {
        var name = partName.TrimStart('/');
        var entry = _zip.GetEntry(name)
            ?? _zip.Entries.FirstOrDefault(e => string.Equals(e.FullName, name, StringComparison.OrdinalIgnoreCase));
        if (entry is null) return null;
        if (entry.Length > MaxPartBytes) throw DocumentImportException.Unreadable(_fileName);
        try
        {
            using var stream = entry.Open();
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return DocumentText.Decode(buffer.ToArray());
        }
        catch (InvalidDataException)
        {
            // A damaged compressed part.
            throw DocumentImportException.Unreadable(_fileName);
        }
    }

    public void Dispose() => _zip.Dispose();
}
