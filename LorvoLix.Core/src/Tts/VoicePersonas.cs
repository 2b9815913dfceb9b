/*
 * Gives raw voice names and catalogue ids app-owned personas, each with a Hebrew and a Latin name,
 * a gender and a localised description, and filters the voices a list shows. An installed voice
 * name is first cut down by SpeakerName to a bare capitalised word. ForInstalledVoice then matches
 * that word against InstalledRows by speaker and language. Network voices are matched by exact,
 * case-sensitive id in NetworkRows. HiddenNames, IsHidden and Listable keep the shipped robot
 * voices out of lists, and FallbackTitle gives a title to voices with no persona.
 */
using System.Text.RegularExpressions;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Models;

namespace LorvoLix.Core.Tts;

/// <summary>
/// Name reads Loc.Language on every access, so a persona's name follows the interface language;
/// every language other than Hebrew gets the Latin name.
/// </summary>
public sealed record VoicePersona(string HebrewName, string LatinName, SpeakerGender Gender, string About)
{
    /// <summary>The name for the interface’s own language.</summary>
    public string Name => Loc.Language == AppLanguage.Hebrew ? HebrewName : LatinName;
}

/// <summary>
/// The personas the interface puts on the app’s speakers — fixed and app-owned: network voices by
/// their catalogue id, installed voices by their speaker name and language.
/// </summary>
public static class VoicePersonas
{
    /// <summary>The voices the app leaves out of its lists — the small robot voices the machine ships.</summary>
    public static readonly IReadOnlySet<string> HiddenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "Microsoft Sam", "Microsoft Mike", "Microsoft Mary", "Sample TTS Voice", "SampleTTSVoice" };

    /// <summary>
    /// Both row tables are expression-bodied, so each access builds a new array and calls Loc.L
    /// again, and descriptions follow the current interface language. Every ForNetworkVoice or
    /// ForInstalledVoice lookup pays that cost. An unknown id in ForNetworkVoice gives the default
    /// tuple, whose Persona is null.
    /// </summary>
    public static IReadOnlyList<(string Id, VoicePersona Persona)> NetworkRows => new[]
    {
        ("he-IL-HilaNeural", new VoicePersona("יעל", "Yael", SpeakerGender.Female, Loc.L("Natural Hebrew female voice, warm and calm"))),
        ("he-IL-AvriNeural", new VoicePersona("יונתן", "Yonatan", SpeakerGender.Male, Loc.L("Natural Hebrew male voice, clear and even"))),
        ("onwK4e9ZLuTAKqWW03F9", new VoicePersona("עומר", "Omer", SpeakerGender.Male, Loc.L("Steady male voice, like a newsreader"))),
        ("bIHbv24MWmeRgasZH58o", new VoicePersona("אלון", "Alon", SpeakerGender.Male, Loc.L("Deep, relaxed male voice"))),
        ("ErXwobaYiN019PkySvjV", new VoicePersona("איתי", "Itai", SpeakerGender.Male, Loc.L("Friendly, lively male voice"))),
        ("21m00Tcm4TlvDq8ikWAM", new VoicePersona("תמר", "Tamar", SpeakerGender.Female, Loc.L("Calm female voice, good for long texts"))),
        ("XB0fDUnXU5powFXDhCwa", new VoicePersona("שירה", "Shira", SpeakerGender.Female, Loc.L("Soft, gentle female voice"))),
        ("pFZP5JQG7iQjIQuC4Bku", new VoicePersona("מאיה", "Maya", SpeakerGender.Female, Loc.L("Warm female voice, good for stories"))),
        ("EXAVITQu4vr4xnSDxMaL", new VoicePersona("נועה", "Noa", SpeakerGender.Female, Loc.L("Young, bright female voice"))),
        ("Xb7hH8MSUJpSbSDYk0k2", new VoicePersona("דנה", "Dana", SpeakerGender.Female, Loc.L("Confident, crisp female voice"))),
        ("en-US-AriaNeural", new VoicePersona("שקד", "Shaked", SpeakerGender.Female, Loc.L("American English, natural female voice"))),
        ("en-US-GuyNeural", new VoicePersona("רועי", "Roy", SpeakerGender.Male, Loc.L("American English, relaxed male voice"))),
        ("en-GB-SoniaNeural", new VoicePersona("נגה", "Noga", SpeakerGender.Female, Loc.L("British English, natural female voice"))),
        ("en-GB-RyanNeural", new VoicePersona("אריאל", "Ariel", SpeakerGender.Male, Loc.L("British English, natural male voice"))),
    };

    /// <summary>
    /// The personas on the voices the machine ships itself, keyed by the language the voice speaks
    /// and its speaker name.
    /// </summary>
    public static IReadOnlyList<(string Language, string SpeakerName, VoicePersona Persona)> InstalledRows => new[]
    {
        ("he-IL", "Asaf", new VoicePersona("רון", "Ron", SpeakerGender.Male, Loc.L("Clear, steady male voice, built into your PC"))),
        ("en-US", "David", new VoicePersona("עמית", "Amit", SpeakerGender.Male, Loc.L("American English, clear male voice"))),
        ("en-US", "Zira", new VoicePersona("הדס", "Hadas", SpeakerGender.Female, Loc.L("American English, calm female voice"))),
        ("en-US", "Mark", new VoicePersona("דור", "Dor", SpeakerGender.Male, Loc.L("American English, warm male voice"))),
        ("en-GB", "Hazel", new VoicePersona("שני", "Shani", SpeakerGender.Female, Loc.L("British English, bright female voice"))),
        ("en-GB", "George", new VoicePersona("בן", "Ben", SpeakerGender.Male, Loc.L("British English, calm male voice"))),
        ("en-GB", "Susan", new VoicePersona("מירב", "Meirav", SpeakerGender.Female, Loc.L("British English, mature female voice"))),
        ("en-AU", "Catherine", new VoicePersona("אורית", "Orit", SpeakerGender.Female, Loc.L("Australian English, calm female voice"))),
        ("en-AU", "James", new VoicePersona("תומר", "Tomer", SpeakerGender.Male, Loc.L("Australian English, friendly male voice"))),
        ("en-CA", "Linda", new VoicePersona("חן", "Chen", SpeakerGender.Female, Loc.L("Canadian English, female voice"))),
        ("en-CA", "Richard", new VoicePersona("אלעד", "Elad", SpeakerGender.Male, Loc.L("Canadian English, male voice"))),
        ("en-IN", "Heera", new VoicePersona("מור", "Mor", SpeakerGender.Female, Loc.L("Indian English, female voice"))),
        ("en-IN", "Ravi", new VoicePersona("יובל", "Yuval", SpeakerGender.Male, Loc.L("Indian English, male voice"))),
        ("en-IE", "Sean", new VoicePersona("שחר", "Shahar", SpeakerGender.Male, Loc.L("Irish English, male voice"))),
    };

    /// <summary>
    /// Strips the platform tokens from a voice name, leaving the bare speaker name —
    /// "Microsoft Server Speech Text to Speech Voice (he-IL, AvriNeural)" keeps "AvriNeural".
    /// Null when what remains is not a single capitalised ASCII word.
    /// </summary>
    public static string? SpeakerName(string voiceName)
    {
        // The name is trimmed first so the anchored server-voice pattern and the suffix checks
        // below see no surrounding whitespace.
        var name = voiceName.Trim();

        // Server voices take a separate path: the speaker is read from after the comma inside the
        // parentheses, and none of the separator, prefix or suffix stripping runs.
        var match = ServerVoice.Match(name);
        if (match.Success)
        {
            name = match.Groups["name"].Value.Trim();
        }
        else
        {
            // Everything from the first " - " on is dropped; for example, "Microsoft Asaf - Hebrew
            // (Israel)" becomes "Microsoft Asaf" before the prefix is removed.
            int cut = name.IndexOf(" - ", StringComparison.Ordinal);
            if (cut > 0) name = name[..cut]; // the regional display suffix Windows appends to a name

            // The prefix check ignores case, and the slice drops exactly its length, so "microsoft
            // Zira" also becomes "Zira".
            if (name.StartsWith("Microsoft ", StringComparison.OrdinalIgnoreCase))
                name = name["Microsoft ".Length..];

            // Strip the platform token Windows appends, leaving the bare speaker name —
            // "Asaf Online (Natural)" keeps "Asaf". Only the suffix is stripped; the name is kept.
            foreach (var token in new[] { " Online (Natural)", " (Natural)", " Desktop", " Mobile", " Online" })
                if (name.EndsWith(token, StringComparison.OrdinalIgnoreCase))
                    name = name[..^token.Length];

            // A final trim removes any space the cuts left, for example from a double space before
            // " Desktop", so that space cannot fail the single-word check.
            name = name.Trim();
        }

        // A speaker name is one capitalised ASCII word.
        if (name.Length > 0 && char.IsAsciiLetterUpper(name[0])
            && name.All(char.IsAsciiLetter))
            return name;
        // Anything left with a space, digit or lowercase first letter ends here. For example,
        // "Anna Maria" gives null, so ForInstalledVoice finds no persona for it.
        return null;
    }

    /// <summary>True for voices the app leaves out of its lists — the small robot voices the machine ships.</summary>
    public static bool IsHidden(string voiceName) => HiddenNames.Contains(voiceName.Trim());

    /// <summary>
    /// The rows a speaker list offers: every voice, with the hidden ones left out — unless it is the
    /// selected one, which stays visible so the choice is never lost.
    /// </summary>
    public static IReadOnlyList<VoiceInfo> Listable(IEnumerable<VoiceInfo> voices, string? selectedId) =>
        voices.Where(v => !v.IsHidden
                          || string.Equals(v.Id.Identifier, selectedId, StringComparison.Ordinal))
              .ToList();

    /// <summary>
    /// A title from a voice's language name and gender; the bare language name for any other gender,
    /// and an empty string when there is no language name.
    /// </summary>
    public static string FallbackTitle(string? languageName, SpeakerGender gender)
    {
        // Null and empty language names both give an empty string, so callers never get a bare ",
        // female voice".
        if (string.IsNullOrEmpty(languageName)) return string.Empty;
        // Any gender besides Female and Male falls to the bare language name, with no gender
        // wording.
        return gender switch
        {
            SpeakerGender.Female => Loc.L("{0}, female voice", languageName),
            SpeakerGender.Male => Loc.L("{0}, male voice", languageName),
            _ => languageName,
        };
    }

    /// <summary>The persona for a network voice by its catalogue id, or null when the app does not know it.</summary>
    public static VoicePersona? ForNetworkVoice(string id) =>
        NetworkRows.FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.Ordinal)).Persona;

    /// <summary>
    /// The persona for an installed voice by its speaker name and language; an empty language matches
    /// any. Null for a voice the app carries no persona for.
    /// </summary>
    public static VoicePersona? ForInstalledVoice(string voiceName, string language)
    {
        // Matching reuses SpeakerName's reduction, so "Microsoft Zira Desktop - English (United
        // States)" is looked up as "Zira".
        var name = SpeakerName(voiceName);
        // A name SpeakerName rejects could never equal a row's speaker, so the scan is skipped.
        if (name is null) return null;
        // Rows are scanned in order and the first match wins. With an empty language, a speaker
        // listed under two languages takes the earlier row. Both comparisons ignore case, so
        // "zira" with "EN-us" still finds Hadas.
        foreach (var (lang, speaker, persona) in InstalledRows)
            if (string.Equals(speaker, name, StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrEmpty(language)
                    || string.Equals(lang, language, StringComparison.OrdinalIgnoreCase)))
                return persona;
        return null;
    }

    // The speaker sits after the comma — ", AriaNeural)".
    private static readonly Regex ServerVoice = new(
        @"^Microsoft Server Speech Text to Speech Voice \([^,]+,\s*(?<name>[^)]+)\)$",
        RegexOptions.Compiled);

}
