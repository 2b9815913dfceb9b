/*
 * Describes an installed voice; DisplayName and IsHidden are recomputed on every read from
 * Tts.VoiceRows and Tts.VoicePersonas.
 */
namespace LorvoLix.Core.Models;

public sealed record VoiceInfo(VoiceId Id,
    string Name,
    string Language,
    string QualityTier,
    string LanguageName = "",
    string Gender = "",
    SpeakerGender SpeakerGender = SpeakerGender.Unspecified)
{
    public string DisplayName => Tts.VoiceRows.ForInstalled(this).OneLine;
    public bool IsHidden => Tts.VoicePersonas.IsHidden(Id.Identifier);
}
