/*
 * Sits between a sample feed and an output callback, wrapped around an ITimeStretcher. Feed writes
 * input to the stretcher and reads back only enough that output trails the input's stretched
 * length by LookAheadSeconds. Finish flushes, reads up to the full stretched length, and then
 * reads small steps until QuietSeconds of silence or MaxTailSeconds have passed. Every read goes
 * through Emit, which for delaying stretchers drops silence at the front once. Feed throws after
 * Finish, and a repeated Finish returns at once.
 */
namespace LorvoLix.Core.Audio;

/// <summary>
/// The playback state around what a stretcher produces: the silence it adds, where the audio it cuts off ends, and how much
/// is rendered at a time.
/// </summary>
/// <remarks>
/// <para>Silence is measured rather than assumed. For a stretcher that adds delay, the silence at the front is trimmed
/// off against the output itself, up to <see cref="MaxLeadingTrimSeconds"/>. At the end, rendering goes on until a run of
/// silence shows up or <see cref="MaxTailSeconds"/> has been rendered.</para>
/// </remarks>
public sealed class TimeStretchRun
{
    /// <summary>How far behind what's been fed the rendered audio is kept, so a small feed can still be fitted to.</summary>
    public const double LookAheadSeconds = 0.3;

    /// <summary>The size of the pieces the end of the audio is rendered in while looking for how much actually ended.</summary>
    public const double TailStepSeconds = 0.02;

    /// <summary>How long a run of silence at the end has to be before the audio is considered finished.</summary>
    public const double QuietSeconds = 0.05;

    /// <summary>The most it will render looking for where the audio ended, or <see cref="QuietSeconds"/> can never show.</summary>
    public const double MaxTailSeconds = 1.0;

    /// <summary>The most silence that is dropped from the front.</summary>
    public const double MaxLeadingTrimSeconds = 0.5;

    /// <summary>The magnitude a sample has to exceed to count as sound.</summary>
    public const float SilenceThreshold = 0.0005f;

    /// <summary>The most rendered in one piece.</summary>
    private const int ChunkSamples = 4096;
    private readonly ITimeStretcher _stretcher;
    private readonly int _sampleRate;
    private readonly Action<ReadOnlySpan<float>> _output;

    public TimeStretchRun(ITimeStretcher stretcher, int sampleRate, Action<ReadOnlySpan<float>> output)
    {
        _stretcher = stretcher;
        _sampleRate = sampleRate;
        _output = output;
        // Only stretchers reporting AddsDelay start with front trimming on.
        _trimmingLead = stretcher.AddsDelay;
    }

    /// <summary>
    /// Samples fed, compared against _rendered (samples read, including trimmed silence) on the
    /// stretched timeline after dividing by Rate.
    /// </summary>
    private long _inputSamples;
    private long _rendered;

    /// <summary>Whether silence at the front is still being dropped; only for stretchers that add delay.</summary>
    private bool _trimmingLead;
    /// <summary>
    /// Silence dropped so far, held within MaxLeadingTrimSeconds.
    /// </summary>
    private long _leadTrimmed;
    private bool _finished;

    /// <summary>
    /// Reused for every read, so a span passed to _output is overwritten by the next read.
    /// </summary>
    private readonly float[] _chunk = new float[ChunkSamples];

    /// <summary>The rate this run was opened for — what <see cref="Accepts"/> compares against.</summary>
    public double Rate => _stretcher.Rate;

    /// <summary>
    /// Rates within 0.01 count as the same; a run at 1.0 accepts 1.005.
    /// </summary>
    public bool Accepts(double rate) => Math.Abs(rate - Rate) < 0.01;

    public void Feed(ReadOnlySpan<float> samples)
    {
        if (_finished) throw new InvalidOperationException("the run has finished");

        _stretcher.Write(samples);
        _inputSamples += samples.Length;

        // The target is in output samples. For example, 48000 samples fed at rate 1.5 at 24000 Hz
        // give 32000 − 7200 = 24800, which holds back about 0.3 s.
        RenderUpTo(_inputSamples / Rate - _sampleRate * LookAheadSeconds);
    }

    public void Finish()
    {
        if (_finished) return;
        _finished = true;

        _stretcher.Flush();
        // After Flush the target is the whole stretched length; if the stretcher returns less,
        // RenderUpTo stops early.
        RenderUpTo(_inputSamples / Rate);

        // 20 ms per step, at least one sample and at most one chunk; 24000 Hz gives 480.
        var step = Math.Max(1, Math.Min(ChunkSamples, (int)(_sampleRate * TailStepSeconds)));
        long heldSilence = 0;
        long heldTotal = 0;

        // At 24000 Hz the tail ends after 1200 silent samples in a row or 24000 samples in total.
        while (heldSilence < _sampleRate * QuietSeconds && heldTotal < _sampleRate * MaxTailSeconds)
        {
            var n = _stretcher.Read(_chunk.AsSpan(0, step));
            if (n == 0) break;

            var c = _chunk.AsSpan(0, n);

            // Any sound in a step resets the count, so silence is counted in whole steps.
            heldSilence = FirstSound(c) < 0 ? heldSilence + n : 0;
            heldTotal += n;
            _rendered += n;

            Emit(c);
        }
    }

    private void RenderUpTo(double target)
    {
        while (_rendered < target)
        {
            // Ceiling rounds a fractional target up; a target of 100.3 with 100 rendered asks for
            // 1 sample.
            var wanted = (int)Math.Min(ChunkSamples, Math.Ceiling(target - _rendered));
            var n = _stretcher.Read(_chunk.AsSpan(0, wanted));
            // Zero means the stretcher has nothing more yet, and the rest waits for the next Feed
            // or Finish.
            if (n == 0) break;

            _rendered += n;
            Emit(_chunk.AsSpan(0, n));
        }
    }

    /// <summary>
    /// Drops the silence at the front, without ever producing audio that isn't in what was rendered.
    /// </summary>
    private void Emit(ReadOnlySpan<float> rendered)
    {
        if (!_trimmingLead)
        {
            _output(rendered);
            return;
        }

        var lead = FirstSound(rendered);

        // A wholly silent chunk is dropped while the total dropped stays within
        // MaxLeadingTrimSeconds, which is 12000 samples at 24000 Hz.
        if (lead < 0 && _leadTrimmed + rendered.Length <= _sampleRate * MaxLeadingTrimSeconds)
        {
            _leadTrimmed += rendered.Length;
            return;
        }

        // Trimming ends for good at the first sound or at the cap. A chunk with sound loses only
        // the samples before its first sound that still fit within the cap, and a silent chunk
        // past the cap passes whole.
        _trimmingLead = false;
        var cut = (int)Math.Min(Math.Max(lead, 0), Math.Max(0, _sampleRate * MaxLeadingTrimSeconds - _leadTrimmed));
        _leadTrimmed += cut;
        _output(rendered[cut..]);
    }

    /// <summary>
    /// The first sample that isn't silence, or -1 if none of this is.
    /// </summary>
    public static int FirstSound(ReadOnlySpan<float> samples)
    {
        // The test is strictly greater, so a sample of exactly 0.0005 counts as silence.
        for (var i = 0; i < samples.Length; i++)
            if (Math.Abs(samples[i]) > SilenceThreshold) return i;

        return -1;
    }
}
