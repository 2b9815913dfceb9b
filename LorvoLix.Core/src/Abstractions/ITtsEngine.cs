/*
 * Defines the contract a speech engine meets so a reader can drive it. Callers set the callback
 * properties, call Speak with runs and a rate, then steer with Pause, Resume, Seek or Stop while
 * the boundary, start, finish and error callbacks report back. Each callback is one settable
 * delegate, so assigning it replaces any handler set before.
 */
using LorvoLix.Core.Models;

namespace LorvoLix.Core.Abstractions;

/// <summary>
/// Text-to-speech with word-boundary events, pause/resume and seeking.
/// </summary>
public interface ITtsEngine
{
    /// <summary>Raised when the synthesizer reaches a word, with its original-text range and
    /// the time, in seconds since that sentence's audio began, at which the word is spoken.</summary>
    Action<TextRange, double>? OnWordBoundary { get; set; }

    /// <summary>Raised when the last utterance has finished.</summary>
    Action? OnFinish { get; set; }

    /// <summary>Raised when the current utterance fails.</summary>
    Action<string>? OnError { get; set; }

    /// <summary>Raised when audio for a request has actually begun.</summary>
    Action? OnSpeechStarted { get; set; }

    bool IsSpeaking { get; }
    bool IsPaused { get; }

    /// <summary>Speaks these runs at this rate. Replaces anything already speaking.</summary>
    void Speak(IReadOnlyList<SpeechRun> runs, float rate);

    /// <summary>
    /// Unlike Stop, which ends the read outright, this is the call that Resume undoes.
    /// </summary>
    void Pause();
    void Resume();
    /// <summary>Stops reading outright.</summary>
    void Stop();

    /// <summary>Starts speaking from the character at a global offset into the spoken
    /// text. Returns false when no speech is in progress or the offset is not in it.</summary>
    bool Seek(int globalOffset);
}
