/*
 * Stretches audio in time by Rate while keeping its pitch. Input arrives in pieces through Write,
 * hops are produced as soon as enough input is there, and Read hands them out. Input is kept in
 * _input from absolute sample _inputStart, and finished output waits in _output between _outRead
 * and _outWrite. Produce copies the first hop as it is; for each later hop k it searches near an
 * anchor set by the rate for the input that best matches what followed the previous window, and
 * cross-fades into it. Flush fixes the total output at input/rate, pads with zeros, and ends with
 * a cross-fade into the input's tail; a rate of 1 passes input straight through.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace LorvoLix.Core.Audio;

/// <summary>
/// A pitch-preserving time stretcher.
/// </summary>
/// <remarks>
/// <para>
/// The point of it is that the narrator's voice keeps its pitch at any rate, where plain re-sampling takes the pitch
/// with it.
/// </para>
/// <para>
/// The method is WSOLA (Verhelst &amp; Roelands, 1993): cut the input into overlapping windows,
/// lay them out on an output grid that's stretched by the rate, and for each one shift it the
/// little distance that makes where it's laid out line up with where the previous window actually
/// went. What that search compares is the natural continuation of the previous window against
/// the candidates near the target, which is what keeps the stretch phase-continuous instead of smeared.
/// </para>
/// </remarks>
public sealed class WsolaStretcher : ITimeStretcher
{
    /// <summary>
    /// A raised-cosine ramp over one hop, rising from near 0 to near 1, that blends each hop from
    /// the continuation into the match.
    /// </summary>
    private readonly float[] _fadeIn;
    /// <summary>
    /// Scratch for each emitted piece; two hops long, which covers the end cross-fade (under two
    /// hops) and the short-input resampling (at most one hop).
    /// </summary>
    private readonly float[] _hopBuffer;
    private readonly bool _passThrough;

    // input[_inputStart..] — the window matching reads from, which is kept no longer than the
    // longest offset the target can still drift across
    private long _inputStart;
    private int _inputLength;
    /// <summary>
    /// Every sample ever written, as an absolute count, unlike _inputLength, which counts only what
    /// _input still holds.
    /// </summary>
    private long _totalIn;
    private bool _flushed;

    // k: the next output hop to emit
    // previous: where the last window came from
    private long _k;
    private long _previous;
    /// <summary>
    /// Output samples emitted so far; after Flush this never passes _target.
    /// </summary>
    private long _emitted;

    public double Rate { get; }
    public int SampleRate { get; }
    public bool AddsDelay => false;

    /// <summary>The hop, which is the synthesis step of the output grid.</summary>
    public int Hop { get; }

    /// <summary>Two hops: the output grid overlaps that much.</summary>
    public int Window { get; }

    /// <summary>How far either side of the target a match is looked for.</summary>
    public int Search { get; }

    /// <summary>How many samples are compared for each match.</summary>
    public int TemplateLength { get; }

    /// <summary>The step of the first, coarse pass of the match search.</summary>
    public int CoarseStep { get; }

    private float[] _input = new float[32768];
    /// <summary>
    /// Stays -1 until Flush sets the total output length, and Emit only cuts against it once it is
    /// set.
    /// </summary>
    private long _target = -1;

    private float[] _output = new float[32768];
    private int _outRead, _outWrite;
    public WsolaStretcher(int sampleRate, double rate,
        double windowMs = 30, double searchMs = 15, int coarseStep = 0)
    {
        // The negated range test also rejects NaN.
        if (!(rate >= 0.25 && rate <= 4)) throw new ArgumentOutOfRangeException(nameof(rate), rate, "0.25 to 4");
        if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate), sampleRate, "positive");

        Rate = rate;
        SampleRate = sampleRate;
        // Half the window in samples, at least 16: 30 ms at 24000 Hz gives 360, so Window is 720.
        Hop = Math.Max(16, (int)Math.Round(windowMs * sampleRate / 2000));
        Window = 2 * Hop;
        // 15 ms at 24000 Hz searches 360 samples either side.
        Search = Math.Max(1, (int)Math.Round(searchMs * sampleRate / 1000.0));
        TemplateLength = Window;
        // By default the coarse step scales with the sample rate: 2 at 24000 Hz, 4 at 48000 Hz.
        CoarseStep = coarseStep > 0 ? coarseStep : Math.Max(1, (int)Math.Round(sampleRate / 12000.0));
        _fadeIn = new float[Hop];
        _hopBuffer = new float[2 * Hop];
        for (var i = 0; i < Hop; i++)
            _fadeIn[i] = (float)(0.5 - 0.5 * Math.Cos(Math.PI * (i + 0.5) / Hop));
        _passThrough = Math.Abs(rate - 1) < 1e-9;
    }

    public long TotalInput => _totalIn;
    public long TotalOutput => _emitted;
    public int Available => _outWrite - _outRead;

    public void Write(ReadOnlySpan<float> input)
    {
        if (_flushed) throw new InvalidOperationException("Write after Flush");

        // Pass-through copies straight to output and never fills _input.
        if (_passThrough) { Emit(input); _totalIn += input.Length; return; }

        Append(input);
        _totalIn += input.Length;

        Produce();
    }

    public void Flush()
    {
        if (_flushed) return;
        _flushed = true;

        // Pass-through output already equals the input, so the target is the input length and
        // nothing is padded.
        if (_passThrough) { _target = _totalIn; return; }

        // For example, 10000 samples at rate 1.5 give a target of 6667 output samples.
        _target = (long)Math.Round(_totalIn / Rate, MidpointRounding.AwayFromZero);

        // Zeros are appended so the matches near the end have something to read past the last sample fed.
        Append(new float[Window + TemplateLength + 2 * Search + 2 * Hop]);
        Produce();
    }

    public int Read(Span<float> output)
    {
        var n = Math.Min(output.Length, Available);
        _output.AsSpan(_outRead, n).CopyTo(output);
        _outRead += n;

        // Once everything is read, both indices return to 0, so the next Emit writes from the
        // start without compacting.
        if (_outRead == _outWrite) _outRead = _outWrite = 0;

        return n;
    }

    private void Produce()
    {
        var hop = Hop;

        // Before Flush the loop runs until input runs short; after Flush it runs until _target
        // samples are out.
        while (!_flushed || _emitted < _target)
        {
            // ---- the first hop: copied as it is ----
            if (_k == 0)
            {
                // Waits for Hop + max(Hop, TemplateLength) samples, which is three hops because
                // TemplateLength equals Window; that is 1080 at 24000 Hz.
                if (!_flushed && _totalIn < Math.Max(hop, TemplateLength) + hop) return;

                // For example, 300 input samples at rate 2 give a target of 150, within one
                // 360-sample hop, so all of it is resampled.
                if (_flushed && _target <= hop)
                {
                    // Shorter than one hop: resample all of the input linearly to the target length.
                    var input = Segment(0, (int)_totalIn);
                    var target = _hopBuffer.AsSpan(0, (int)_target);

                    for (var i = 0; i < target.Length; i++)
                    {
                        // Map across the full source length, so the output ends at its last sample.
                        var pos = target.Length == 1 ? input.Length - 1 : (double)i * (input.Length - 1) / (target.Length - 1);
                        var i0 = (int)pos;
                        var i1 = Math.Min(input.Length - 1, i0 + 1);
                        var frac = pos - i0;

                        // The last position has no right neighbour and is taken as it is; empty
                        // input gives silence.
                        target[i] = i0 + 1 < input.Length
                            ? (float)(input[i0] + (input[i1] - input[i0]) * frac)
                            : input.Length > 0 ? input[i0] : 0f;
                    }

                    Emit(target);
                    return;
                }

                Emit(Segment(0, hop));
                // A window start of 0 means the next hop's continuation begins at input sample
                // Hop.
                _previous = 0;
                _k = 1;
                continue;
            }

            // ---- near the end: stop matching, cross-fade from the continuation of the last window
            // into the end of the input ----
            if (_flushed && _target - _k * hop < 2 * hop)
            {
                // o is what remains, under two hops. With target 6667 and hop 360 this is reached
                // at k = 17, leaving 547.
                var o = (int)(_target - _k * hop);
                // q is the last o samples fed, held within what _input still keeps.
                var another = Math.Max(_inputStart, _totalIn - o);
                var p = Segment(_previous + hop, o);
                var q = Segment(another, o);
                var target = _hopBuffer.AsSpan(0, o);

                for (var i = 0; i < o; i++)
                {
                    // The (i + 1) / o makes the final sample gain 1, so the output ends exactly on
                    // the input's last sample.
                    var gain = (float)(0.5 - 0.5 * Math.Cos(Math.PI * (i + 1.0) / o));
                    target[i] = p[i] * (1 - gain) + q[i] * gain;
                }

                Emit(target);
                // This piece lands exactly on _target, since every earlier hop emitted exactly one
                // hop.
                _k++;
                return;
            }

            // ---- an output hop: the continuation of the previous window, faded into the best
            // match near the anchor ----
            var anchor = (long)Math.Round((_k + 1) * hop * Rate - hop);
            var low = Math.Max(0L, anchor - Search);
            var high = Math.Max(0L, anchor + Search);
            if (_flushed)
            {
                // Once flushed, keep the match inside the audio that was really fed.
                var tail = _totalIn - Window;
                // Once flushed, high is held to _totalIn − Window, so a whole window from the best
                // match still lies in fed audio.
                if (high > tail) high = Math.Max(0L, tail);
                if (low > high) low = high;
            }

            // The furthest sample this hop will read, past both the highest candidate and the
            // continuation; until Flush, Produce waits until it has been fed.
            var anotherTemplateStart = Math.Max(high + Math.Max(TemplateLength, Window), _previous + hop + TemplateLength);
            if (!_flushed && anotherTemplateStart > _totalIn) return;

            var bestStart = BestMatch(_previous + hop, low, high, anchor);

            var from = Segment(_previous + hop, hop);
            var to = Segment(bestStart, hop);
            var window = _hopBuffer.AsSpan(0, hop);

            // The previous window's continuation fades out as the chosen match fades in across one
            // hop.
            for (var i = 0; i < hop; i++)
                window[i] = from[i] + (to[i] - from[i]) * _fadeIn[i];

            Emit(window);
            // The next hop's continuation starts at bestStart + Hop.
            _previous = bestStart;
            _k++;

            TrimHistory();
        }
    }

    /// <summary>
    /// The start of the input that best continues the output that ended at <paramref name="templateStart"/>.
    /// </summary>
    /// <remarks>
    /// Normalised cross-correlation, first over a coarse grid from <paramref name="lo"/> to <paramref name="hi"/>, then
    /// sample by sample around the best of those. On a tie the earlier offset stays.
    /// </remarks>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private long BestMatch(long templateStart, long lo, long hi, long anchor)
    {
        // Candidates are scored by dot product over the square root of their own energy; the
        // template's energy is the same for all of them, so it is left out of the score.
        var length = TemplateLength;
        var template = Segment(templateStart, length);
        double templateEnergy = Dot(template, template);

        // A silent template correlates with nothing: stay on the anchor.
        if (templateEnergy < 1e-9 * length || lo == hi) return Math.Clamp(anchor, lo, hi);

        var best = Math.Clamp(anchor, lo, hi);
        var bestScore = double.NegativeInfinity;

        var coarse = CoarseStep;

        // The strict > keeps the earliest of equal scores.
        for (var start = lo; start <= hi; start += coarse)
        {
            var score = Dot(template, Segment(start, length)) / Math.Sqrt(Energy(start, length) + 1e-9 * length);
            if (score > bestScore) { bestScore = score; best = start; }
        }

        if (coarse > 1)
        {
            // The fine pass checks every offset between the coarse neighbours of the best; a
            // coarse step of 2 around 720 checks 719 to 721.
            var a = Math.Max(lo, best - coarse + 1);
            var b = Math.Min(hi, best + coarse - 1);
            for (var start = a; start <= b; start++)
            {
                var score = Dot(template, Segment(start, length)) / Math.Sqrt(Energy(start, length) + 1e-9 * length);
                if (score > bestScore) { bestScore = score; best = start; }
            }
        }
        return best;
    }

    private double Energy(long start, int length)
    {
        var x = Segment(start, length);
        return Dot(x, x);
    }

    /// <summary>
    /// The dot product of two spans of the same length, vectorised.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static float Dot(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        // Whole vectors are reinterpreted from both spans, and the elements that don't fill a
        // vector are summed one by one below; callers always pass spans of equal length.
        var va = MemoryMarshal.Cast<float, Vector<float>>(a);
        var vb = MemoryMarshal.Cast<float, Vector<float>>(b);

        var acc = Vector<float>.Zero;
        for (var i = 0; i < va.Length; i++) acc += va[i] * vb[i];

        var sum = Vector.Sum(acc);
        for (var i = va.Length * Vector<float>.Count; i < a.Length; i++) sum += a[i] * b[i];

        return sum;
    }

    /// <summary>
    /// Positions are absolute input sample numbers, and subtracting _inputStart maps them into what
    /// _input still holds.
    /// </summary>
    private ReadOnlySpan<float> Segment(long start, int length) =>
        _input.AsSpan((int)(start - _inputStart), length);

    private void Append(ReadOnlySpan<float> samples)
    {
        if (_inputLength + samples.Length > _input.Length)
        {
            // The buffer doubles, or grows to the exact size needed if more than that arrives at
            // once.
            var larger = new float[Math.Max(_input.Length * 2, _inputLength + samples.Length)];
            _input.AsSpan(0, _inputLength).CopyTo(larger);
            _input = larger;
        }
        samples.CopyTo(_input.AsSpan(_inputLength));
        _inputLength += samples.Length;
    }

    private void TrimHistory()
    {
        if (_flushed) return;

        // Drops the input that no later match can reach, once there is enough of it to be worth the copy.
        var outputStart = (long)Math.Floor((_k + 1) * Hop * Rate - Hop) - Search;
        // Everything before both the next continuation and that candidate, less one Window of
        // margin, is out of reach.
        var another = (int)(Math.Min(_previous + Hop, outputStart) - Window - _inputStart);
        // Compacting is a full copy of the buffer.
        if (another < 16384) return;

        // _inputStart moves by the same amount as the data, so absolute positions stay valid.
        _input.AsSpan(another, _inputLength - another).CopyTo(_input);
        _inputLength -= another;
        _inputStart += another;
    }

    private void Emit(ReadOnlySpan<float> samples)
    {
        // After Flush, anything past _target is cut here, which caps the total output.
        if (_flushed && _target >= 0 && _emitted + samples.Length > _target)
            samples = samples[..(int)(_target - _emitted)];

        if (_outWrite + samples.Length > _output.Length)
        {
            // Compact when there's slack, grow when there isn't.
            var pending = _outWrite - _outRead;
            // The buffer is grown when the pending samples plus the new ones don't fit; otherwise
            // the pending samples are moved to the front to reuse the read space.
            if (pending + samples.Length > _output.Length)
            {
                var larger = new float[Math.Max(_output.Length * 2, pending + samples.Length)];
                _output.AsSpan(_outRead, pending).CopyTo(larger);
                _output = larger;
            }
            else
            {
                _output.AsSpan(_outRead, pending).CopyTo(_output);
            }

            _outRead = 0;
            _outWrite = pending;
        }

        samples.CopyTo(_output.AsSpan(_outWrite));
        _outWrite += samples.Length;
        _emitted += samples.Length;
    }
}
