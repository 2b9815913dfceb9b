/*
 * Describes the audio output that reading plays through. Start hands over a SpeechRenderCallback,
 * which the device calls on its own thread to fill each float32 buffer. PlayedSamples and
 * LatencySeconds together give what the listener is hearing: on a 44100 Hz output, 88200 played
 * samples is 2.0 s handed over, and subtracting a latency of 0.05 gives 1.95 s heard.
 * Interruptions from outside arrive through the Interrupted event, after which TryRestart or
 * Abandon settles the output. PlayerSignal records what preceded a stop.
 */
namespace LorvoLix.Core.Audio.Streaming;

/// <summary>What preceded a stop on the output.</summary>
public enum PlayerSignal
{
    // Neither side had stopped anything.
    None,

    // Paused, or stopped to fetch what it was waiting for, and now playing again.
    Started,

    // Flushed by a stop that never started again.
    Finished,
}

/// <summary>The callback filling one buffer of float32 frames.</summary>
public delegate void SpeechRenderCallback(Span<float> buffer);

/// <summary>
/// Push-based audio output: the reader renders ahead of the speaker and the device pulls.
/// <para/>
/// Callbacks arrive on an output thread: they must touch only thread-safe state and must not allocate.
/// </summary>
public interface ISpeechOutput : IDisposable
{
    /// <summary>Starts pulling; call once after the player exists.</summary>
    void Start(SpeechRenderCallback render);

    /// <summary>Frames actually handed to the device so far.</summary>
    long PlayedSamples { get; }

    /// <summary>How far behind the handed-over frames the speaker is, in seconds.</summary>
    double LatencySeconds { get; }

    /// <summary>
    /// Pause and Resume act on the device output directly, apart from the interruption path that
    /// TryRestart handles.
    /// </summary>
    void Pause();
    void Resume();

    /// <summary>Raised when something outside the player interrupts the output.</summary>
    event Action<OutputInterruption> Interrupted;

    /// <summary>Tries to start the output again after an interruption; false when it could not.</summary>
    bool TryRestart();

    /// <summary>Gives up on the output for the given reason.</summary>
    void Abandon(Exception reason);
}
