/*
 * Simulates a streaming audio player against recorded arrival timings to produce the start time,
 * stall count and played seconds the bench reports, and estimates how many words have been heard
 * by a given playback second. StartTime finds when the start buffer's worth of audio was in. Play
 * then walks a fixed millisecond clock from that point: it advances the arrived-audio frontier,
 * plays at the given rate, stalls when the position catches up with arrived audio, and resumes at
 * one and a half buffers ahead or once input has finished. WordsReached builds a per-word audio
 * timeline and counts the words whose time has passed. Everything is static and keeps no state
 * between calls.
 */
namespace LorvoLix.Core.Support;

/// <summary>One delivery of audio: at wall second <see cref="At"/>, <see cref="AudioSeconds"/> seconds of audio had arrived in total.</summary>
public readonly record struct AudioArrival(double At, double AudioSeconds);

/// <summary>The outcome of a simulated playback: when it started (<c>null</c> when it never could), how often it stalled, and how much audio was played.</summary>
public sealed record BenchPlayback(double? StartedAt, int Stalls, double PlayedSeconds);

/// <summary>
/// What the bench's metrics HUD reports for one synthesis, computed from the arrival timings of its audio.
/// Pure and testable; the bench owns the prose around it.
/// </summary>
public static class BenchPlaybackModel
{
    /// <summary>
    /// The step the simulation clock advances per iteration: fine enough that a stall lines up with where the
    /// audio ran dry, coarse enough that a few minutes of audio simulates quickly.
    /// </summary>
    private const double Step = 0.001;

    /// <param name="arrivals">
    /// When each unit of audio reached the client, in delivery order: accumulated audio seconds at a
    /// monotonic-from-zero instant.
    /// </param>
    /// <param name="startBuffer">
    /// The player starts once this many seconds of audio have arrived; after a stall it resumes once one and a
    /// half times this much audio is buffered ahead of the position.
    /// </param>
    /// <param name="speed">Playback-rate multiplier; 1.0 is real-time, and a non-positive value counts as 1.0.</param>
    /// <param name="inputFinishedAt">
    /// When the input finished, in wall seconds on the arrivals' clock; `null` when it is not known. Once this
    /// instant has passed and every arrival is in, a stall ends at once and playback may finish when it reaches the last arrival.
    /// </param>
    /// <param name="window">How many simulated seconds past the start the simulation runs at most.</param>
    public static BenchPlayback Play(
        IReadOnlyList<AudioArrival> arrivals, double startBuffer, double speed, double? inputFinishedAt, double window)
    {
        // Simulation opens when the first start buffer's worth of audio had arrived; an empty waterfall stays
        // empty, it does not fake a stall from the moment the synthesis was clicked.
        var startTime = StartTime(arrivals, startBuffer, inputFinishedAt);
        // The start is null only when no arrival covers startBuffer and inputFinishedAt is null,
        // and that case reports nothing played.
        if (startTime is not { } simStart) return new BenchPlayback(null, 0, 0);

        // For example, a speed of 0 or -2 plays in real time.
        var rate = speed > 0 ? speed : 1.0;
        // Arrivals carry cumulative totals, so the last one is the whole audio length that
        // playback must reach before it may finish.
        var tailEnd = arrivals.Count > 0 ? arrivals[^1].AudioSeconds : 0.0;
        var position = 0.0;        // audio played so far
        var stalls = 0;
        var stalled = false;
        // The index persists across ticks, so each arrival is consumed once; this relies on
        // arrivals being in nondecreasing At order, because the scan stops at the first later one.
        var arrivedIndex = 0;
        var arrivedAudio = 0.0;

        // The loop ends at the window or at the break below; a window of zero or less runs no
        // ticks and reports zero played.
        for (var sim = simStart; sim < simStart + window; sim += Step)
        {
            // Advance the arrived frontier to everything delivered by now.
            while (arrivedIndex < arrivals.Count && arrivals[arrivedIndex].At <= sim)
            {
                // Assigns rather than adds, since each arrival already holds the running total.
                arrivedAudio = arrivals[arrivedIndex].AudioSeconds;
                arrivedIndex++;
            }

            // With a null inputFinishedAt this is never true, so playback cannot end at the tail:
            // it stalls there and stays stalled until the window ends.
            var allDelivered = inputFinishedAt is { } finished && sim >= finished && arrivedIndex >= arrivals.Count;

            if (stalled)
            {
                // For example, with startBuffer 2, playback resumes once arrived audio is 3
                // seconds ahead of the position.
                if (!allDelivered && arrivedAudio - position < startBuffer * 1.5) continue;
                stalled = false;
            }

            // Playing: position advances at playback rate until it catches up with what has arrived.
            position += rate * Step;
            // At rate 1 the position gains 0.001 per tick and is clamped to arrived audio on
            // reaching it. For example, with 4.0 seconds arrived, the tick that reaches 4.0 clamps
            // there and counts a stall unless everything is delivered.
            if (position >= arrivedAudio)
            {
                position = arrivedAudio;
                // Finishing requires both that the input has finished and that the frontier has
                // reached the final cumulative total.
                if (allDelivered && arrivedAudio >= tailEnd) break; // nothing left to hear
                // Counted once per catch-up; the stalled flag then skips ticks until the resume
                // condition holds.
                stalls++;
                stalled = true;
            }
        }

        // Position is in audio seconds, so at speed 2 it can exceed the elapsed wall time.
        return new BenchPlayback(simStart, stalls, position);
    }

    /// <summary>
    /// The wall instant playback starts: when enough audio has arrived to cover the start buffer, or, when no
    /// arrival reaches it, <paramref name="inputFinishedAt"/> (`null` when that is `null` too).
    /// </summary>
    public static double? StartTime(
        IReadOnlyList<AudioArrival> arrivals, double startBuffer, double? inputFinishedAt)
    {
        foreach (var arrival in arrivals)
        {
            // The first arrival whose cumulative audio meets the buffer wins, so a startBuffer of
            // zero or less starts at the first arrival.
            if (arrival.AudioSeconds >= startBuffer) return arrival.At;
        }
        return inputFinishedAt;
    }

    /// <summary>
    /// How many words of a proxy stream's delivered text have been *heard* by simulated-playback second
    /// `playedSeconds`: each piece lasts its measured seconds where measured, and otherwise its character count
    /// times the measured pieces' average seconds per character (or `defaultSecondsPerUnit` when nothing was
    /// measured); a word counts once its audio time has passed.
    /// </summary>
    public static int WordsReached(
        IReadOnlyList<Tts.Cloud.ProxyStreamPiece> pieces,
        IReadOnlyList<double> measuredSeconds,
        double playedSeconds,
        double defaultSecondsPerUnit)
    {
        // The first measuredSeconds.Count pieces are the measured ones, and Take stops at the
        // list's end if there are more measurements than pieces.
        var measuredCharacters = pieces.Take(measuredSeconds.Count).Sum(p => p.CharacterCount);
        // For example, measured pieces of 100 and 300 characters taking 2 and 6 seconds give 8/400
        // = 0.02 seconds per character, so an unmeasured 50-character piece is given 1 second.
        var perUnit = measuredCharacters > 0 && measuredSeconds.Sum() > 0
            ? measuredSeconds.Sum() / measuredCharacters
            : defaultSecondsPerUnit;
        var timeline = Tts.Cloud.CloudHighlightEstimate.Timeline(
            pieces.Select((piece, index) => (
                piece.Words,
                index < measuredSeconds.Count ? measuredSeconds[index] : piece.CharacterCount * perUnit)));
        // The 1e-9 tolerance lets a word whose audio time equals playedSeconds count despite
        // floating-point error.
        return timeline.Count(word => word.AudioTime <= playedSeconds + 1e-9);
    }
}
