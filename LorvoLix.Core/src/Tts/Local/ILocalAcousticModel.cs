/*
 * Declares the local acoustic model, which lists its voice styles and synthesizes one prepared
 * sentence into a sample array. It also declares the loader that builds the voice's components
 * from a models directory.
 */
namespace LorvoLix.Core.Tts.Local;

/// <summary>The local voice's acoustic model: turns a prepared sentence into samples.</summary>
public interface ILocalAcousticModel : IDisposable
{
    IReadOnlyList<LocalVoiceStyle> Voices { get; }

    float[] Synthesize(LocalSentence sentence, string voiceId, float speed, CancellationToken ct = default);
}

/// <summary>Loads the local voice's components from a models directory.</summary>
public delegate LocalVoiceComponents LocalVoiceLoader(string modelsDirectory);
