/*
 * Defines the audio warm-up a reading holds while it runs: started as a read begins, so the output
 * device is awake by the time speech arrives, and stopped when the read ends however it ends.
 */
namespace LorvoLix.Core.Abstractions;

/// <summary>Keeps the audio output awake for the length of a read.</summary>
public interface IAudioWarmup
{
    /// <summary>A read began; calling it again while started changes nothing.</summary>
    void Start();

    /// <summary>The read ended, finished, stopped or failed.</summary>
    void Stop();
}
