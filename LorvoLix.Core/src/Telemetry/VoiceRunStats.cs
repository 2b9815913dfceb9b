/*
 * Counts what a read's speech plan held without keeping any of its text: how many runs, how many
 * were Hebrew and how many Latin, how many voices spoke, and how long the text was. The
 * diagnostics recorder keeps one for the read in flight and sends it as coarse buckets.
 */
using LorvoLix.Core.Models;

namespace LorvoLix.Core.Telemetry;

/// <summary>The shape of a read's speech runs, in counts only.</summary>
public sealed record VoiceRunStats(int Runs, int HebrewRuns, int LatinRuns, int Voices, int Characters)
{
    /// <summary>The counts for <paramref name="runs"/>; a run with no voice counts toward none.</summary>
    public static VoiceRunStats Of(IReadOnlyList<SpeechRun> runs) => new(
        runs.Count,
        runs.Count(r => r.Script == TextScript.Hebrew),
        runs.Count(r => r.Script == TextScript.Latin),
        runs.Where(r => r.Voice is not null).Select(r => r.Voice).Distinct().Count(),
        runs.Sum(r => r.Text.Length));

    /// <summary>
    /// Which scripts the read spoke: "hebrew", "latin", "mixed" when both, "none" when neither.
    /// </summary>
    public string Scripts => (HebrewRuns > 0, LatinRuns > 0) switch
    {
        (true, true) => "mixed",
        (true, false) => "hebrew",
        (false, true) => "latin",
        _ => "none",
    };
}
