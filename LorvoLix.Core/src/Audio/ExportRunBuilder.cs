/*
 * Turns a document's text into the ordered speech runs a renderer plans from: one run for the
 * whole text, or one per script segment in bilingual mode. The renderer's declared granularity
 * decides whether that is done for the whole document or once per sentence.
 */
using LorvoLix.Core.Models;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Tts;

namespace LorvoLix.Core.Audio;

/// <summary>
/// The text runs a document export renders, in the same order a live play would
/// speak them.
///
/// <para>In bilingual mode the text is segmented by script, so the export speaks
/// each run with its script's voice. With bilingual mode off every run gets the
/// one selected voice and the document's dominant script.</para>
/// </summary>
public static class ExportRunBuilder
{
    /// <summary>
    /// The runs for <paramref name="text"/>, or nothing when the document is
    /// empty or has nothing speakable — an empty file is never the answer.
    /// </summary>
    public static IReadOnlyList<SpeechRun> Runs(string? text, AppSettings settings)
    {
        if (!AudioExportPolicy.IsSpeakable(text)) return Array.Empty<SpeechRun>();

        if (settings.BilingualEnabled)
        {
            // Script segments with nothing speakable are dropped, so the result can be empty even
            // when the whole text is speakable.
            return ScriptSegmenter.Segment(text, settings.HebrewVoice, settings.EnglishVoice)
                .Where(run => AudioExportPolicy.IsSpeakable(run.Text))
                .ToList();
        }

        // Without a single-voice setting the English voice is used, and the whole text goes as one
        // run tagged with its dominant script.
        var voice = settings.SingleVoice ?? settings.EnglishVoice;
        return [new SpeechRun(text, voice, 0, TextScripts.Dominant(text))];
    }

    /// <summary>
    /// The runs of each sentence of <paramref name="text"/>, in order, for a
    /// sentence-granularity export. A text that yields no sentence runs falls
    /// back to <see cref="Runs"/> for the whole text.
    /// </summary>
    public static IReadOnlyList<SpeechRun> SentenceRuns(string? text, AppSettings settings)
    {
        if (!AudioExportPolicy.IsSpeakable(text)) return Array.Empty<SpeechRun>();

        var runs = new List<SpeechRun>();
        // Each sentence passes through Runs, so bilingual mode splits within sentences, and
        // unspeakable sentences add nothing.
        foreach (var sentence in ExportTextChunker.Sentences(text))
            runs.AddRange(Runs(sentence, settings));
        // If no sentence gives a run, the whole text is tried as one document instead.
        if (runs.Count <= 0) return Runs(text, settings);
        return runs;
    }

    /// <summary>
    /// The run plan for <paramref name="renderer"/>'s declared granularity:
    /// sentence runs for a sentence renderer, document runs otherwise.
    /// </summary>
    public static IReadOnlyList<SpeechRun> For(IOfflineAudioRenderer renderer, string? text, AppSettings settings) =>
        renderer.Granularity == ExportRunGranularity.Sentence
            ? SentenceRuns(text, settings)
            : Runs(text, settings);
}
