/*
 * One request to the online voice when a reading is synthesized whole rather than streamed, and
 * the plan that cuts a reading into such requests.
 */
using LorvoLix.Core.Models;

namespace LorvoLix.Core.Tts.Edge;

/// <summary>One text to synthesize, in its voice and language.</summary>
public sealed record EdgeRequest(string Text, string Voice, string Language);

/// <summary>
/// The plan for synthesizing a whole reading: pieces of the largest size from the start, since
/// nothing plays until every piece is back, each in its own voice and language.
/// </summary>
public static class EdgeReadingPlan
{
    /// <summary>The reading's pieces in order, each in one voice.</summary>
    public static IReadOnlyList<EdgeStreamPiece> Plan(
        IReadOnlyList<SpeechRun> runs, Func<SpeechRun, (string Voice, string Language)> voiceFor,
        int cap = EdgeStreamPlan.Cap)
        => EdgeStreamPlan.Plan(runs, voiceFor, cap, cap);
}
