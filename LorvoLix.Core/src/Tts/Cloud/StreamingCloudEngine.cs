/*
 * Speaks text through a cloud voice by running a download and a decoder beside a sound card output
 * that pulls samples from a shared player. Speak asks the subclass for a plan, opens the output,
 * and records a Read under the lock. It then starts a one-shot timer and RunAsync. RunAsync feeds
 * downloaded pieces through a channel to the decoder, which appends audio to the player; both
 * sides wait when too much speech is still unheard. Each timer tick compares the device's sample
 * count with where each piece sits in the player, then reports words, the start of heard audio,
 * the end of the read and stalls. Callbacks are gathered under the lock and run outside it, and
 * each carries a generation number so that one from a stopped read is dropped.
 */
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Audio.Streaming;
using LorvoLix.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
namespace LorvoLix.Core.Tts.Cloud;

/// <summary>
/// Reads in two overlapping parts: a request pipeline downloads and decodes piece after piece while one
/// speech output sends audio to the sound card. The output starts when a fixed amount of speech has
/// arrived. It restarts on the same exact sample when Windows switches devices. The decoder stops after a
/// two-minute lead. Progress counts samples the device has heard, so highlight, skipping, repeating, and
/// continuing all use the same audio position.
/// </summary>
public abstract class StreamingCloudEngine : ITtsEngine, ILiveSpeedEngine, ITtsFailureSource, IHeardAudioSource, ISpeechContinuationSource
{
    /// <summary>How often playback is measured against timing. Highlight may lag by up to this amount.</summary>
    public static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(50);
    //The decoder waits whenever it has become this far ahead of the sound card, checked 4 times a second.
    internal double DecodeAheadLimitSeconds { get; init; } = MaxDecodedAheadSeconds;
    /// <summary>
    /// Used by both waits, the decoder's and the download's, so a wait can last up to 250 ms past
    /// the moment the amount ahead drops below the limit.
    /// </summary>
    static readonly TimeSpan FarAheadPoll = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Decodes this much audio ahead, at most. Decoded audio is much larger than the mp3 it came from.
    /// </summary>
    public const double MaxDecodedAheadSeconds = 120;
    /// <summary>
    /// Used only until some mp3 has decoded. At 6,000 bytes per second, 60,000 undecoded bytes
    /// count as 10 seconds of speech.
    /// </summary>
    const double FallbackMp3BytesPerSecond = 6000;
    /// <summary>How many times a read may reopen the sound card before it gives up.</summary>
    public const int MaxOutputRestarts = 3;
    /// <summary>How long the sound card's count may stand still before the output is treated as stuck.</summary>
    public static readonly TimeSpan OutputStallLimit = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Init-only, so one instance can use a different limit than the public constant;
    /// OutputStalledLocked reads this one.
    /// </summary>
    internal TimeSpan StallLimit { get; init; } = OutputStallLimit;
    /// <summary>
    /// How long the sound card keeps playing after the reading has ended. Stopping the instant the last word
    /// is reported would cut the end of what the user is listening to.
    /// </summary>
    public static readonly TimeSpan EndTail = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// The delay Tick passes to Teardown when a read ends normally; Stop and failures close at
    /// once.
    /// </summary>
    internal TimeSpan EndTailDelay { get; init; } = EndTail;
    /// <summary>
    /// The time a restart must stay playing before it stops counting against the limit, so a device that
    /// repeatedly changes during one reading cannot stop the reading.
    /// </summary>
    public static readonly TimeSpan OutputRestartProven = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Compared against the new device's own sample count, which starts again at zero after each
    /// restart.
    /// </summary>
    internal TimeSpan RestartProven { get; init; } = OutputRestartProven;
    /// <summary>
    /// Seconds of speech assumed per character when a piece has no timing of its own. Replaced by how much
    /// was actually spoken as soon as finished pieces give a real figure.
    /// </summary>
    public const double SecondsPerCharacterEstimate = 0.085;

    /// <summary>
    /// Called once for each read, with the plan's sample rate. The output it returns belongs to
    /// that read and is closed by CloseOutput, or at once if a Stop came first.
    /// </summary>
    readonly Func<int, ISpeechOutput> _outputFactory;
    /// <summary>
    /// Guards _read, _generation and the changing state of each Read; callbacks to the caller are
    /// never invoked while it is held.
    /// </summary>
    readonly object _gate = new();
    /// <summary>
    /// When false, no timer is made, and progress is measured only through the internal Tick().
    /// </summary>
    readonly bool _autoTick;
    /// <summary>
    /// The current read or null. Every worker checks ReferenceEquals(_read, read) under the lock
    /// before changing anything, so the workers of a stopped read do nothing.
    /// </summary>
    Read _read;
    /// <summary>
    /// Raised by every Stop, and Speak always stops first. Queued callbacks carry the generation
    /// they were made under, and Run drops them once it changes. Example: Speak captures 4; a later
    /// Stop makes it 5, so word callbacks still posted from the first read never run.
    /// </summary>
    int _generation;
    protected StreamingCloudEngine(Func<int, ISpeechOutput> outputFactory, Action<string> log = null,
        bool autoTick = true)
    {
        _outputFactory = outputFactory;
        Log = log;
        _autoTick = autoTick;
    }
    /// <summary>
    /// Called on the Speak caller's thread with only the non-blank runs. If it throws or returns no
    /// pieces, OnFailure and OnError fire and no output is opened.
    /// </summary>
    protected abstract CloudStreamPlan PlanRead(IReadOnlyList<SpeechRun> runs, float rate);
    public Action<TextRange, double> OnWordBoundary { get; set; }
    public Action OnFinish { get; set; }
    public Action<string> OnError { get; set; }
    public Action OnSpeechStarted { get; set; }
    public Action<Exception> OnFailure { get; set; }
    public Action<HeardAudioStart> OnAudioStarted { get; set; }
    /// <summary>
    /// Reports a synthesis failure that happened after the audio had started. The content in view must
    /// stay put: the continuation is where to resume once that audio is heard.
    /// </summary>
    public Action<int, string> OnFailedAfterStart { get; set; }
    protected Action<string> Log { get; }
    /// <summary>Called after decoded audio reaches the sound card. Tests use it without a second thread.</summary>
    internal Action AfterAppend { get; set; }
    /// <summary>True while playback has started but the sound card has stopped counting.</summary>
    internal bool IsStalled
    {
        get
        {
            lock (_gate)
            {
                return _read?.Player.IsStalled ?? false;
            }
        }
    }
    /// <summary>True while synthesized audio downloads, counting the wait before the first audio.</summary>
    internal bool IsDownloading
    {
        get
        {
            lock (_gate)
            {
                // RequestActive is true from the moment the read is built until input is finished
                // or fails, so the wait before the first piece counts as downloading.
                return _read?.RequestActive ?? false;
            }
        }
    }
    /// <summary>The number of frames decoded and accepted by the player for this read.</summary>
    internal long AppendedFrames
    {
        get
        {
            lock (_gate)
            {
                return _read?.Player.AppendedFrames ?? 0;
            }
        }
    }
    /// <summary>The playback multiplier a read at the given speech rate is paced to.</summary>
    protected virtual float PlaybackMultiplierFor(float rate) => CloudPlaybackRate.Multiplier(rate);

    public bool IsSpeaking
    {
        get
        {
            lock (_gate)
            {
                var read = _read;
                // A read that is still filling its start buffer counts as speaking through
                // RequestActive, even though nothing is audible yet.
                return read != null && !read.Paused &&
                       (read.RequestActive || read.Player.HasStarted && !read.Player.IsFinished);
            }
        }
    }
    public bool IsPaused { get { lock (_gate) return _read?.Paused == true; } }
    public float PlaybackMultiplier { get { lock (_gate) return _read?.Multiplier ?? 1f; } }
    public double? PlaybackPosition
    {
        get
        {
            lock (_gate)
            {
                var read = _read;
                // Position within the latest announced piece, and only mp3 pieces are announced.
                // Announced is set when the posted action runs, so it trails the tick that queued
                // it.
                if (read == null || read.Announced < 0) return null;
                var timeline = read.Timeline[read.Announced];
                if (timeline.StartFrame is not { } from) return 0;
                // Heard frames minus the piece's start frame, clamped to the piece's length.
                // Example at 24,000 Hz: start 48,000, heard 72,000, length 96,000 gives (72,000 −
                // 48,000) / 24,000 = 1.0 s.
                return Math.Clamp(read.Player.HeardFrames(PlayedSamplesLocked(read)) - from, 0d,
                                  timeline.Frames) / read.Player.SampleRate;
            }
        }
    }
    public void Speak(IReadOnlyList<SpeechRun> runs, float rate)
    {
        // Ends any earlier read and raises the generation; the value read just below belongs to
        // this read.
        Stop();
        var speakable = runs.Where(r => !string.IsNullOrWhiteSpace(r.Text)).ToList();
        // With no speakable text nothing happens, and no callback fires, not even OnFinish.
        if (speakable.Count == 0) return;
        // Captured on the calling thread so that later callbacks are posted back to it. When it is
        // null, callbacks run on timer, decoder or output threads.
        var context = SynchronizationContext.Current;
        int generation;
        lock (_gate) generation = _generation;
        CloudStreamPlan plan;
        ISpeechOutput output;
        float multiplier;
        StreamingSpeechPlayer player;
        try
        {
            plan = PlanRead(speakable, rate);
            if (plan.Pieces.Count == 0)
                throw new InvalidOperationException(Localization.Loc.L("The voice service returned no audio."));
            output = _outputFactory(plan.SampleRate);
        }
        catch (Exception ex)
        {
            Log?.Invoke("[cloud-tts] could not start the read: " + ex.GetType().Name);
            // Posted with this read's generation, so if another Speak or Stop has run in the
            // meantime these failure callbacks are dropped.
            Post(generation, context, new List<Action> { () => OnFailure?.Invoke(ex), () => OnError?.Invoke(ex.Message) });
            return;
        }
        multiplier = PlaybackMultiplierFor(rate);
        player = new StreamingSpeechPlayer(plan.SampleRate, plan.StartBufferAtNormalSpeed, multiplier,
                                           output.LatencySeconds);
        var read = new Read(generation, context, player, output, multiplier,
            plan.Pieces.Select(p => new PieceTimeline(p)).ToList());
        lock (_gate)
        {
            // A Stop on another thread since the generation was read means this read is already
            // cancelled: its output is closed with no callbacks.
            if (_generation != generation) { output.Dispose(); return; }
            _read = read;
        }
        try
        {
            // The delegate is kept on the read so Teardown can unsubscribe exactly this handler.
            read.OnInterrupted = interruption => OnOutputInterrupted(read, interruption);
            output.Interrupted += read.OnInterrupted;
            output.Start(player.Render);
        }
        catch (Exception ex)
        {
            Log?.Invoke("[cloud-tts] the sound card could not start: " + ex.Message);
            // By now _read is this read, so FailBeforeAudio clears it, cancels the pipeline and
            // closes the output.
            FailBeforeAudio(read, ex,
                Localization.Loc.L("The audio from the voice service couldn't be played. Try again."));
            return;
        }
        if (_autoTick)
            read.Timer = new Timer(_ => TimerTick(read), null, TickInterval, Timeout.InfiniteTimeSpan);
        // The pipeline runs on the thread pool and Speak returns at once; failures from it arrive
        // through the callbacks.
        _ = Task.Run(() => RunAsync(read, plan.Pieces));
    }
    public bool Seek(int globalOffset) => false;
    public void Pause()
    {
        ISpeechOutput output;
        lock (_gate)
        {
            var read = _read;
            // Ignored before the first sample has played, while already paused, or once the read
            // is over. The player pauses under the lock so progress and stall checks see the pause
            // before the device stops.
            if (read == null || read.Paused || !read.Player.HasStarted || read.Over) return;
            read.Paused = true;
            read.Player.Pause();
            output = read.Output;
        }
        // The device call is made outside the lock; a failure is only logged, and the read stays
        // marked as paused.
        try { output.Pause(); } catch (Exception ex) { Log?.Invoke("[cloud-tts] pause: " + ex.Message); }
    }
    public void Resume()
    {
        ISpeechOutput output;
        lock (_gate)
        {
            var read = _read;
            if (read == null || !read.Paused) return;
            read.Paused = false;
            read.Player.Resume();
            output = read.Output;
        }
        try { output.Resume(); } catch (Exception ex) { Log?.Invoke("[cloud-tts] resume: " + ex.Message); }
    }
    public void Stop()
    {
        Read read;
        lock (_gate)
        {
            // Raising the generation here cancels every callback still queued or posted from the
            // old read.
            _generation++;
            read = _read;
            _read = null;
            // Marks the Read itself, so workers that still hold it see it ended.
            if (read != null) read.Over = true;
        }
        if (read == null) return;
        // Wakes a wait for more audio or for the decoder to drain, so nothing keeps waiting after the read
        // is gone. Cancellation is safe from any thread and leaves the decoder with nothing to repair.
        try { read.Cts.Cancel(); } catch (ObjectDisposedException) { }
        Teardown(read);
    }
    /// <summary>Repaces a read that is already sounding, without disturbing what it says.</summary>
    public virtual bool TryApplyLiveSpeed(float rate)
    {
        lock (_gate)
        {
            var read = _read;
            if (read == null || read.Over) return false;
            // Takes effect on the player at once. Pieces announced later carry the new multiplier,
            // because Announce reads it at the moment it queues.
            read.Multiplier = PlaybackMultiplierFor(rate);
            read.Player.SetRate(read.Multiplier);
            return true;
        }
    }
    /// <summary>Moves speech start notification to the actual first sample heard, not to decoding or buffering.</summary>
    List<Action> PlaybackStartedLocked(Read read)
    {
        // Queued first, so OnSpeechStarted arrives before any word reached by the same sample
        // count.
        var actions = new List<Action> { () => OnSpeechStarted?.Invoke() };
        var played = PlayedSamplesLocked(read);
        read.LastPlayed = played;
        // Resets the stall baseline so the time spent filling the start buffer is not counted as a
        // stall.
        read.LastProgressAt = Environment.TickCount64;
        Advance(read, played, actions);
        return PostLocked(read, actions);
    }
    void TimerTick(Read read)
    {
        Tick(read);
        // Re-arms only while this read is current and not over, so ticking ends with the read.
        lock (_gate)
            if (ReferenceEquals(_read, read) && !read.Over)
                read.Timer?.Change(TickInterval, Timeout.InfiniteTimeSpan);
    }
    /// <summary>Measures playback and reports anything reached since. Exposed so tests need no timer.</summary>
    internal void Tick()
    {
        Read read;
        lock (_gate) read = _read;
        if (read != null) Tick(read);
    }
    void Tick(Read read)
    {
        var actions = new List<Action>();
        List<Action> posted;
        bool finished = false, stalled = false;
        lock (_gate)
        {
            if (!ReferenceEquals(_read, read) || read.Over) return;
            var played = PlayedSamplesLocked(read);
            // Example at 24,000 Hz: once the current device has counted 72,000 samples (3 s),
            // earlier restarts no longer count toward MaxOutputRestarts.
            if (read.Restarts > 0 && played >= RestartProven.TotalSeconds * read.Player.SampleRate)
                read.Restarts = 0;
            // Finishing takes precedence: once the player reports the end, no further progress or
            // stall check runs for this read.
            if (read.Player.Poll(played) == PlayerSignal.Finished)
            {
                Finish(read, actions);
                finished = true;
            }
            else if (read.Player.HasStarted)
            {
                Advance(read, played, actions);
                // Stall checks begin only after playback has started, so a slow first download is
                // never taken for a frozen device.
                stalled = OutputStalledLocked(read, played);
            }
            posted = PostLocked(read, actions);
        }
        // Outside the lock: a sound card still reporting when its device was unplugged must be free to return.
        if (finished) Teardown(read, EndTailDelay);
        RunInline(read, posted);
        // Abandon is also called outside the lock, and an exception from it is only logged.
        if (stalled)
        {
            Log?.Invoke("[cloud-tts] the sound card stopped counting; opening it again");
            try { read.Output.Abandon(new IOException("The audio output stopped responding.")); }
            catch (Exception ex) { Log?.Invoke("[cloud-tts] letting the sound card go: " + ex.Message); }
        }
    }
    /// <summary>
    /// Decides that the counter is frozen: playback is under way, the user is not pausing, and the count has
    /// not moved for a whole stall limit. The timer keeps measuring because the player may yet resume.
    /// </summary>
    bool OutputStalledLocked(Read read, long played)
    {
        var now = Environment.TickCount64;
        // A paused count also stops, and that is the user's doing, not the sound card's.
        if (read.Paused || played != read.LastPlayed) { read.LastPlayed = played; read.LastProgressAt = now; return false; }
        if (now - read.LastProgressAt < StallLimit.TotalMilliseconds) return false;
        read.LastProgressAt = now;    // once per window, so the repair happens once
        return true;
    }
    void Advance(Read read, long played, List<Action> actions)
    {
        var heard = read.Player.HeardFrames(played);
        int index = -1;
        // Scans backward for the last piece whose start frame has been heard. Example at 24,000
        // Hz, with starts 0, 48,000 and 120,000 and 60,000 frames heard: index 1 and time (60,000
        // − 48,000) / 24,000 = 0.5 s.
        for (int i = read.Timeline.Count - 1; i >= 0; i--)
            if (read.Timeline[i].StartFrame is { } f && f <= heard) { index = i; break; }
        if (index < 0) return;     // nothing started audibly yet
        MoveTo(read, index, actions);
        var piece = read.Timeline[index];
        double time = (heard - piece.StartFrame!.Value) / read.Player.SampleRate;
        // Timings may be re-estimated here while NextWord stays the same index, so words already
        // reported are not reported again.
        RefreshTimings(read, index);
        // Each word is reported with the current heard time rather than its own audio time.
        while (read.NextWord < piece.Timings.Count && piece.Timings[read.NextWord].AudioTime <= time)
            AddWord(actions, piece.Timings[read.NextWord++], time);
    }
    /// <summary>Announces every piece before the current one and reports its remaining words as played.</summary>
    void MoveTo(Read read, int index, List<Action> actions)
    {
        // Tracked starts at −1, so the first step flushes nothing. Each piece passed over has its
        // remaining words flushed, so none are lost even when a whole piece plays between two
        // ticks.
        while (read.Tracked < index)
        {
            if (read.Tracked >= 0) FlushWords(read, read.Tracked, actions);
            read.Tracked++;
            read.NextWord = 0;
            var next = read.Timeline[read.Tracked];
            // Pieces that never received audio, and PCM pieces, are stepped over without being
            // announced.
            if (next is not null && next.StartFrame is not null && !next.IsPcm)
                // Only audio that came as mp3 is handed on as heard audio.
                Announce(read, read.Tracked, actions);
        }
    }
    /// <summary>
    /// Reports every word of a finished piece that has not been reported yet. Without timings, every word
    /// is reported at time zero.
    /// </summary>
    void FlushWords(Read read, int index, List<Action> actions)
    {
        var piece = read.Timeline[index];
        RefreshTimings(read, index);
        var timings = piece.Timings;
        if (timings.Count == 0 && piece.Words.Count > 0)
        {
            foreach (var range in piece.Words) AddWord(actions, new(range, 0), 0);
            return;
        }
        // Remaining timed words are reported at their own audio time, unlike in Advance, which
        // uses the heard time.
        while (read.NextWord < timings.Count)
            AddWord(actions, timings[read.NextWord++], timings[read.NextWord - 1].AudioTime);
    }
    void AddWord(List<Action> actions, WordTiming timing, double time)
        => actions.Add(() => OnWordBoundary?.Invoke(timing.Range, time));

    /// <summary>Reports the audio of a piece the device has started playing, at the current multiplier.</summary>
    void Announce(Read read, int index, List<Action> actions)
    {
        // The snapshot method is passed as a delegate rather than as bytes, so the listener gets
        // only what has decoded by the time it calls it.
        var audio = read.Timeline[index].Audio;
        float multiplier = read.Multiplier;
        actions.Add(() =>
        {
            // Set when the action runs rather than when it is queued; Math.Max keeps the index
            // from moving backward.
            lock (_gate) read.Announced = Math.Max(read.Announced, index);
            OnAudioStarted?.Invoke(new(audio.Snapshot, multiplier, 0, null));
        });
    }
    /// <summary>
    /// Turns the running estimate into a real figure once more is known, or takes the figure a service
    /// reported. Re-estimates only when the expected length has moved by more than ten milliseconds.
    /// </summary>
    static void RefreshTimings(Read read, int index)
    {
        var piece = read.Timeline[index];
        if (piece.Reported is { } reported)
        {
            var timings = reported();
            // Service timings are used whenever there are some, or while the piece is still
            // arriving. A finished piece with none falls through to an estimate.
            if (timings.Count > 0 || !piece.Complete) { piece.Timings = timings; return; }
        }
        double rate = read.Player.SampleRate;
        double decoded = piece.Frames / rate;
        // While a piece is arriving, the longer of decoded audio and the character estimate is
        // used, so words are not squeezed into the part decoded so far. Example: 200 characters ×
        // 0.085 = 17 s against 5 s decoded gives 17 s.
        double expected = piece.Complete ? decoded : Math.Max(decoded, piece.CharacterCount * SecondsPerCharacter(read));
        // The 10 ms margin keeps the words from being re-estimated on every tick as decoded frames
        // grow.
        if (expected <= 0 || Math.Abs(expected - piece.TimingsDuration) <= 0.01) return;
        piece.Timings = CloudHighlightEstimate.EstimateWordTimings(piece.Words, expected);
        piece.TimingsDuration = expected;
    }
    static double SecondsPerCharacter(Read read)
    {
        long frames = 0, characters = 0;
        foreach (var p in read.Timeline)
            if (p.Complete && p.Frames > 0 && p.CharacterCount > 0) { frames += p.Frames; characters += p.CharacterCount; }
        return characters > 0 ? (double)frames / read.Player.SampleRate / characters : SecondsPerCharacterEstimate;
    }
    /// <summary>
    /// The position to go on from: the start of the word before the one being heard. Without decoded audio
    /// or heard time it is the start of the piece; outside the timeline, the start of the last piece.
    /// </summary>
    static int ResumeOffset(Read read, int index, double heardSeconds)
    {
        // An index outside the timeline resumes at the start of the last piece, or at 0 when there
        // are no pieces.
        if (index < 0 || index >= read.Timeline.Count)
            return read.Timeline.Count > 0 ? read.Timeline[^1].SourceStart : 0;
        var piece = read.Timeline[index];
        if (piece.Frames <= 0 || heardSeconds <= 0) return piece.SourceStart;
        RefreshTimings(read, index);
        var timings = piece.Timings.Count > 0
            ? piece.Timings
            : CloudHighlightEstimate.EstimateWordTimings(piece.Words,
                Math.Max(piece.Frames / (double)read.Player.SampleRate, piece.CharacterCount * SecondsPerCharacter(read)));
        // The last word whose time is reached is the one being spoken; going on from the word before it
        // repeats a little of what was heard.
        int heard = 0;
        // Example: timings 0, 0.4, 0.9 and 1.3 with 1.0 s heard give heard = 2 and at = 1, so the
        // second word's location is returned.
        for (int i = 0; i < timings.Count; i++)
            if (timings[i].AudioTime <= heardSeconds) heard = i;
        int at = Math.Max(0, heard - 1);
        // at can only reach the count when there are no timings, and then the piece start is used.
        return at < timings.Count ? timings[at].Range.Location : piece.SourceStart;
    }
    void Finish(Read read, List<Action> actions)
    {
        read.Over = true;
        _read = null;
        if (read.FailureAfterStart is { } failure)
        {
            // The audio that did arrive is what had been heard, so where it stopped is where to go on.
            int resumeAt = ResumeOffset(read, failure.Index,
                read.Timeline[failure.Index].Frames / (double)read.Player.SampleRate);
            var message = MessageFor(failure.Error);
            // Flushes the pieces before the failed one; the failed piece's unreported words are
            // not flushed.
            MoveTo(read, failure.Index, actions);
            actions.Add(() => OnFailure?.Invoke(failure.Error));
            actions.Add(() => OnFailedAfterStart?.Invoke(resumeAt, message));
            return;
        }
        // Every sample has been heard, so the last word being reported is the last word spoken.
        MoveTo(read, read.Timeline.Count - 1, actions);
        FlushWords(read, read.Timeline.Count - 1, actions);
        actions.Add(() => OnFinish?.Invoke());
    }
    void OnOutputInterrupted(Read read, OutputInterruption interruption)
    {
        bool mayRestart;
        lock (_gate)
        {
            if (!ReferenceEquals(_read, read) || read.Over) return;
            // A new device starts at its own sample zero.
            read.Player.RebaseOutput(interruption.PlayedSamples);
            // With MaxOutputRestarts at 3, the fourth interruption before a restart has played for
            // RestartProven ends the read.
            mayRestart = ++read.Restarts <= MaxOutputRestarts;
        }
        // Everything scheduled on the player is kept, so resuming on a new device continues at the word
        // it was on rather than at the head of the reading.
        bool restarted = false;
        if (mayRestart)
        {
            // Tried outside the lock, since the device call may block or raise another
            // interruption.
            try { restarted = read.Output.TryRestart(); }
            catch (Exception ex) { Log?.Invoke("[cloud-tts] the sound card could not restart: " + ex.Message); }
        }
        if (restarted)
        {
            // The new device starts counting from zero, so the stall baseline starts there too.
            lock (_gate) { read.LastProgressAt = Environment.TickCount64; read.LastPlayed = 0; }
            Log?.Invoke("[cloud-tts] audio output changed; resuming the read where it was heard");
            return;
        }
        var message = Localization.Loc.L("The audio from the voice service couldn't be played. Try again.");
        List<Action> actions = null;
        bool started = false;
        var cause = interruption.Error ?? new IOException("The audio output went away.");
        lock (_gate)
        {
            // Checked again because the lock was released during the restart attempt, and a Stop
            // may have come in between.
            if (!ReferenceEquals(_read, read) || read.Over) return;
            if (read.Player.HasStarted && read.Tracked >= 0)
            {
                // The device can go away with the ring still holding samples. The caller is already saying
                // the words those samples carry, so what comes next is spoken from after them.
                var timeline = read.Timeline[read.Tracked];
                // The count passed is 0 because RebaseOutput has made the device's count start
                // again at zero.
                double heard = read.Player.HeardFrames(0);
                double seconds = timeline.StartFrame is { } s ? (heard - s) / read.Player.SampleRate : 0;
                int resumeAt = ResumeOffset(read, read.Tracked, seconds);
                read.Over = true;
                _read = null;
                started = true;
                actions = PostLocked(read, new() { () => OnFailure?.Invoke(cause), () => OnFailedAfterStart?.Invoke(resumeAt, message) });
            }
        }
        // If no audio was heard yet, the read fails with OnError rather than giving a place to
        // resume.
        if (!started) { FailBeforeAudio(read, cause, message); return; }
        // Stops the download and decoder, which would otherwise go on filling a read that is gone.
        try { read.Cts.Cancel(); } catch (ObjectDisposedException) { }
        Teardown(read);
        RunInline(read, actions);
    }
    /// <summary>The device's own count, or the last one seen when it cannot be read.</summary>
    long PlayedSamplesLocked(Read read)
    {
        // Falling back to the last count makes an unreadable count look frozen, so stall detection
        // can act on it.
        try { return read.Output.PlayedSamples; }
        catch (Exception) { return read.LastPlayed; }
    }
    void Teardown(Read read, TimeSpan tail = default)
    {
        // The timer goes first so that no tick runs against a player that is stopping.
        read.Timer?.Dispose();
        read.Player.Stop();
        if (read.OnInterrupted is { } handler)
            read.Output.Interrupted -= handler;
        // Stopping straight away can cut the end of the word being heard. The tail is a grace period for
        // the device to play its last samples out; pressing stop closes it at once.
        if (tail > TimeSpan.Zero)
            _ = Task.Delay(tail).ContinueWith(_ => CloseOutput(read), TaskScheduler.Default);
        else CloseOutput(read);
    }
    void CloseOutput(Read read)
    {
        try { read.Output.Dispose(); }
        catch (Exception ex) { Log?.Invoke("[cloud-tts] closing the sound card: " + ex.Message); }
    }

    /// <summary>Posts when there is a context to post to, so results reach the caller in order.</summary>
    List<Action> PostLocked(Read read, List<Action> actions)
    {
        // Returns null when there is nothing left to run.
        if (actions.Count == 0) return null;
        if (read.Context == null) return actions;
        // Posted while the lock is held, so callbacks from different threads reach the context in
        // the order they were made.
        Post(read.Generation, read.Context, actions);
        return null;
    }
    void RunInline(Read read, List<Action> actions) { if (actions != null) Run(read.Generation, actions); }
    void Post(int generation, SynchronizationContext context, IReadOnlyList<Action> actions)
    {
        if (actions.Count == 0) return;
        if (context == null) { Run(generation, actions); return; }
        context.Post(_ => Run(generation, actions), null);
    }
    void Run(int generation, IReadOnlyList<Action> actions)
    {
        foreach (var action in actions)
        {
            // The generation is checked before every action, so a Stop while a batch is running
            // drops the rest of it.
            lock (_gate) if (generation != _generation) return;
            action();
        }
    }
    /// <summary>Downloads and decodes at once. The download never waits on the decoder and the decoder
    /// never waits on the network, so one slow piece cannot hold the whole read up.</summary>
    async Task RunAsync(Read read, IReadOnlyList<CloudStreamPiece> pieces)
    {
        var ct = read.Cts.Token;
        // The download never blocks on writing; it is paced by WaitBeforeBuyingAsync instead. One
        // download task and one decode loop match the single writer and single reader flags.
        var arrivals = Channel.CreateUnbounded<Arrival>(new() { SingleWriter = true, SingleReader = true });
        var downloads = Task.Run(() => DownloadAsync(read, pieces, arrivals.Writer, ct));
        // Cancellation comes from Stop, or from Receive on a read that has ended, and it is not
        // reported.
        try { await DecodeAsync(read, arrivals.Reader, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log?.Invoke("[cloud-tts] streaming failed: " + ex);
            // The decoder is gone, so the download must stop writing what nothing will read.
            try { read.Cts.Cancel(); } catch (ObjectDisposedException) { }
            // The failure is put down to the piece the decoder last took.
            HandleFailure(read, Math.Max(0, read.Decoding), ex);
        }
        // RunAsync finishes only after the download task; its exceptions are ignored, because it
        // reports errors through the channel.
        try { await downloads.ConfigureAwait(false); } catch { }
    }
    async Task DownloadAsync(Read read, IReadOnlyList<CloudStreamPiece> pieces,
        ChannelWriter<Arrival> writer, CancellationToken ct)
    {
        // Declared outside the loop so the catch can name the piece that failed.
        int index = 0;
        try
        {
            for (; index < pieces.Count; index++)
            {
                ct.ThrowIfCancellationRequested();
                // The first piece is fetched without waiting, so the start buffer can fill.
                if (index > 0) await WaitBeforeBuyingAsync(read, ct).ConfigureAwait(false);
                var piece = await pieces[index].Open(ct).ConfigureAwait(false);
                lock (_gate)
                {
                    if (ReferenceEquals(_read, read))
                    {
                        // A piece may set its own start buffer, replacing the plan's value for the
                        // rest of the read.
                        if (piece.StartBufferAtNormalSpeed is { } start) read.Player.StartBufferAtNormalSpeed = start;
                        read.Timeline[index].Reported = piece.ReportedWordTimings;
                        read.Timeline[index].IsPcm = piece.Pcm != null;
                    }
                }
                if (piece.Pcm is { } pcm)
                {
                    await foreach (var block in pcm.WithCancellation(ct).ConfigureAwait(false))
                        if (block.Samples.Length != 0) writer.TryWrite(new(index, 0, 0, null, false, block));
                }
                else
                {
                    await foreach (var chunk in piece.Chunks.WithCancellation(ct).ConfigureAwait(false))
                    {
                        if (chunk.Length == 0) continue;
                        // The arrival carries only an offset and a length; the decoder reads the
                        // bytes back from the piece's buffer.
                        long from = read.Timeline[index].Audio.Append(chunk);
                        writer.TryWrite(new(index, from, chunk.Length, null, false));
                    }
                }
                writer.TryWrite(new(index, 0, 0, null, true));
            }
        }
        catch (Exception ex) { writer.TryWrite(new(index, 0, 0, ex, true)); }
        finally { writer.TryComplete(); }
    }

    async Task DecodeAsync(Read read, ChannelReader<Arrival> arrivals, CancellationToken ct)
    {
        // One decoder per piece, never shared: each needs to remember its own frame state between fragments.
        var decoders = new Dictionary<int, Mp3StreamDecoder>();
        await foreach (var arrival in arrivals.ReadAllAsync(ct).ConfigureAwait(false))
        {
            // Written without the lock and read by RunAsync on the same flow once the decoder has
            // failed.
            read.Decoding = arrival.Piece;
            var decoder = decoders.TryGetValue(arrival.Piece, out var existing) ? existing
                : decoders[arrival.Piece] = new Mp3StreamDecoder();
            if (arrival.Block is { } pcm)
            {
                await WaitWhileFarAheadAsync(read, ct).ConfigureAwait(false);
                Receive(read, arrival.Piece, new[] { pcm }, 0);
                continue;
            }
            if (arrival.End)
            {
                // Frames still held by the decoder are flushed before the error check, so audio
                // that arrived before a failed download is still played.
                Receive(read, arrival.Piece, decoder.Finish(), decoder.DecodedThroughByte);
                decoders.Remove(arrival.Piece);
                if (arrival.Error is { } downloadError)
                {
                    // A cancellation caused by Stop is not reported. Any other, such as a request
                    // timeout, is reported, and MessageFor turns it into the timeout message.
                    if (downloadError is not OperationCanceledException || !ct.IsCancellationRequested)
                        HandleFailure(read, arrival.Piece, downloadError);
                    // Returns without FinishInput: HandleFailure has already finished the input or
                    // failed the read.
                    return;
                }
                MarkComplete(read, arrival.Piece);
                continue;
            }
            // Decoded audio is much larger than the mp3 it came from, so a whole article is not held at once.
            // The wait ends as soon as the sound card is back within the limit.
            await WaitWhileFarAheadAsync(read, ct).ConfigureAwait(false);
            var bytes = read.Timeline[arrival.Piece].Audio.Arrived(arrival.From, arrival.Count);
            Receive(read, arrival.Piece, decoder.Feed(bytes.Span), decoder.DecodedThroughByte);
        }
        // Runs once every piece has ended without error and the channel is complete.
        FinishInput(read);
    }
    /// <summary>Waits while the decoder is further ahead of the sound card than one window allows.</summary>
    async Task WaitWhileFarAheadAsync(Read read, CancellationToken ct)
    {
        // Example with a limit of 120: at 125 s buffered the loop polls every 250 ms until
        // playback brings it back to 120. While paused the count stays still, so the decoder waits
        // until playback resumes.
        while (BufferedAheadSeconds(read) > DecodeAheadLimitSeconds)
            await Task.Delay(FarAheadPoll, ct).ConfigureAwait(false);
    }
    double BufferedAheadSeconds(Read read)
    {
        lock (_gate) return read.Player.BufferedAheadSeconds(PlayedSamplesLocked(read));
    }
    /// <summary>
    /// Waits before fetching the next piece while too much speech is still unheard. Counts undecoded speech
    /// too, so the mp3 pieces waiting behind the decoder do not grow without limit either.
    /// </summary>
    async Task WaitBeforeBuyingAsync(Read read, CancellationToken ct)
    {
        while (UnheardSeconds(read) > DecodeAheadLimitSeconds)
            await Task.Delay(FarAheadPoll, ct).ConfigureAwait(false);
    }
    double UnheardSeconds(Read read)
    {
        // Decoded audio not yet heard, plus mp3 bytes not yet decoded converted to seconds.
        lock (_gate) return read.Player.BufferedAheadSeconds(PlayedSamplesLocked(read)) + UndecodedSecondsLocked(read);
    }
    /// <summary>
    /// How much mp3 is still waiting to be decoded, expressed as speech. Uses the speech per byte actually
    /// measured rather than a guess, because the same words can come in very different sizes.
    /// </summary>
    static double UndecodedSecondsLocked(Read read)
    {
        long undecoded = 0, decodedBytes = 0, decodedFrames = 0;
        foreach (var piece in read.Timeline)
        {
            if (piece.IsPcm) continue;
            long through = piece.Audio.DecodedThrough;
            // Only pieces still arriving add undecoded bytes.
            if (!piece.Complete) undecoded += Math.Max(0, piece.Audio.Length - through);
            decodedBytes += through;
            decodedFrames += piece.Frames;
        }
        if (undecoded == 0) return 0;
        // Before anything has decoded there is no measured rate, so a fixed figure for mp3 is used.
        double rate = decodedBytes > 0 && decodedFrames > 0
            // bytes per second of decoded speech
            ? decodedBytes / ((double)decodedFrames / read.Player.SampleRate)
            : FallbackMp3BytesPerSecond;
        // Example: 600,000 bytes that decoded into 100 s give 6,000 bytes per second, so 30,000
        // undecoded bytes count as 5 s.
        return undecoded / rate;
    }
    void Receive(Read read, int index, IReadOnlyList<PcmBlock> blocks, long decodedThrough)
    {
        bool started = false;
        List<Action> actions = null;
        lock (_gate)
        {
            // Throwing ends DecodeAsync, and RunAsync's catch keeps it quiet.
            if (!ReferenceEquals(_read, read) || read.Over) throw new OperationCanceledException();
            var piece = read.Timeline[index];
            piece.Audio.DecodedThrough = decodedThrough;
            foreach (var block in blocks)
            {
                if (block.Samples.Length == 0) continue;
                long before = read.Player.AppendedFrames;
                // The piece's place on the player's timeline is the appended count when its first
                // non-empty block arrives.
                piece.StartFrame ??= before;
                started |= read.Player.Append(block) == PlayerSignal.Started;
                // Counted from the change in AppendedFrames rather than from the block length, so
                // only what the player accepted is counted.
                piece.Frames += read.Player.AppendedFrames - before;
            }
            if (started) actions = PlaybackStartedLocked(read);
        }
        // Invoked outside the lock, after the player has the audio.
        AfterAppend?.Invoke();
        RunInline(read, actions);
    }
    void MarkComplete(Read read, int index) { lock (_gate) if (ReferenceEquals(_read, read)) read.Timeline[index].Complete = true; }
    void FinishInput(Read read)
    {
        bool nothing;
        List<Action> actions = null;
        lock (_gate)
        {
            if (!ReferenceEquals(_read, read) || read.Over) return;
            // A read that produced no frames at all fails as though no audio had arrived.
            nothing = read.Player.AppendedFrames == 0;
            if (!nothing)
            {
                read.RequestActive = false;
                // Finishing input can start playback when the whole read is shorter than the start
                // buffer.
                if (read.Player.FinishInput() == PlayerSignal.Started) actions = PlaybackStartedLocked(read);
            }
        }
        if (nothing) { FailBeforeAudio(read, null, Localization.Loc.L("The voice service returned no audio.")); return; }
        RunInline(read, actions);
    }
    void HandleFailure(Read read, int index, Exception error)
    {
        lock (_gate)
        {
            if (!ReferenceEquals(_read, read) || read.Over) return;
            if (read.Player.HasStarted)
            {
                // What already arrived is played out; the failure is reported when it ends.
                Log?.Invoke($"[cloud-tts] piece {index} failed after audio started ({error.GetType().Name}); playing what arrived");
                // Tick's Finish reports this once the player has played out what arrived.
                read.FailureAfterStart = (index, error);
                read.RequestActive = false;
                read.Player.FinishInput();    // play what arrived
                return;
            }
        }
        // Called outside the lock, because FailBeforeAudio takes the lock itself.
        FailBeforeAudio(read, error, MessageFor(error));
    }
    void FailBeforeAudio(Read read, Exception error, string message)
    {
        List<Action> actions;
        lock (_gate)
        {
            // A read that has already been replaced fails silently. The error may be null when the
            // service sent no audio.
            if (!ReferenceEquals(_read, read)) return;
            _read = null;
            read.Over = true;
            actions = PostLocked(read, new() { () => OnFailure?.Invoke(error), () => OnError?.Invoke(message) });
        }
        try { read.Cts.Cancel(); } catch (ObjectDisposedException) { }
        Teardown(read);
        RunInline(read, actions);
    }
    static string MessageFor(Exception error) => error is OperationCanceledException
        ? Localization.Loc.L("The voice service timed out. Check your connection and try again.") : error.Message;
    /// <summary>
    /// From and Count locate an mp3 fragment in the piece's buffer; End marks a piece's last
    /// arrival; Block carries PCM instead of bytes.
    /// </summary>
    readonly record struct Arrival(int Piece, long From, int Count, Exception Error, bool End, PcmBlock Block = null);

    /// <summary>All the audio of one piece in a single growing buffer, so a fragment is never moved apart.</summary>
    sealed class ReceivedAudio
    {
        readonly object _gate = new();
        readonly MemoryStream _bytes = new();
        long _decodedThrough;
        byte[] _snapshot;
        /// <summary>
        /// Only ever grows, so a late or smaller value cannot move it back.
        /// </summary>
        public long DecodedThrough { get { lock (_gate) return _decodedThrough; } set { lock (_gate) _decodedThrough = Math.Max(_decodedThrough, value); } }
        public long Length { get { lock (_gate) return _bytes.Length; } }
        public long Append(byte[] chunk) { lock (_gate) { long from = _bytes.Length; _bytes.Write(chunk); return from; } }
        public ReadOnlyMemory<byte> Arrived(long from, int count)
        { lock (_gate) return _bytes.GetBuffer().AsMemory((int)from, count); }
        /// <summary>Only what has decoded, so playback that started early never hears a half-made fragment.</summary>
        public byte[] Snapshot()
        {
            lock (_gate)
            {
                int count = (int)Math.Min(_decodedThrough, _bytes.Length);
                // Copied again only when the decoded length has changed; otherwise the same array
                // is returned.
                if (_snapshot is null || _snapshot.Length != count) _snapshot = _bytes.GetBuffer().AsSpan(0, count).ToArray();
                return _snapshot;
            }
        }
    }

    /// <summary>What one provider element said and where it arrived on the device's timeline.</summary>
    sealed class PieceTimeline(CloudStreamPiece piece)
    {
        public IReadOnlyList<TextRange> Words { get; } = piece.Words;
        public int CharacterCount { get; } = piece.CharacterCount;
        public int SourceStart { get; } = piece.SourceStart;
        public ReceivedAudio Audio { get; } = new();
        /// <summary>
        /// The player's appended frame at which this piece's first sample sits; null until audio is
        /// appended.
        /// </summary>
        public long? StartFrame { get; set; }
        public long Frames { get; set; }
        /// <summary>Whether the end of the piece has been reached, which is what allows timing to stand still.</summary>
        public bool Complete { get; set; }
        /// <summary>Whether this piece carries no mp3 to decode, so measured speed must leave it out.</summary>
        public bool IsPcm { get; set; }
        /// <summary>
        /// Set by the download when the piece opens; RefreshTimings calls it each time it
        /// refreshes.
        /// </summary>
        public Func<IReadOnlyList<WordTiming>> Reported { get; set; }
        public IReadOnlyList<WordTiming> Timings { get; set; } = Array.Empty<WordTiming>();
        /// <summary>
        /// The length the current estimate was made for; 0 until the first estimate.
        /// </summary>
        public double TimingsDuration { get; set; }
    }

    /// <summary>One read. Built before the sound card opens, so a failure to build leaves nothing behind.</summary>
    sealed class Read(int generation, SynchronizationContext context, StreamingSpeechPlayer player,
        ISpeechOutput output, float multiplier, List<PieceTimeline> timeline)
    {
        public int Generation { get; } = generation;
        public SynchronizationContext Context { get; } = context;
        public StreamingSpeechPlayer Player { get; } = player;
        public ISpeechOutput Output { get; } = output;
        public List<PieceTimeline> Timeline { get; } = timeline;
        public CancellationTokenSource Cts { get; } = new();
        public float Multiplier { get; set; } = multiplier;
        public bool RequestActive { get; set; } = true;
        public bool Paused { get; set; }
        public bool Over { get; set; }
        /// <summary>
        /// Index of the piece being reported, −1 before any; NextWord indexes into that piece's
        /// timings.
        /// </summary>
        public int Tracked { get; set; } = -1;
        public int NextWord { get; set; }
        /// <summary>
        /// Latest piece whose audio start has been delivered, −1 before any; PlaybackPosition reads
        /// it.
        /// </summary>
        public int Announced { get; set; } = -1;
        public (int Index, Exception Error)? FailureAfterStart { get; set; }
        public Timer Timer { get; set; }
        public Action<OutputInterruption> OnInterrupted { get; set; }
        /// <summary>
        /// Latest piece taken by the decoder, used to name the failing piece.
        /// </summary>
        public int Decoding { get; set; }
        /// <summary>
        /// Interruptions since the current device proved itself; Tick resets it after
        /// RestartProven.
        /// </summary>
        public int Restarts { get; set; }
        /// <summary>The count when it was last seen to move, and when that was.</summary>
        public long LastPlayed { get; set; }
        /// <summary>
        /// Set when the read is built, so a stall is measured from then until the count first
        /// moves.
        /// </summary>
        public long LastProgressAt { get; set; } = Environment.TickCount64;
    }
}
