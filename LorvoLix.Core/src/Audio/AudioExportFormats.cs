/*
 * Maps each export format to its file extension and makes a destination path carry that extension.
 */
namespace LorvoLix.Core.Audio;

/// <summary>File extensions of the audio export formats.</summary>
public static class AudioExportFormats
{
    /// <summary>The file extension, with its dot, for a format.</summary>
    public static string Extension(this AudioExportFormat format) => format switch
    {
        AudioExportFormat.Mp3 => ".mp3",
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "no file extension for this format"),
    };

    /// <summary>The path with the format's extension, unless it already ends with it.</summary>
    public static string NormalizeExtension(string path, AudioExportFormat format)
    {
        string extension = Extension(format);
        // The check ignores case, so book.MP3 is kept; otherwise the last extension is replaced,
        // so book.txt becomes book.mp3 and book becomes book.mp3.
        return path.EndsWith(extension, StringComparison.OrdinalIgnoreCase)
            ? path
            : Path.ChangeExtension(path, extension);
    }
}
