/*
 * Splits text into consecutive runs by letter script so that each run can go to its own voice.
 * Only Hebrew and Latin letters open or end a run. Spaces, digits and punctuation stay with the
 * run they follow, and any before the first letter join the first run.
 */
using LorvoLix.Core.Models;

namespace LorvoLix.Core.Tts;

/// <summary>
/// Splits text into runs of <see cref="TextScript.Hebrew"/> and <see cref="TextScript.Latin"/>,
/// assigning each the configured voice. <see cref="TextScript.Neutral"/> characters — space, digits,
/// punctuation — extend the current run, so they are read by whichever voice is speaking around them.
/// </summary>
public static class ScriptSegmenter
{
    /// <summary>
    /// Splits <paramref name="text"/> into <see cref="SpeechRun"/>s. Every character lands in exactly one
    /// run, in order; text with no Hebrew or Latin letters at all becomes a single Hebrew run.
    /// </summary>
    public static IReadOnlyList<SpeechRun> Segment(string text, VoiceId? hebrewVoice, VoiceId? latinVoice)
    {
        var runs = new List<SpeechRun>();
        // An empty string yields no runs at all, not the single Hebrew run that all-neutral text
        // gets.
        if (text.Length == 0) return runs;

        int start = 0;
        var current = TextScript.Neutral;
        for (int i = 0; i < text.Length; i++)
        {
            var script = TextScripts.Of(text[i]);
            // Neutral characters never close a run. In "ab שלום" the space at index 2 stays in the
            // Latin run, and the Hebrew run starts at index 3.
            if (script == TextScript.Neutral) continue;
            if (current == TextScript.Neutral)
                current = script;
            else if (script != current)
            {
                runs.Add(MakeRun(text, start, i, current, hebrewVoice, latinVoice));
                start = i;
                current = script;
            }
        }
        // The last run is always added. If no letter was ever seen, current is still Neutral and
        // the whole text becomes one run.
        runs.Add(MakeRun(text, start, text.Length, current, hebrewVoice, latinVoice));
        return runs;
    }

    private static SpeechRun MakeRun(string text, int start, int end, TextScript script,
        VoiceId? hebrewVoice, VoiceId? latinVoice)
    {
        var content = text[start..end];
        // A run made only of neutral characters is read as Hebrew.
        var effective = script == TextScript.Neutral ? TextScript.Hebrew : script;
        var voice = effective == TextScript.Hebrew ? hebrewVoice : latinVoice;
        return new SpeechRun(content, voice, start, effective);
    }
}
