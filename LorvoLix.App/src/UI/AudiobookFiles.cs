/*
 * Where the library keeps its files: converted audiobooks go to a LorvoLix folder under the
 * reader's Music, covers to a cache under Local AppData named by the book's entry id. A new
 * audiobook is named after its title, made safe for the file system, and numbered when that name
 * is already taken, so converting a second book of the same title never replaces the first.
 */
using LorvoLix.Core.Audio;
using LorvoLix.Core.Localization;

namespace LorvoLix.App.UI;

/// <summary>The folders and file names of the library's audiobooks and covers.</summary>
internal static class AudiobookFiles
{
    /// <summary>Music\LorvoLix Audiobooks, or a folder under Local AppData when Music has no path.</summary>
    public static string AudiobooksDirectory
    {
        get
        {
            var music = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
            return music.Length > 0
                ? Path.Combine(music, "LorvoLix Audiobooks")
                : Path.Combine(AppData, "Audiobooks");
        }
    }

    /// <summary>The cover cache; its files are named by entry id.</summary>
    public static string CoversDirectory => Path.Combine(AppData, "Covers");

    /// <summary>The cover file of one library entry, "D"-formatted id with a .png extension.</summary>
    public static string CoverPathFor(Guid id) => Path.Combine(CoversDirectory, id.ToString("D") + ".png");

    /// <summary>A free MP3 path for a new audiobook in <paramref name="directory"/>: "Title.mp3",
    /// else "Title (2).mp3" and so on.</summary>
    public static string DestinationFor(string title, string directory)
    {
        var name = SafeName(title);
        var extension = AudioExportFormats.Extension(AudioExportFormat.Mp3);
        var path = Path.Combine(directory, name + extension);
        for (var n = 2; File.Exists(path); n++)
            path = Path.Combine(directory, $"{name} ({n}){extension}");
        return path;
    }

    private static string AppData => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorvoLix");

    /// <summary>Invalid characters become spaces and the name is kept short; an empty result falls
    /// back to "Audiobook".</summary>
    private static string SafeName(string title)
    {
        var name = title ?? string.Empty;
        foreach (var invalid in Path.GetInvalidFileNameChars()) name = name.Replace(invalid, ' ');
        name = name.Trim();
        if (name.Length > 60) name = name[..60].Trim();
        return name.Length == 0 ? Loc.L("Audiobook") : name;
    }
}
