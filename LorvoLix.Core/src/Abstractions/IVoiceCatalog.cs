/*
 * Lists the voices a reader can offer, either all of them or those whose language starts with a
 * given subtag. It also names a language's default voice, which may be absent.
 */
using LorvoLix.Core.Models;

namespace LorvoLix.Core.Abstractions;

public interface IVoiceCatalog
{
    IReadOnlyList<VoiceInfo> AllVoices();

    /// <summary>
    /// Voices for a language, matched by subtag prefix.
    /// </summary>
    IReadOnlyList<VoiceInfo> VoicesForLanguage(string languagePrefix);

    /// <summary>
    /// The default voice for a language, if there is one.
    /// </summary>
    VoiceId? DefaultVoiceId(string languagePrefix);
}
