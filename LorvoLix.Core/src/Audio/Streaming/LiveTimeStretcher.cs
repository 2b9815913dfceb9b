/*
 * Stretches a streaming PCM signal by WSOLA and records, for every slice of output, an affine map
 * back to media frames. Render serves output from the hop buffer and calls ProduceHop whenever
 * that buffer is used up. ProduceHop either copies input verbatim through Emit (at rate 1, while
 * priming, or while draining at the end) or crossfades the previous hop's continuation with the
 * best candidate BestMatch finds. The hop fields are shared by production, Render's map entries
 * and Position. Reposition clears priming, so the next hop re-primes from the new frame.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace LorvoLix.Core.Audio.Streaming;

/// <summary>
/// WSOLA (waveform similarity overlap-add) time stretching of a streaming PCM signal. The
/// output speed is set with <see cref="SetRate"/>; at rate 1 the input is copied verbatim.
///
/// The algorithm, per hop of <c>hopSize</c> output samples, advances the input by
/// <c>hopSize * rate</c>. The previously emitted hop continues at input <c>_previous + hopSize</c>;
/// the read point should be near <c>_target</c>, which advances by <c>hopSize × rate</c> per hop.
/// Within ±<c>searchMs</c> a window is chosen whose head is most similar – normalised
/// cross-correlation – to the natural continuation of the previous hop, and its first
/// <c>hopSize</c> samples are crossfaded with that continuation.
/// </summary>
/// <remarks>
/// Within a hop the media time of an output sample is affine in its index, and every hop
/// is recorded as such in the segment map the synchroniser relies on.
/// <para>
/// It finds the best window by direct correlation rather than the usual Fourier
/// approximation: this runs on the render thread, where a transform's allocations are
/// exactly what must not happen. When the search window is not yet in the queue, rendering
/// waits for input; once the input is finished, the remainder is passed through unmodified.
/// Not reentrant – one render thread owns it.
/// </para></remarks>
public sealed class LiveTimeStretcher
{
	/// <summary>The slowest stretch.</summary>
	public const double MinRate = 0.25;
	/// <summary>The fastest stretch.</summary>
	public const double MaxRate = 4d;

	/// <summary>Overlap length: the crossfade between a hop and its successor.</summary>
	private readonly int _hopSize;
	/// <summary>The analysis window, <c>2 × hopSize</c> samples: the length of the template
	/// and of each candidate segment it is matched against.</summary>
	private readonly int _window;
	/// <summary>Search radius each side of the target, in samples.</summary>
	private readonly int _search;
	/// <summary>The correlation search strides by this, then refines the range around the
	/// winner.</summary>
	private readonly int _coarseStep;
	/// <summary>Raised-cosine fade-in: rises 0 → 1 across a hop.</summary>
	private readonly float[] _fadeIn;
	/// <summary>The hop being served, until it is read out.</summary>
	private readonly float[] _hop;
	/// <summary>The input that naturally continues the previously emitted hop, matched against each candidate.</summary>
	private float[] _template;
	/// <summary>The correlation search's window, refreshed once per hop with its single copy out of the queue rather than once per candidate.</summary>
	private float[] _region;
	/// <summary>
	/// Media frames advanced per output sample. SetRate validates it, and it is read only when a
	/// hop is produced, so a change takes effect at the next hop.
	/// </summary>
	private double _rate;
	/// <summary>Read point before priming and while passing through.</summary>
	private long _position;
	/// <summary>
	/// False until a verbatim first hop has seeded _previous and _target. While false, _position is
	/// the read point.
	/// </summary>
	private bool _primed;
	/// <summary>Input finished before a full search window: pass the remainder through unmodified.</summary>
	private bool _draining;
	/// <summary>
	/// Input start of the candidate that produced the last stretched hop. Its continuation begins
	/// hop samples later, because the crossfade leaves that hop ending wholly on the candidate.
	/// </summary>
	private long _previous;
	/// <summary>Input position the stretch aims at, in fractional frames.</summary>
	private double _target;
	/// <summary>
	/// Set once the input is finished and no further hop can be produced. Ended also waits for the
	/// last hop to be read out.
	/// </summary>
	private bool _ended;
	// The hop being served and how far the cursor has read it. Its media position needs
	// these original values rather than solving from the rate, which a speed change
	// may have rewritten.
	private int _hopLength;
	private int _hopRead;
	private double _hopMediaStart;
	/// <summary>
	/// 1 for verbatim hops and _rate for stretched ones, fixed when the hop is produced.
	/// </summary>
	private double _hopPerSample;

	/// <param name="sampleRate">Frames per second along the media.</param>
	/// <param name="rate">Media seconds per output second: 0.5 plays at half speed,
	/// 4 squeezes up to four minutes of content into one.</param>
	/// <param name="startFrame">Media frame playback starts at.</param>
	/// <param name="windowMs">Analysis window, and so twice the hop. Longer hops stretch
	/// steadier tonal signals better, shorter ones cope better with transients.</param>
	/// <param name="searchMs">Search radius each side of the target.</param>
	public LiveTimeStretcher(int sampleRate, double rate, long startFrame = 0, double windowMs = 30, double searchMs = 15)
	{
		if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate), sampleRate, "positive");
		SampleRate = sampleRate;
		// Half the window, at least 16 samples. At 24000 Hz and the default 30 ms this is 30 ×
		// 24000 / 2000 = 360, giving a 720-sample window.
		_hopSize = Math.Max(16, (int)Math.Round(windowMs * sampleRate / 2000));
		_window = 2 * _hopSize;
		// The default 15 ms at 24000 Hz gives 360 samples each way.
		_search = Math.Max(1, (int)Math.Round(searchMs * sampleRate / 1000));
		// One stride per 1/12000 s: 2 at 24000 Hz and 4 at 48000 Hz. The search radius scales with
		// the sample rate too, so the coarse pass tests roughly the same number of candidates at
		// any rate.
		_coarseStep = Math.Max(1, (int)Math.Round(sampleRate / 12000d));
		_fadeIn = new float[_hopSize];
		// Sampled at sample centres (i + 0.5), so no weight is exactly 0 or 1. Also fadeIn[i] +
		// fadeIn[hop − 1 − i] = 1, and the template takes the complementary weight 1 − fadeIn[i].
		for (var i = 0; i < _hopSize; i++) _fadeIn[i] = (float)(0.5 - 0.5 * Math.Cos(Math.PI * (i + 0.5) / _hopSize));
		_hop = new float[_window]; // the whole hop is written before it is read
		_template = new float[_window];
		// Larger than the widest gather BestMatch needs, (hi − lo) + window ≤ 2 × search + window,
		// so it normally reuses this buffer without allocating.
		_region = new float[2 * _search + 2 * _window];
		SetRate(rate);
		Reposition(startFrame);
	}

	public int SampleRate { get; }

	/// <summary>Media seconds per output second, the value given to <see cref="SetRate"/>.</summary>
	public double Rate => _rate;

	/// <summary>Output samples per stretched hop.</summary>
	public int HopSize => _hopSize;

	/// <summary>Input frames a render call may read beyond the read point: the analysis
	/// window plus the search radius. Budget what must be prefetched by this, not by the
	/// render length alone.</summary>
	public int Lookahead => _window + _search;

	/// <summary>True once the input has been consumed and no output remains.</summary>
	public bool Ended => _ended && _hopRead >= _hopLength;

	/// <summary>Media frame at the current write position: where the next rendered sample corresponds to.
	/// With <see cref="Rate"/> it gives the media seconds a reposition to queue immediately.</summary>
	public double Position
	{
		get
		{
			if (_hopRead < _hopLength)
			{
				// Inside a hop rendered at a fixed speed, so it advances at _hopPerSample,
				// not at _rate – which a speed change may already have rewritten for hops
				// that have not been served.
				return _hopMediaStart + _hopRead * _hopPerSample;
			}
			// Between hops – including at the seek boundary, between Reposition and the first
			// output – the start itself is the position.
			return _primed ? _target + _hopSize : _position;
		}
	}

	/// <summary>
	/// Earliest media frame a future render may need, as far as stretching is concerned,
	/// for trimming the queue backward: the previous window or the target, less the
	/// search radius.
	/// </summary>
	public long EarliestNeeded =>
		!_primed ? _position : Math.Max(0, Math.Min(_previous, (long)Math.Floor(_target)) - _search);

	/// <summary>True at exactly rate 1, where the stretch's parameters vanish and rendering is
	/// a copy of the input.</summary>
	private bool PassThrough => Math.Abs(_rate - 1) < 1e-6;

	/// <summary>Changes the rate at the next hop boundary.</summary>
	public void SetRate(double rate)
	{
		// The range test is negated so that NaN, which fails both comparisons, is rejected as
		// well.
		if (!(rate >= MinRate && rate <= MaxRate)) throw new ArgumentOutOfRangeException(nameof(rate), rate, "0.25 to 4");
		_rate = rate;
	}

	/// <summary>
	/// Moves to a media frame; the hop being served is dropped and the next one starts
	/// afresh from there.
	/// </summary>
	public void Reposition(long frame)
	{
		// Negative frames clamp to 0. Clearing _primed makes the next ProduceHop start with a
		// verbatim hop from here, and zeroing the hop counters discards output not yet read.
		_position = Math.Max(0, frame);
		_primed = false;
		_draining = false;
		_ended = false;
		_hopLength = _hopRead = 0;
	}

	/// <summary>
	/// Renders as much output as the queue allows – fewer than a full buffer when the
	/// queue runs short and <paramref name="inputFinished"/> is false – appending one
	/// segment per hop slice to <paramref name="map"/>, starting at output
	/// index <paramref name="outputIndex"/>.
	/// </summary>
	public int Render(PcmQueue queue, bool inputFinished, Span<float> output, List<MediaMapSegment> map, long outputIndex)
	{
		var written = 0;
		while (written < output.Length)
		{
			// A new hop is produced only once the current one is fully read. A false result
			// (waiting for input, or ended) stops the loop, so the return can be less than
			// output.Length.
			if (_hopRead >= _hopLength && !ProduceHop(queue, inputFinished)) break;
			var length = Math.Min(output.Length - written, _hopLength - _hopRead);
			_hop.AsSpan(_hopRead, length).CopyTo(output[written..]);
			// The media start advances by the samples already read from this hop, so a hop split
			// across two calls still maps continuously.
			map.Add(new(outputIndex + written, length, _hopMediaStart + _hopRead * _hopPerSample, _hopPerSample));
			_hopRead += length;
			written += length;
		}
		return written;
	}

	/// <summary>Refills <see cref="_hop"/>; false means waiting for input.</summary>
	private bool ProduceHop(PcmQueue queue, bool finished)
	{
		if (_ended) return false;
		var available = queue.End;
		var hop = _hopSize;

		if (PassThrough || _draining)
		{
			// The positions go stale while passing through (nothing needs them exactly),
			// but entering the stretch again wants a re-prime – the write side knows
			// nothing of how much was passed through meanwhile – and must target this
			// point: retargeting at _target would reread input already played.
			if (_primed)
			{
				// _previous + hop is where the last stretched hop's continuation starts, so
				// passing through resumes exactly after it.
				_position = _previous + hop;
				_primed = false;
			}
			var take = (int)Math.Min(hop, available - _position);
			if (take <= 0)
			{
				// An empty queue ends playback only when the input is finished. Otherwise the
				// caller renders again once more has arrived.
				if (finished) _ended = true;
				return false;
			}
			return Emit(queue, _position, take, out _position);
		}
		if (!_primed)
		{
			var take = (int)Math.Min(hop, available - _position);
			if (take < hop)
			{
				// Too short to correlate against: a signal ending, or input not in yet.
				if (!finished) return false;
				if (take <= 0) { _ended = true; return false; }
				_ended = true;
				return Emit(queue, _position, take, out _position);
			}
			// Priming emits one verbatim hop and seeds both the continuation point and the target
			// at its start. The discarded next position leaves _position untouched, because from
			// here the stretch tracks _previous and _target.
			_previous = _position;
			_target = _position;
			_primed = true;
			return Emit(queue, _position, hop, out _);
		}

		// Example: with hop 360 and rate 1.5, the target advances 540 input frames while 360
		// output samples are emitted.
		var targetNext = _target + hop * _rate;
		var center = (long)Math.Round(targetNext);
		var lo = Math.Max(queue.Start, center - _search);
		// If the queue start has already passed center + search, hi collapses to lo and the range
		// is a single candidate.
		var hi = Math.Max(lo, center + _search);
		var previousEnd = _previous + hop;
		// Both the last candidate's full window and the template after previousEnd must be queued.
		// For example, center 10000, search 360 and window 720 need frames up to 11080.
		var furthest = Math.Max(hi + _window, previousEnd + _window);
		if (furthest > available)
		{
			// Before the input ends, wait for the queue to reach furthest rather than search a
			// partial range.
			if (!finished) return false;
			// At the end: the remainder is passed through unmodified.
			_draining = true;
			// The recursive call takes the draining branch, which un-primes and resumes at
			// _previous + hop.
			return ProduceHop(queue, finished);
		}

		// The previous hop's continuation, read once and matched against every candidate position.
		queue.Copy(previousEnd, _template.AsSpan(0, _window));
		var winner = BestMatch(queue, lo, hi, center);
		// BestMatch filled _region starting at lo, so this is the winner's index within it.
		var offset = (int)(winner - lo);

		var template = _template.AsSpan(0, hop);
		var candidate = _region.AsSpan(offset, hop);
		// This is template·(1 − f) + candidate·f: the hop starts on the natural continuation and
		// ends on the candidate.
		for (var i = 0; i < hop; i++) _hop[i] = template[i] + (candidate[i] - template[i]) * _fadeIn[i];
		_hopLength = hop;
		_hopRead = 0;
		// The hop spans hop × rate media frames from _target + hop, which ends at targetNext +
		// hop, exactly where the next hop starts.
		_hopMediaStart = _target + hop;
		_hopPerSample = _rate;
		// The next template begins hop samples after the winner, right where this hop's candidate
		// portion ends.
		_previous = winner;
		_target = targetNext;
		return true;
	}

	private bool Emit(PcmQueue queue, long from, int count, out long next)
	{
		// The shown callers pass at most one hop, which always fits in _hop's window-length
		// buffer.
		if (_hop.Length < count) throw new InvalidOperationException("hop overflow");
		queue.Copy(from, _hop.AsSpan(0, count));
		_hopLength = count;
		_hopRead = 0;
		_hopMediaStart = from;
		_hopPerSample = 1; // read verbatim, so the output maps onto the input at rate 1
		next = from + count;
		return true;
	}

	/// <summary>
	/// The candidate read position whose window best matches the template, searched over
	/// <paramref name="lo"/>..<paramref name="hi"/> (both inside the queue) by normalised
	/// cross-correlation, coarse strides first and then every position around the winner.
	/// A silent template, or an empty range, gives the target itself.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveOptimization)] // on the render thread
	private long BestMatch(PcmQueue queue, long lo, long hi, long center)
	{
		var length = _window;
		// Every candidate differs only by how far forward the window starts, so the whole
		// window of input those starts cover is gathered once and every candidate is a
		// slice of it afterwards rather than its own queue walk. Sized from the actual
		// range, since a target near the end of the queue can leave it shy of a full
		// search radius each way.
		var gathered = (int)(hi - lo) + length;
		// Grows only if a range exceeds the preallocated size, so normally nothing is allocated on
		// the render thread.
		if (_region.Length < gathered) _region = new float[gathered];
		queue.Copy(lo, _region.AsSpan(0, gathered));
		var template = _template.AsSpan(0, length);
		double templateEnergy = Dot(template, template);
		var clamped = Math.Clamp(center, lo, hi);
		// With a near-silent template every score is noise, so the target is taken, clamped into
		// the range.
		if (templateEnergy < 1e-9 * length || lo == hi) return clamped;

		var winner = clamped;
		// The first candidate always beats negative infinity. The strict comparison in
		// CorrelateAndCompare keeps the earliest of tied candidates.
		var winning = double.NegativeInfinity;
		// Spaced strides first; the coarse winner then seeds the refinement around it.
		for (var candidate = lo; candidate <= hi; candidate += _coarseStep) CorrelateAndCompare(candidate, lo, template, ref winner, ref winning);
		if (_coarseStep > 1)
		{
			// Covers the positions between the winner's neighbouring strides, clipped to the
			// range. For example, step 4 and a coarse winner of 100 give 97..103.
			var from = Math.Max(lo, winner - _coarseStep + 1);
			var to = Math.Min(hi, winner + _coarseStep - 1);
			for (var candidate = from; candidate <= to; candidate++) CorrelateAndCompare(candidate, lo, template, ref winner, ref winning);
		}
		return winner;
	}

	/// <summary>Dot product, accumulated in <see cref="Vector{T}"/> lanes and finished with a
	/// scalar tail.</summary>
	[MethodImpl(MethodImplOptions.AggressiveOptimization)]
	private static float Dot(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
	{
		var accumulator = Vector<float>.Zero;
		var vectors = a.Length / Vector<float>.Count;
		// The cast yields only whole vectors, length / Count of them, and the scalar loop adds the
		// leftovers. b must be at least as long as a.
		var left = MemoryMarshal.Cast<float, Vector<float>>(a);
		var right = MemoryMarshal.Cast<float, Vector<float>>(b);
		for (var i = 0; i < vectors; i++) accumulator += left[i] * right[i];
		var total = Vector.Sum(accumulator);
		for (var i = vectors * Vector<float>.Count; i < a.Length; i++) total += a[i] * b[i];
		return total;
	}

	private void CorrelateAndCompare(long candidate, long lo, ReadOnlySpan<float> template, ref long winner, ref double winning)
	{
		var segment = _region.AsSpan((int)(candidate - lo), template.Length);
		// Normalised cross-correlation; the epsilon keeps a silent candidate from
		// dividing by zero.
		var correlation = Dot(template, segment);
		var energy = Dot(segment, segment);
		// Only the candidate's energy divides the score. The template's energy is the same for
		// every candidate, so it would not change the ranking.
		var score = correlation / Math.Sqrt(energy + 1e-9 * template.Length);
		if (score > winning) { winning = score; winner = candidate; }
	}
}

/// <summary>One contiguous run of the synthesised audio that plays one media source.</summary>
public readonly record struct MediaMapSegment(long OutputStart, int Length, double MediaStart, double MediaPerSample)
{
	public long OutputEnd => OutputStart + Length;

	public double MediaEnd => MediaStart + Length * MediaPerSample;

	/// <summary>Media position of an output index.</summary>
	public double MediaAt(long output) => MediaStart + Math.Clamp(output - OutputStart, 0, Length) * MediaPerSample;
}
