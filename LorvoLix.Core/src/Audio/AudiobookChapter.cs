/*
 * A chapter mark of a saved audiobook, and the fixed choices an audiobook is encoded with.
 */
namespace LorvoLix.Core.Audio;

/// <summary>A chapter of an audiobook: its title and where it starts, in seconds.</summary>
public sealed record AudiobookChapter(string Title, double StartSeconds);

/// <summary>
/// What an offline renderer makes an audiobook with.
/// </summary>
public static class AudiobookEncoding
{
    /// <summary>The MP3 bitrate of an audiobook, in bits per second: speech at 64 kbit/s.</summary>
    public const int AudiobookBitrate = 64_000;
}
