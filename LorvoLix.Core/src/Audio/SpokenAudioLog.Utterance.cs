/*
 * Says whether an utterance of the spoken-audio log gave the reader anything to hear, by the same
 * cuts Pieces makes: on the device, a finished utterance or a word spoken; streamed, a segment
 * that played something.
 */
using LorvoLix.Core.Settings;

namespace LorvoLix.Core.Audio;

public sealed partial class SpokenAudioLog
{
    private sealed partial class Utterance
    {
        /// <summary>Whether any of it was heard.</summary>
        public bool ProducedAudio => Kind == TtsEngineKind.OnDevice
            ? (Finished ? Runs.Count > 0 : SpokenThrough is > 0)
            : Segments.Any(s => s.PlayedSomething);
    }
}
