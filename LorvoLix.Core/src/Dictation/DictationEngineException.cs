/*
 * The failure of a dictation engine. LoadFailed tells a model that would not open from one that
 * opened and then failed on the speech, because only the first steps the tier down.
 */
namespace LorvoLix.Core.Dictation;

/// <summary>A dictation engine could not load its model, or could not finish the text.</summary>
public sealed class DictationEngineException(bool loadFailed, string message, Exception? inner = null)
    : Exception(message, inner)
{
    /// <summary>True when the model would not open.</summary>
    public bool LoadFailed { get; } = loadFailed;
}
