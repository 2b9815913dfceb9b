/*
 * Finds the voice samples bundled with the app, one MP3 per cloud or online voice in the
 * VoiceSamples folder beside the program, and builds the short texts a voice preview speaks: a
 * Hebrew and an English sentence, each in the voice chosen for its language.
 */
using LorvoLix.Core.Models;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Tts.Edge;

namespace LorvoLix.Core.Tts.Cloud;

/// <summary>
/// The bundled voice samples and the preview texts.
/// </summary>
public static class VoiceSampleLibrary
{
    /// <summary>The folder beside the program that holds the samples, one "voice id.mp3" each.</summary>
    public const string FolderName = "VoiceSamples";

    /// <summary>What a Hebrew voice says when previewed.</summary>
    public const string HebrewSample = "שלום, כך אני נשמע כשאני קורא לך.";

    /// <summary>What an English voice says when previewed.</summary>
    public const string EnglishSample = "Hello, this is how I sound when I read to you.";

    /// <summary>Every voice a sample is bundled for: the cloud tiers' voices and the online voices.</summary>
    public static IEnumerable<string> ExpectedVoiceIds() =>
        PremiumVoiceCatalog.Voices(ProxyTtsTier.Best)
            .Concat(PremiumVoiceCatalog.Voices(ProxyTtsTier.Medium))
            .Select(v => v.Id)
            .Concat(EdgeVoiceCatalog.All.Select(v => v.Id))
            .Distinct(StringComparer.Ordinal);

    /// <summary>
    /// The sample file of a voice, or null when none is bundled or it is empty.
    /// </summary>
    /// <param name="appDirectory">The program's folder; null is this program's.</param>
    public static string? SampleFile(string voiceId, string? appDirectory = null)
    {
        if (string.IsNullOrEmpty(voiceId) || voiceId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
        var path = Path.Combine(appDirectory ?? AppContext.BaseDirectory, FolderName, voiceId + ".mp3");
        var file = new FileInfo(path);
        return file.Exists && file.Length > 0 ? path : null;
    }

    /// <summary>The expected voices whose sample is missing or empty, in catalogue order.</summary>
    public static IReadOnlyList<string> MissingVoiceIds(string appDirectory) =>
        ExpectedVoiceIds().Where(id => SampleFile(id, appDirectory) is null).ToList();

    /// <summary>One online voice's preview: the sample of its language, in that voice.</summary>
    public static IReadOnlyList<SpeechRun> RunsForFreeVoice(string voiceId)
    {
        bool hebrew = EdgeVoiceCatalog.All.FirstOrDefault(v => v.Id == voiceId)?.Language is { } language
            ? language.StartsWith("he", StringComparison.OrdinalIgnoreCase)
            : voiceId.StartsWith("he", StringComparison.OrdinalIgnoreCase);
        return [Sample(hebrew, voiceId, 0)];
    }

    /// <summary>The online voices' preview: the Hebrew and then the English sample, each in its voice.</summary>
    public static IReadOnlyList<SpeechRun> RunsForFreeVoices(AppSettings settings) =>
        Both(settings.EdgeHebrewVoiceId, settings.EdgeEnglishVoiceId);

    /// <summary>
    /// The installed voices' preview: with two languages, each sample in the voice set for it;
    /// with one voice, the sample of that voice's language. A voice the machine does not have is
    /// left to the engine's own choice.
    /// </summary>
    public static IReadOnlyList<SpeechRun> RunsForInstalledVoices(AppSettings settings, Func<VoiceId, VoiceInfo?> find)
    {
        if (settings.BilingualEnabled)
            return Both(Installed(settings.HebrewVoice, find), Installed(settings.EnglishVoice, find));
        var single = settings.SingleVoice ?? settings.EnglishVoice;
        var info = single is { } id ? find(id) : null;
        bool hebrew = info?.Language.StartsWith("he", StringComparison.OrdinalIgnoreCase) ?? false;
        return [Sample(hebrew, info?.Id.Identifier, 0)];
    }

    private static string? Installed(VoiceId? id, Func<VoiceId, VoiceInfo?> find) =>
        id is { } voice && find(voice) is { } info ? info.Id.Identifier : null;

    private static IReadOnlyList<SpeechRun> Both(string? hebrewVoice, string? englishVoice) =>
        [Sample(true, hebrewVoice, 0), Sample(false, englishVoice, HebrewSample.Length + 1)];

    private static SpeechRun Sample(bool hebrew, string? voice, int offset) => new(
        hebrew ? HebrewSample : EnglishSample,
        string.IsNullOrEmpty(voice) ? null : new VoiceId(voice),
        offset,
        hebrew ? TextScript.Hebrew : TextScript.Latin);
}
