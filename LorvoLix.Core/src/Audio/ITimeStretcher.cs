/*
 * Declares a speed changer that works in a write, flush and read cycle. Write buffers input, Read
 * drains whatever output is ready, and Flush at the end of input pushes out what the engine still
 * holds. AddsDelay warns that output frames do not line up with input frames in time.
 */
namespace LorvoLix.Core.Audio;

/// <summary>
/// Changes the speed of a stream of audio frames.
/// </summary>
public interface ITimeStretcher
{
    double Rate { get; }

    /// <summary>
    /// True when the stretcher needs more input before it can start
    /// emitting, so its output starts later than its input.
    /// </summary>
    bool AddsDelay { get; }

    // Feeds input frames; the engine buffers internally.
    void Write(ReadOnlySpan<float> input);

    // Drains the internal buffers so the output holds everything the
    // input will produce and Read can return it without another Write.
    void Flush();

    /// <summary>Reads up to <paramref name="output"/>.Length output frames; returns the count, 0 at the end.</summary>
    int Read(Span<float> output);
}
