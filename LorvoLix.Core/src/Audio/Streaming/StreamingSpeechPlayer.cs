/*
 * Plays growing speech at a variable rate. Append resamples each block to SampleRate off the lock
 * and queues it. Render, on the audio callback, pulls media through LiveTimeStretcher and records
 * MediaMapSegments linking output frames to media frames. Poll, on the UI tick, turns the device's
 * played count into a heard media position through that map, prunes the map and queue, and
 * declares the end. Everything runs under _gate, and the caller receives Started and Finished as
 * return values.
 */
using LorvoLix.Core.Audio.Streaming;

namespace LorvoLix.Core.Audio.Streaming;

/// <summary>
/// Speech that is still growing, played through a time stretcher.
///
/// It keeps a map from output time back to media time inside the stretcher, so
/// the position the speaker hears survives speed changes, and a watchdog that
/// never lets a stalled output callback leave the player speaking a passage
/// that already ended.
/// </summary>
public sealed class StreamingSpeechPlayer
{
    /// <summary>Never start before this much is buffered, whatever the speed.</summary>
    public const double MinStartSeconds = 0.25;

    /// <summary>Never resume before this much is buffered, whatever the speed.</summary>
    public const double MinResumeSeconds = 0.5;

    /// <summary>
    /// How much output past the end of the passage, beyond the output latency,
    /// is rendered before the player decides the passage is finished even
    /// though the device has not reported playing it.
    /// </summary>
    public const double EndWatchdogSeconds = 0.75;

    readonly LiveTimeStretcher _stretcher;
    readonly PcmQueue _queue = new();
    /// <summary>
    /// These are segments in output order that cover every rendered output frame, silence included;
    /// Prune trims them from the front.
    /// </summary>
    readonly List<MediaMapSegment> _map = [];
    readonly object _gate = new();
    readonly double _outputLatencySeconds;
    double _startBufferAtNormalSpeed;

    bool _inputFinished;
    bool _started;
    bool _underrun;
    bool _paused;
    bool _finished;
    bool _stopped;

    /// <summary>
    /// This counts output frames handed to the device since the last rebase, and it is the origin
    /// of the map's output indices.
    /// </summary>
    long _outputRendered;
    /// <summary>
    /// This is the output index where the passage's last audio ended. It stays null until the
    /// stretcher reports the end.
    /// </summary>
    long? _endOutput;
    /// <summary>
    /// This is the media frame the listener has reached. It only grows, until Finished snaps it to
    /// the queue end.
    /// </summary>
    double _heard;
    long _lastPlayed;

    public StreamingSpeechPlayer(int sampleRate, double startBufferAtNormalSpeed, double rate = 1, double outputLatencySeconds = 0.3)
    {
        if (sampleRate <= 0)
            throw new ArgumentOutOfRangeException(nameof(sampleRate), sampleRate, "positive");

        SampleRate = sampleRate;
        _startBufferAtNormalSpeed = startBufferAtNormalSpeed;
        _outputLatencySeconds = Math.Max(0, outputLatencySeconds);
        _stretcher = new LiveTimeStretcher(sampleRate, ClampRate(rate), 0L, 30d, 15d);
    }

    /// <summary>The rate of the output, which is also the rate of the input.</summary>
    public int SampleRate { get; }

    public bool HasStarted
    {
        get { lock (_gate) return _started; }
    }

    public bool IsFinished
    {
        get { lock (_gate) return _finished; }
    }

    public bool IsStalled
    {
        get { lock (_gate) return _underrun; }
    }

    /// <summary>Frames appended so far, played or not.</summary>
    public long AppendedFrames
    {
        get { lock (_gate) return _queue.End; }
    }

    /// <summary>The rate the stretcher is currently asked to play at.</summary>
    public double Rate
    {
        get { lock (_gate) return _stretcher.Rate; }
    }

    /// <summary>Seconds of new media needed before playback may start at the current rate.</summary>
    public double StartBufferSeconds
    {
        get { lock (_gate) return StartBufferLocked(); }
    }

    /// <summary>Seconds of new media needed before playback resumes after it ran out.</summary>
    public double ResumeBufferSeconds
    {
        get { lock (_gate) return ResumeBufferLocked(); }
    }

    public double StartBufferAtNormalSpeed
    {
        get { lock (_gate) return _startBufferAtNormalSpeed; }
        set { lock (_gate) _startBufferAtNormalSpeed = value; }
    }

    /// <summary>
    /// Faster playback uses media faster, so the threshold scales with rate. A 1.0 s setting needs
    /// 2.0 s at rate 2, 0.3 s at rate 0.3 and the 0.25 s floor at rate 0.2. Resuming needs 1.5
    /// times that, with 0.5 s at least.
    /// </summary>
    double StartBufferLocked() =>
        Math.Max(MinStartSeconds, _startBufferAtNormalSpeed * _stretcher.Rate);

    double ResumeBufferLocked() =>
        Math.Max(MinResumeSeconds, StartBufferLocked() * 1.5);

    /// <inheritdoc cref="PcmQueue.Append"/>
    public PlayerSignal Append(PcmBlock block)
    {
        if (block.Samples.Length == 0)
            return PlayerSignal.None;

        // A block with the same rate, or with no rate, is used as it is.
        var samples = block.SampleRate == SampleRate || block.SampleRate <= 0
            ? block.Samples
            : Resample(block.Samples, block.SampleRate, SampleRate);

        lock (_gate)
        {
            // After Stop, the end of playback or FinishInput, further audio is ignored.
            if (_stopped || _finished || _inputFinished)
                return PlayerSignal.None;

            _queue.Append(samples);
            return StartOrResumeLocked();
        }
    }

    /// <summary>No more audio is coming: everything buffered is played, and the buffer check stops.</summary>
    public PlayerSignal FinishInput()
    {
        lock (_gate)
        {
            if (_stopped || _inputFinished)
                return PlayerSignal.None;

            _inputFinished = true;
            return StartOrResumeLocked();
        }
    }

    PlayerSignal StartOrResumeLocked()
    {
        if (_finished || _stopped)
            return PlayerSignal.None;

        // Once started and with no more input coming, no threshold applies, and clearing the
        // underrun lets Render drain the remainder and reach the end.
        if (_started && _inputFinished)
        {
            // The last of what we knew is drying out; the output callback will
            // reach the end in a moment and say so.
            _underrun = false;
            return PlayerSignal.None;
        }

        // This measures media the stretcher has not yet consumed, not media still unheard.
        double buffered = (_queue.End - _stretcher.Position) / SampleRate;
        if (buffered <= 0)
            return PlayerSignal.None;

        double need = _started ? ResumeBufferLocked() : StartBufferLocked();
        // Once input is finished, whatever is buffered is enough to start.
        if (!_inputFinished && buffered < need)
            return PlayerSignal.None;

        // Started is returned only once; a resume just clears _underrun and returns None.
        if (!_started)
        {
            _started = true;
            return PlayerSignal.Started;
        }

        _underrun = false;
        return PlayerSignal.None;
    }

    /// <summary>
    /// Fills one output buffer. Called from the audio callback, so it allocates
    /// nothing and takes the lock for no more than one buffer's worth of work.
    /// </summary>
    public void Render(Span<float> output)
    {
        lock (_gate)
        {
            int rendered = 0;
            bool running = _started && !_underrun && !_paused && !_finished && !_stopped;
            if (running)
            {
                // The stretcher receives the map and the current output index, so the segments it
                // renders are recorded against the right output frames.
                rendered = _stretcher.Render(_queue, _inputFinished, output, _map, _outputRendered);
                if (rendered < output.Length)
                {
                    // A short render marks the end once, if input is finished and the stretcher
                    // has ended. It marks an underrun if more input is still expected. Otherwise
                    // it does neither.
                    if (_inputFinished && _stretcher.Ended)
                        _endOutput ??= _outputRendered + rendered;
                    else if (!_inputFinished)
                        _underrun = true;
                }
            }

            if (rendered < output.Length)
            {
                // Too soon for any more of this passage or the audio never
                // started, so the rest of the buffer is honest silence and the
                // map stays exact for whatever comes next.
                output[rendered..].Clear();
                // A rate-0 segment pins media at the stretcher's position, so the heard position
                // holds still through silence and pauses.
                _map.Add(new MediaMapSegment(_outputRendered + rendered, output.Length - rendered, _stretcher.Position, 0));
            }

            // The whole buffer counts, silence included, so output indices keep matching the
            // device's played count.
            _outputRendered += output.Length;
        }
    }

    /// <summary>
    /// Releases the frames the callback has played and decides, from the count
    /// of frames actually out on the device, whether the passage is finished.
    /// The app calls this every UI tick; it is the only thing that may finish
    /// the session.
    /// </summary>
    public PlayerSignal Poll(long playedSamples)
    {
        lock (_gate)
        {
            if (_finished || _stopped)
                return PlayerSignal.None;

            UpdateHeardLocked(playedSamples);

            if (_endOutput is { } end)
            {
                // With 0.3 s latency and a 24000 Hz rate, the watchdog fires once 25200 frames
                // have been rendered past the end, even if the played count lags.
                bool endedOnDevice = playedSamples >= end;
                bool watchdog = _outputRendered - end >= (long)((_outputLatencySeconds + EndWatchdogSeconds) * SampleRate);
                if (endedOnDevice || watchdog)
                {
                    _finished = true;
                    _heard = _queue.End;
                    return PlayerSignal.Finished;
                }
            }

            // This only runs when the passage has not finished.
            Prune(playedSamples);
            return PlayerSignal.None;
        }
    }

    /// <summary>
    /// The media position, in frames, of what the speaker hears right now —
    /// never what was fed, never what was rendered.
    /// </summary>
    public double HeardFrames(long playedSamples)
    {
        lock (_gate)
        {
            if (!_finished && !_stopped)
                UpdateHeardLocked(playedSamples);

            return _heard;
        }
    }

    /// <summary>Seconds of received audio ahead of what the speaker hears.</summary>
    public double BufferedAheadSeconds(long playedSamples)
    {
        lock (_gate)
        {
            if (!_finished && !_stopped)
                UpdateHeardLocked(playedSamples);

            return Math.Max(0, _queue.End - _heard) / SampleRate;
        }
    }

    /// <summary>
    /// The output timeline just changed under the player, so the heard position
    /// is carried over by what really reached the speaker, the stretcher
    /// restarts on the media it currently stands at, and everything recorded
    /// against the old output timeline is dropped.
    /// </summary>
    public void RebaseOutput(long playedOnOldOutput)
    {
        lock (_gate)
        {
            if (_finished || _stopped)
                return;

            UpdateHeardLocked(playedOnOldOutput);

            // The new output counts from zero, so the stretcher restarts at the heard frame and
            // all output-indexed state is reset.
            long media = (long)Math.Floor(_heard);
            _stretcher.Reposition(media);
            _map.Clear();
            _outputRendered = 0;
            _lastPlayed = 0;
            _endOutput = null;
            // If playback had run dry, enough may already be buffered to resume on the new output.
            if (_underrun)
                StartOrResumeLocked();
        }
    }

    public void SetRate(double rate)
    {
        lock (_gate)
            _stretcher.SetRate(ClampRate(rate));
    }

    public void Pause()
    {
        // While paused, Render emits rate-0 silence segments, so the heard position stays put.
        lock (_gate)
            _paused = true;
    }

    public void Resume()
    {
        lock (_gate)
            _paused = false;
    }

    public void Stop()
    {
        lock (_gate)
        {
            // Stop is final: the queue and map are emptied, and every later call returns early.
            _stopped = true;
            _queue.Clear();
            _map.Clear();
        }
    }

    void UpdateHeardLocked(long played)
    {
        if (!_started)
            return;

        // Playback position only moves forward; a device may answer out of order.
        played = Math.Max(played, _lastPlayed);
        _lastPlayed = played;

        double heard = MediaAtLocked(played);
        // The heard position never moves backward and never passes the received audio.
        _heard = Math.Clamp(Math.Max(_heard, heard), 0, _queue.End);
    }

    double MediaAtLocked(long output)
    {
        // With no segment mapped, the last known position stands.
        if (_map.Count == 0)
            return _heard;

        // Past the last segment, the result is that segment's media end.
        if (output >= _map[^1].OutputEnd)
            return _map[^1].MediaEnd;

        int low = 0;
        int high = _map.Count - 1;
        while (low < high)
        {
            // The search finds the last segment whose OutputStart is at or before the given output
            // frame.
            int mid = (low + high + 1) / 2;
            if (_map[mid].OutputStart <= output)
                low = mid;
            else
                high = mid - 1;
        }

        // Before the first segment still mapped: its start is the most that
        // can be claimed.
        if (output < _map[low].OutputStart)
            return _map[low].MediaStart;

        return _map[low].MediaAt(output);
    }

    void Prune(long played)
    {
        int heardSegment = 0;
        // Segments fully played are dropped, but the last one always stays so MediaAtLocked has
        // something to map.
        while (heardSegment < _map.Count - 1 && _map[heardSegment].OutputEnd <= played)
            heardSegment++;

        if (heardSegment > 0)
            _map.RemoveRange(0, heardSegment);

        // Audio before both the heard position and what the stretcher still
        // needs is released, keeping one extra second.
        long before = Math.Min((long)Math.Floor(_heard), _stretcher.EarliestNeeded);
        // For example, with heard 100000, EarliestNeeded 98000 and a rate of 24000, chunks ending
        // at or before 74000 are released.
        _queue.DropBefore(before - SampleRate);
    }

    static double ClampRate(double rate) =>
        double.IsFinite(rate) ? Math.Clamp(rate, LiveTimeStretcher.MinRate, LiveTimeStretcher.MaxRate) : 1.0;

    /// <summary>Linear resampling for media whose rate differs from the device's; called off the callback.</summary>
    internal static float[] Resample(float[] input, int from, int to)
    {
        // For example, 1000 samples from 22050 to 24000 Hz round to 1088 samples with a step of
        // 0.91875, and output 1 blends input 0 and input 1. Indices past the end clamp to the last
        // sample.
        int outputLength = (int)Math.Round((double)input.Length * to / from);
        var output = new float[outputLength];
        double step = (double)from / to;
        for (int i = 0; i < outputLength; i++)
        {
            double source = i * step;
            int indexA = (int)source;
            double fraction = source - indexA;
            float a = input[Math.Min(indexA, input.Length - 1)];
            float b = input[Math.Min(indexA + 1, input.Length - 1)];
            output[i] = (float)(a + (b - a) * fraction);
        }
        return output;
    }
}
