/*
 * Lists the voices installed in Windows that the system voice (System.Speech) can speak with, as
 * the reader's voice records: the voice name is its id, and its culture gives the language. A
 * language's default is the system's own default voice when it speaks that language, else the
 * first installed voice that does. Every call asks Windows again, so a voice added while the app
 * runs shows up at the next look.
 */
using System.Speech.Synthesis;
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Models;
using CoreVoiceInfo = LorvoLix.Core.Models.VoiceInfo;

namespace LorvoLix.App.Platform;

/// <summary>The enabled voices of the Windows speech platform.</summary>
public sealed class WindowsVoiceCatalog : IVoiceCatalog
{
    public IReadOnlyList<CoreVoiceInfo> AllVoices()
    {
        try
        {
            using var synthesizer = new SpeechSynthesizer();
            return synthesizer.GetInstalledVoices()
                .Where(v => v.Enabled)
                .Select(v => ToVoice(v.VoiceInfo))
                .ToList();
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or InvalidOperationException
                                       or System.Runtime.InteropServices.COMException)
        {
            Diagnostics.Log("[voices] the Windows voices could not be listed: " + ex.Message);
            return Array.Empty<CoreVoiceInfo>();
        }
    }

    public IReadOnlyList<CoreVoiceInfo> VoicesForLanguage(string languagePrefix) =>
        AllVoices().Where(v => Speaks(v.Language, languagePrefix)).ToList();

    public VoiceId? DefaultVoiceId(string languagePrefix)
    {
        var voices = VoicesForLanguage(languagePrefix);
        if (voices.Count == 0) return null;
        try
        {
            // The voice chosen in Windows' own speech settings wins when it speaks the language.
            using var synthesizer = new SpeechSynthesizer();
            var systemDefault = synthesizer.Voice?.Name;
            if (voices.FirstOrDefault(v => v.Name == systemDefault) is { } chosen) return chosen.Id;
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or InvalidOperationException
                                       or System.Runtime.InteropServices.COMException)
        {
            Diagnostics.Log("[voices] the Windows default voice could not be read: " + ex.Message);
        }
        return voices[0].Id;
    }

    /// <summary>
    /// The installed voice to speak a run with: the run's own voice when it is installed and
    /// enabled, else the first voice of the run's script (Hebrew or English), else none, which
    /// leaves the synthesizer's current voice.
    /// </summary>
    internal static string? VoiceNameFor(SpeechRun run, IReadOnlyCollection<InstalledVoice> installed)
    {
        var enabled = installed.Where(v => v.Enabled).Select(v => v.VoiceInfo).ToList();
        if (run.Voice is { IsEmpty: false } wanted
            && enabled.FirstOrDefault(v => v.Name == wanted.Identifier) is { } named)
            return named.Name;
        var language = run.Script switch
        {
            TextScript.Hebrew => "he",
            TextScript.Latin => "en",
            _ => null,
        };
        return language is null ? null : enabled.FirstOrDefault(v => Speaks(v.Culture.Name, language))?.Name;
    }

    private static CoreVoiceInfo ToVoice(System.Speech.Synthesis.VoiceInfo voice)
    {
        var gender = voice.Gender switch
        {
            VoiceGender.Female => SpeakerGender.Female,
            VoiceGender.Male => SpeakerGender.Male,
            _ => SpeakerGender.Unspecified,
        };
        return new CoreVoiceInfo(
            new VoiceId(voice.Name),
            voice.Name,
            voice.Culture?.Name ?? string.Empty,
            "on-device",
            voice.Culture?.DisplayName ?? string.Empty,
            gender == SpeakerGender.Unspecified ? string.Empty : gender.ToString(),
            gender);
    }

    /// <summary>"he-IL" speaks "he"; "hebrew" does not, because the prefix ends at a subtag.</summary>
    private static bool Speaks(string language, string prefix) =>
        language.Equals(prefix, StringComparison.OrdinalIgnoreCase)
        || language.StartsWith(prefix + "-", StringComparison.OrdinalIgnoreCase);
}
