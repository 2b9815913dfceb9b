/*
 * Lets an engine that cannot speak every language say so before a read is handed to it, so a
 * fallback that would stay silent is not chosen.
 */
using LorvoLix.Core.Models;

namespace LorvoLix.Core.Abstractions;

/// <summary>
/// An engine that speaks only some texts, for example only the languages it has voices for.
/// </summary>
public interface ISelectiveSpeech
{
    /// <summary>Whether every one of these runs can be spoken.</summary>
    bool CanSpeakAll(IReadOnlyList<SpeechRun> runs);
}
