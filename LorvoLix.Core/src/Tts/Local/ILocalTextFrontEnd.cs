/*
 * Turns text into the list of sentences the local voice will synthesize.
 */
namespace LorvoLix.Core.Tts.Local;

/// <summary>Splits text into the sentences the local voice speaks.</summary>
public interface ILocalTextFrontEnd
{
    IReadOnlyList<LocalSentence> Prepare(string text);
}
