/*
 * Keeps, under one lock, a list of utterances, each holding the stretches of received audio that
 * were heard and the rate each was heard at. Playback drives it in order: BeginUtterance adds an
 * utterance, and AudioStarted opens a segment on the newest one. ChangeRate or ChangePlaybackRate
 * split the open segment, Interrupt closes it, and MarkUtteranceFinished marks the whole utterance
 * done. Every recording call acts only on the last utterance and its last segment, so calls made
 * before any utterance exists are ignored. Pieces turns the log into HeardMp3 pieces for streamed
 * audio and SpokenOnDevice pieces for on-device text, cut at the recorded ends.
 */
using LorvoLix.Core.Models;
using LorvoLix.Core.Settings;

namespace LorvoLix.Core.Audio;

/// <summary>
/// A record of what was really spoken: the audio that was played back, cut off where playback was cut off.
/// </summary>
/// <remarks>
/// <para>
/// A segment runs from the point something became audible to the point it went silent again, and that is what a
/// recording contains. A reading the narrator quits mid-way has no recording from that point on.
/// </para>
/// <para>
/// Segments that have never ended are the utterance that's playing right now, and since a segment can't run past the end
/// of the audio that's true at any moment.
/// </para>
/// </remarks>
public sealed partial class SpokenAudioLog
{
    /// <summary>
    /// Guards _utterances and every Utterance and Segment inside it; every public member reads or
    /// changes them only while holding it.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<Utterance> _utterances = new();

    /// <summary>
    /// True when no utterance has ProducedAudio set, which includes an empty list.
    /// </summary>
    public bool IsEmpty { get { lock (_gate) return !_utterances.Any(u => u.ProducedAudio); } }

    /// <summary>The engine behind each utterance that produced audio, in order, without repeats.</summary>
    public IReadOnlyList<TtsEngineKind> EngineKinds
    {
        get { lock (_gate) return _utterances.Where(u => u.ProducedAudio).Select(u => u.Kind).Distinct().ToArray(); }
    }

    /// <summary>Turns recording on or off. <see cref="BeginUtterance"/> does nothing while it's off.</summary>
    private readonly bool _isEnabled;

    /// <summary>
    /// With isEnabled false the list stays empty, so every other recording call returns at its
    /// Count check and Pieces returns an empty list.
    /// </summary>
    public SpokenAudioLog(bool isEnabled) => _isEnabled = isEnabled;

    public void Reset()
    {
        // Drops everything, including an utterance still playing; later AudioStarted, ChangeRate
        // or Interrupt calls do nothing until BeginUtterance adds a new one.
        lock (_gate) _utterances.Clear();
    }

    public void BeginUtterance(TtsEngineKind kind, IReadOnlyList<SpeechRun> runs, float rate)
    {
        if (!_isEnabled) return;

        // The runs list is not copied here, and the new utterance becomes the target of every
        // following recording call.
        lock (_gate) _utterances.Add(new Utterance(kind, runs, rate));
    }

    /// <summary>Records that an utterance's audio has just become audible.</summary>
    /// <remarks>
    /// <paramref name="previousHeardUntil"/> closes the previous segment at the moment playback moved on, which matters
    /// for prefetched audio: it is all received at once, but may only be played for a few seconds before its neighbour
    /// takes over.
    /// <para>
    /// <paramref name="mp3"/> is kept by reference rather than copied.
    /// </para>
    /// </remarks>
    public void AudioStarted(byte[] mp3, float playbackRate, double startSeconds, double? previousHeardUntil = null)
        => AudioStarted(() => mp3, playbackRate, startSeconds, previousHeardUntil);

    /// <summary>
    /// The bytes come from a delegate that only Pieces calls, so recording a segment never reads or
    /// copies the audio.
    /// </summary>
    public void AudioStarted(Func<byte[]> receivedMp3, float playbackRate, double startSeconds, double? previousHeardUntil = null)
    {
        lock (_gate)
        {
            if (_utterances.Count == 0) return;

            var utterance = _utterances[^1];

            // The previous segment is closed only while the utterance isn't finished, because
            // MarkUtteranceFinished sets the last End to null to mean it played out. An End
            // already set by Interrupt is overwritten with previousHeardUntil.
            if (previousHeardUntil is { } heardUntil && utterance.Segments.Count > 0 && !utterance.Finished)
                utterance.Segments[^1].End = heardUntil;

            // The new segment is open (End null) from startSeconds into this audio; for example,
            // prefetched audio picked up 2.5 s in gets Start 2.5.
            utterance.Segments.Add(new Segment(receivedMp3, playbackRate, startSeconds));
        }
    }

    /// <summary>
    /// Records that the rate changed, which playback usually can't do itself.
    /// </summary>
    /// <remarks>
    /// The segment that was being heard is closed at <paramref name="positionSeconds"/>, and a new segment over the same
    /// audio is opened there at the new rate.
    /// </remarks>
    public void ChangeRate(float playbackRate, double positionSeconds)
    {
        lock (_gate)
        {
            if (_utterances.Count == 0) return;

            var utterance = _utterances[^1];
            // A finished utterance, or one with no segment yet, has no open audio to split.
            if (utterance.Finished || utterance.Segments.Count == 0) return;

            var segment = utterance.Segments[^1];
            // A closed segment is no longer playing, and an unchanged rate needs no split; the
            // rates are compared exactly.
            if (segment.End.HasValue || segment.PlaybackRate == playbackRate) return;

            // Nothing had become audible yet: the whole of it is restarted at the new rate, and it bought no speech.
            if (positionSeconds <= segment.Start)
            {
                segment.PlaybackRate = playbackRate;
                return;
            }

            // For example, a segment from 0 s at 1.0 with the rate changed at 4.2 s becomes 0–4.2
            // s at 1.0, plus an open segment from 4.2 s at the new rate over the same source.
            segment.End = positionSeconds;
            utterance.Segments.Add(new Segment(segment.Mp3, playbackRate, positionSeconds));
        }
    }

    /// <summary>
    /// Records that a word was spoken, which is the only record the on-device engine keeps of what it read.
    /// </summary>
    /// <remarks>
    /// A word is recorded when it begins to be spoken, so the record never runs ahead of what was heard.
    /// </remarks>
    public void NoteWordSpoken(TextRange range)
    {
        lock (_gate)
        {
            // Only on-device utterances track words; for streamed audio the segments are the
            // record.
            if (_utterances.Count == 0 || _utterances[^1].Kind != TtsEngineKind.OnDevice) return;

            var utterance = _utterances[^1];
            // Max stops SpokenThrough from moving back; ranges ending at 40 and then 25 leave it
            // at 40.
            utterance.SpokenThrough = Math.Max(utterance.SpokenThrough ?? 0, range.End);
        }
    }

    /// <summary>Records that an utterance has finished, at its own pace rather than whenever the next one starts.</summary>
    public void MarkUtteranceFinished()
    {
        lock (_gate)
        {
            if (_utterances.Count == 0) return;

            var utterance = _utterances[^1];
            utterance.Finished = true;

            // A null End on the last segment together with Finished tells Pieces the audio was
            // heard to its end, even if an earlier Interrupt or split had set an End.
            if (utterance.Segments.Count > 0) utterance.Segments[^1].End = null;
        }
    }

    /// <summary>Records that the rate changed while an utterance was playing, which playback does without stopping.</summary>
    public void ChangePlaybackRate(float playbackRate, double positionSeconds)
    {
        lock (_gate)
        {
            if (_utterances.Count == 0) return;

            var utterance = _utterances[^1];
            if (utterance.Finished || utterance.Segments.Count == 0) return;

            var segment = utterance.Segments[^1];
            // Unlike ChangeRate, this compares the rates within 1e-6, so rates that differ only by
            // float rounding open no new segment.
            if (segment.End.HasValue || Math.Abs(segment.PlaybackRate - playbackRate) < 0.000001) return;

            // Nothing had become audible yet: the whole of it is heard at the new rate, which it bought no speech for.
            if (positionSeconds <= segment.Start)
            {
                segment.PlaybackRate = playbackRate;
                return;
            }

            // The cut segment keeps what was heard before the change, and the new open segment
            // reuses the same source delegate, so Pieces fetches it once.
            segment.End = positionSeconds;
            utterance.Segments.Add(new Segment(segment.Mp3, playbackRate, positionSeconds));
        }
    }

    /// <summary>
    /// Records that playback of an utterance has stopped mid-way, because it was asked to.
    /// </summary>
    /// <remarks>
    /// <paramref name="positionSeconds"/> is where the narrator is when it's noticed; null means it can't be said, and
    /// the cut falls back to where the audio was started. That's wrong by however long it had been playing, but only
    /// ever loses speech.
    /// </remarks>
    public void Interrupt(double? positionSeconds)
    {
        lock (_gate)
        {
            if (_utterances.Count == 0) return;

            var utterance = _utterances[^1];
            // After MarkUtteranceFinished the last End stays null, so an interrupt arriving later
            // cuts nothing.
            if (utterance.Finished || utterance.Segments.Count == 0) return;

            var segment = utterance.Segments[^1];
            // With no position, End equals Start and Pieces drops the segment as empty. A segment
            // started at 3 s and cut at 7.5 s keeps 3–7.5 s. Any End already set is overwritten.
            segment.End = positionSeconds ?? segment.Start;
        }
    }

    /// <summary>
    /// currentPositionSeconds supplies the end of the one segment still playing; when it is null,
    /// that segment is returned with no end.
    /// </summary>
    public IReadOnlyList<SpokenPiece> Pieces(double? currentPositionSeconds = null)
    {
        lock (_gate)
        {
            var pieces = new List<SpokenPiece>();

            // A rate change splits one received recording into several segments that share its source, so each source
            // is asked for its bytes once and the pieces made from it share a single array.
            var received = new Dictionary<Func<byte[]>, byte[]>(System.Collections.Generic.ReferenceEqualityComparer.Instance);

            for (var index = 0; index < _utterances.Count; index++)
            {
                var utterance = _utterances[index];
                var isLast = index == _utterances.Count - 1;

                if (utterance.Kind == TtsEngineKind.OnDevice)
                {
                    // A finished on-device utterance counts as wholly spoken; an unfinished one is
                    // cut at its last recorded word, and with no word recorded nothing of it
                    // counts.
                    var runs = utterance.Finished
                        ? utterance.Runs
                        : utterance.SpokenThrough is { } spokenThrough
                            ? RunsSpokenThrough(utterance.Runs, spokenThrough)
                            : Array.Empty<SpeechRun>();

                    // Segments are never read for on-device utterances.
                    if (runs.Count > 0) pieces.Add(new SpokenOnDevice(runs, utterance.Rate));
                    continue;
                }

                for (var position = 0; position < utterance.Segments.Count; position++)
                {
                    var segment = utterance.Segments[position];

                    var end = segment.End;
                    // Only the last segment of the last, unfinished utterance is treated as still
                    // playing; an open segment anywhere else, such as the last of a finished
                    // utterance, keeps its null end.
                    if (end == null && isLast && !utterance.Finished && position == utterance.Segments.Count - 1)
                        end = currentPositionSeconds;

                    // An end at or before Start, such as Interrupt(null) leaves, produces no piece
                    // and never calls the source.
                    if (end is { } e && e <= segment.Start) continue;                  // heard nothing of it

                    // The source delegate runs under the lock, once per distinct delegate.
                    if (!received.TryGetValue(segment.Mp3, out var mp3)) received[segment.Mp3] = mp3 = segment.Mp3();

                    pieces.Add(new HeardMp3(mp3, segment.PlaybackRate, segment.Start, end));
                }
            }

            return pieces;
        }
    }

    /// <summary>
    /// The runs, or the parts of them, that come before <paramref name="end"/>.
    /// </summary>
    /// <remarks>
    /// A run can straddle the cut, so it is shortened to the text before it.
    /// </remarks>
    public static IReadOnlyList<SpeechRun> RunsSpokenThrough(IReadOnlyList<SpeechRun> runs, int end)
    {
        var spoken = new List<SpeechRun>();

        foreach (var run in runs)
        {
            // Each run is tested on its own against the cut. With end 115, a run at offset 100
            // with 30 characters keeps its first 15 characters, a run at offset 120 is dropped,
            // and with end 200 the whole run is kept.
            var length = end - run.GlobalOffset;
            if (length <= 0) continue;

            spoken.Add(length >= run.Text.Length
                ? run
                : run with { Text = run.Text[..length] });
        }

        return spoken;
    }

    /// <summary>
    /// One stretch of one received recording, and the rate it was heard at.
    /// </summary>
    private sealed class Segment
    {
        public Segment(Func<byte[]> mp3, float playbackRate, double start)
        {
            Mp3 = mp3;
            PlaybackRate = playbackRate;
            Start = start;
        }

        /// <summary>The whole received answer, shared by the reading's pieces — asked for only by <see cref="Pieces"/>.</summary>
        public Func<byte[]> Mp3 { get; }
        /// <summary>
        /// Settable so that a rate change made before anything was heard can rewrite the segment in
        /// place.
        /// </summary>
        public float PlaybackRate { get; set; }
        public double Start { get; }

        /// <summary>Null while this is the sound there is right now.</summary>
        public double? End { get; set; }

        /// <summary>
        /// Whether any of it was heard — a segment abandoned as soon as it was queued played nothing.
        /// </summary>
        public bool PlayedSomething => End is not { } end || end > Start;
    }

    private sealed partial class Utterance
    {
        public Utterance(TtsEngineKind kind, IReadOnlyList<SpeechRun> runs, float rate)
        {
            Kind = kind;
            Runs = runs;
            Rate = rate;
        }

        public TtsEngineKind Kind { get; }
        public IReadOnlyList<SpeechRun> Runs { get; }
        public float Rate { get; }
        /// <summary>
        /// In play order; the recording calls only ever add to the end or change the last one.
        /// </summary>
        public List<Segment> Segments { get; } = new();

        /// <summary>How far the narrator has actually got through — null until an on-device word is recorded.</summary>
        public int? SpokenThrough { get; set; }

        /// <summary>
        /// Whether the utterance ran all the way to the end of its audio, so what was heard of it is everything there is
        /// of it.
        /// </summary>
        public bool Finished { get; set; }
    }
}
