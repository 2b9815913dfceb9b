/*
 * The dyslexia faces the installer puts in the Fonts folder beside the program: OpenDyslexic for
 * Latin script and Dyslex-Kriyah for Hebrew. Each face is looked up once, by family name, among the
 * fonts WPF finds in that folder. A face that is not there, or a folder that cannot be read, gives
 * null, and the caller falls back to its own family. DyslexicCascade joins the faces that are
 * there, Latin first, so each script draws in its own face.
 */
using System.Windows.Media;

namespace LorvoLix.App.UI.Kit;

/// <summary>The reading faces shipped with the app, when they are present.</summary>
public static class BundledFonts
{
    private const string LatinName = "OpenDyslexic";
    private const string HebrewName = "Dyslex-Kriyah";

    private static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "Fonts");

    private static readonly IReadOnlyList<FontFamily> Found = Load();

    /// <summary>OpenDyslexic, or null when it is not installed with the app.</summary>
    public static FontFamily? Latin { get; } = Named(LatinName);

    /// <summary>Dyslex-Kriyah, or null when it is not installed with the app.</summary>
    public static FontFamily? Hebrew { get; } = Named(HebrewName);

    /// <summary>The bundled faces as one family, Latin first, or null when neither is there.</summary>
    public static FontFamily? DyslexicCascade { get; } = Cascade();

    private static IReadOnlyList<FontFamily> Load()
    {
        try
        {
            return Directory.Exists(Folder) ? [.. Fonts.GetFontFamilies(Folder + Path.DirectorySeparatorChar)] : [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or UriFormatException)
        {
            Diagnostics.Log($"[fonts] the bundled fonts could not be read: {exception.Message}");
            return [];
        }
    }

    private static FontFamily? Named(string name) =>
        Found.FirstOrDefault(family => family.FamilyNames.Values.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)));

    private static FontFamily? Cascade()
    {
        // The family names are resolved against the folder, so the cascade draws from the same
        // files as Latin and Hebrew.
        var names = new[] { (Latin, LatinName), (Hebrew, HebrewName) }
            .Where(face => face.Item1 is not null)
            .Select(face => "./#" + face.Item2)
            .ToArray();
        return names.Length == 0
            ? null
            : new FontFamily(new Uri(Folder + Path.DirectorySeparatorChar), string.Join(", ", names));
    }
}
