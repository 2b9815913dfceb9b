/*
 * Maps the app's cloud voice settings onto offline playback. The speed comes from the cloud rate
 * percentage, and gender comes from the catalog entry of the voice a piece names, or else the
 * Hebrew setting. StyleFor then picks an offline voice of that gender.
 */
using LorvoLix.Core.Tts.Edge;

namespace LorvoLix.Core.Tts.Local;

/// <summary>
/// Turns quavolio's own voice settings into local voice identifiers.
/// </summary>
public static class LocalVoiceMapping
{
    /// <summary>Converts the normalized rate to a speed multiplier, using the same percentage as the cloud voice.</summary>
    public static float SpeedFor(float normalizedRate) => 1f + EdgeSsml.RatePercent(normalizedRate) / 100f;

    /// <summary>True if the cloud voice setting names a male voice. Used only to pick the local voice on the other side.</summary>
    public static bool IsMaleVoice(string? edgeVoiceId)
    {
        // A null or empty setting, and below any id missing from the catalog, fall back to the
        // he-IL-AvriNeural entry; First throws if that entry is absent.
        var id = string.IsNullOrEmpty(edgeVoiceId) ? "he-IL-AvriNeural" : edgeVoiceId;
        var v = EdgeVoiceCatalog.All.FirstOrDefault(v => v.Id == id) ?? EdgeVoiceCatalog.All.First(v => v.Id == "he-IL-AvriNeural");
        // Both patterns need "(" or ", " right before "male", so labels containing "female" never
        // match.
        return v.ProviderName.Contains("(male)", StringComparison.Ordinal) || v.ProviderName.Contains(", male)", StringComparison.Ordinal);
    }

    /// <summary>
    /// Whether a piece should be spoken with a male voice: a piece with a Hebrew or
    /// English voice of its own takes that voice's gender, any other piece the Hebrew
    /// voice setting's.
    /// </summary>
    public static bool SpeaksAsMan(string? pieceVoice, string? hebrewVoiceSetting) =>
        IsMaleVoice(IsHebrewVoice(pieceVoice) || IsEnglishVoice(pieceVoice) ? pieceVoice : hebrewVoiceSetting);

    static bool IsHebrewVoice(string? pieceVoice) => pieceVoice?.StartsWith("he", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>True if the voice identifier names an English voice.</summary>
    public static bool IsEnglishVoice(string? pieceVoice) => pieceVoice?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Picks one of the local voices of the wanted gender, ordered by identifier.
    /// </summary>
    /// <param name="english">
    /// <c>true</c> takes the second matching voice when there is more than one.
    /// </param>
    public static string? StyleFor(
        IReadOnlyList<LocalVoiceStyle> voices,
        bool male,
        bool english = false)
    {
        var ranked = voices.Where(v => v.IsMale == male).OrderBy(v => v.Id, StringComparer.Ordinal).ToList();
        // With english set, the second voice of the gender is taken, so Hebrew and English pieces
        // can sound different when two voices exist.
        if (english && ranked.Count > 1) return ranked[1].Id;
        // With no voice of that gender, the first voice in the list's own order is taken whatever
        // its gender; an empty list gives null.
        return ranked.FirstOrDefault()?.Id ?? voices.FirstOrDefault()?.Id;
    }
}
