/*
 * Keeps an audiobook's chapter marks in a small JSON file beside its audio, named after it. Write
 * stores the marks an export produced, Read gives them back to the player, and Delete removes them
 * with the audio. A chapter file that can't be written or read only costs the chapter ticks: the
 * audio itself plays as before.
 */
using System.Text.Json;
using LorvoLix.Core.Audio;

namespace LorvoLix.App.UI;

/// <summary>The chapter marks stored beside a converted audiobook.</summary>
internal static class AudiobookChapters
{
    /// <summary>"Book.mp3" keeps its chapters in "Book.chapters.json".</summary>
    public static string PathFor(string audioPath) => Path.ChangeExtension(audioPath, ".chapters.json");

    public static void Write(IReadOnlyList<AudiobookChapter> chapters, string audioPath)
    {
        try
        {
            File.WriteAllText(PathFor(audioPath), JsonSerializer.Serialize(chapters));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            Diagnostics.Log("[library] could not keep the chapters of an audiobook: " + ex.Message);
        }
    }

    /// <summary>The stored chapters in order of their start, or none when there is no readable file.</summary>
    public static IReadOnlyList<AudiobookChapter> Read(string audioPath)
    {
        try
        {
            var file = PathFor(audioPath);
            if (!File.Exists(file)) return [];
            var chapters = JsonSerializer.Deserialize<List<AudiobookChapter>>(File.ReadAllText(file)) ?? [];
            return chapters.OrderBy(c => c.StartSeconds).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or JsonException)
        {
            Diagnostics.Log("[library] could not read the chapters of an audiobook: " + ex.Message);
            return [];
        }
    }

    public static void Delete(string audioPath)
    {
        try
        {
            File.Delete(PathFor(audioPath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            Diagnostics.Log("[library] could not delete the chapters of an audiobook: " + ex.Message);
        }
    }
}
