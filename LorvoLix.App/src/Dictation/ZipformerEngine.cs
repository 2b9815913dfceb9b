/*
 * Runs the light dictation model, a streaming zipformer transducer exported to ONNX (encoder,
 * decoder and joiner, with tokens.txt naming the output symbols), through ONNX Runtime. Samples are
 * turned into 80-bin log-mel filterbank frames as Kaldi computes them (25 ms windows every 10 ms,
 * Povey window, no edge snipping), and every full chunk of frames goes through the encoder with
 * the states the previous chunk left; the encoder's T and decode_chunk_len metadata give the
 * chunk and its step. Each encoder frame is decoded greedily: the joiner's best symbol, unless it
 * is the blank, is kept and fed back through the decoder. Finish pads the end with silence so the
 * last words reach the encoder, and spells out the symbols, "▁" starting a word.
 */
using LorvoLix.Core.Dictation;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace LorvoLix.App.Dictation;

/// <summary>The streaming zipformer on the device: the light dictation tier, and the speech check.</summary>
internal sealed class ZipformerEngine : IDictationEngine
{
    /// <summary>The blank symbol's id; the transducer emits it when a frame adds nothing.</summary>
    private const int Blank = 0;

    /// <summary>Silence added after the last sample, so the encoder's look-ahead sees the last words.</summary>
    private static readonly int TailPadding = DictationAudio.SampleRate * 66 / 100;

    private readonly InferenceSession _encoder;
    private readonly InferenceSession _decoder;
    private readonly InferenceSession _joiner;
    private readonly string[] _tokens;
    private readonly string[] _encoderInputs, _encoderOutputs, _decoderInputs, _decoderOutputs, _joinerInputs, _joinerOutputs;
    private readonly RunOptions _run = new();
    /// <summary>Feature frames the encoder takes at once, and how far it steps between chunks.</summary>
    private readonly int _chunk, _shift;
    private readonly Fbank _fbank;
    /// <summary>The zeroed states the first chunk starts from; owned here.</summary>
    private readonly List<OrtValue> _initialStates = new();
    /// <summary>The encoder's states for the next chunk, in its input order after the features.</summary>
    private readonly OrtValue[] _states;
    /// <summary>The run whose outputs hold the current states; disposed once the next run replaces them.</summary>
    private IDisposableReadOnlyCollection<OrtValue>? _lastEncoderRun;
    /// <summary>The symbols the decoder was last given: the newest last, earlier slots -1 at the start.</summary>
    private readonly long[] _context;
    private float[] _decoderOut;
    private readonly List<int> _symbols = new();
    /// <summary>The first feature frame of the next chunk.</summary>
    private int _offset;

    /// <param name="folder">The folder with encoder.onnx, decoder.onnx, joiner.onnx and tokens.txt.</param>
    /// <exception cref="DictationEngineException">The model would not open (LoadFailed).</exception>
    public ZipformerEngine(string folder)
    {
        var opened = new List<InferenceSession>();
        try
        {
            using var options = new SessionOptions
            {
                InterOpNumThreads = 1,
                IntraOpNumThreads = Math.Clamp(Environment.ProcessorCount / 2, 1, 4),
            };
            InferenceSession Open(string file)
            {
                var session = new InferenceSession(Path.Combine(folder, file), options);
                opened.Add(session);
                return session;
            }
            _encoder = Open("encoder.onnx");
            _decoder = Open("decoder.onnx");
            _joiner = Open("joiner.onnx");
            _tokens = ReadTokens(Path.Combine(folder, "tokens.txt"));

            var meta = _encoder.ModelMetadata.CustomMetadataMap;
            if (!meta.TryGetValue("T", out var chunk) || !meta.TryGetValue("decode_chunk_len", out var shift))
                throw new DictationEngineException(loadFailed: true, "the encoder is not a streaming zipformer");
            _chunk = int.Parse(chunk, System.Globalization.CultureInfo.InvariantCulture);
            _shift = int.Parse(shift, System.Globalization.CultureInfo.InvariantCulture);
            var contextSize = _decoder.ModelMetadata.CustomMetadataMap.TryGetValue("context_size", out var context)
                ? int.Parse(context, System.Globalization.CultureInfo.InvariantCulture) : 2;

            _encoderInputs = _encoder.InputNames.ToArray();
            _encoderOutputs = _encoder.OutputNames.ToArray();
            _decoderInputs = _decoder.InputNames.ToArray();
            _decoderOutputs = _decoder.OutputNames.ToArray();
            _joinerInputs = _joiner.InputNames.ToArray();
            _joinerOutputs = _joiner.OutputNames.ToArray();

            var bins = _encoder.InputMetadata[_encoderInputs[0]].Dimensions is { Length: 3 } x && x[2] > 0 ? x[2] : 80;
            _fbank = new Fbank(bins);
            _states = _encoderInputs.Skip(1).Select(name => ZeroState(_encoder.InputMetadata[name])).ToArray();

            _context = Enumerable.Repeat(-1L, contextSize).ToArray();
            _context[^1] = Blank;
            _decoderOut = Decode();
        }
        catch (Exception ex)
        {
            foreach (var state in _initialStates) state.Dispose();
            foreach (var session in opened) session.Dispose();
            _run.Dispose();
            throw ex as DictationEngineException ?? new DictationEngineException(loadFailed: true, ex.Message, ex);
        }
    }

    public void Feed(ReadOnlySpan<float> samples)
    {
        _fbank.Accept(samples);
        RunReadyChunks();
    }

    public string Finish()
    {
        _fbank.Accept(new float[TailPadding]);
        _fbank.InputFinished();
        RunReadyChunks();
        var text = new System.Text.StringBuilder();
        foreach (var symbol in _symbols)
        {
            var token = symbol < _tokens.Length ? _tokens[symbol] : null;
            // Markers such as <unk> or <sos/eos> are not text.
            if (string.IsNullOrEmpty(token) || token.StartsWith('<') && token.EndsWith('>')) continue;
            text.Append(token.Replace('▁', ' '));
        }
        return text.ToString().Trim();
    }

    /// <summary>
    /// Whether the light model hears any words in <paramref name="samples"/>: the second hearing
    /// of a short answer. A model that cannot be loaded for it keeps the answer.
    /// </summary>
    public static bool HearsWords(ReadOnlySpan<float> samples, string folder)
    {
        try
        {
            using var engine = new ZipformerEngine(folder);
            engine.Feed(samples);
            return engine.Finish().Any(char.IsLetterOrDigit);
        }
        catch (DictationEngineException ex)
        {
            Diagnostics.Log($"[dictation] the speech check could not load the zipformer: {ex.Message}");
            return true;
        }
    }

    /// <summary>Sends every full chunk of frames through the encoder and decodes what it gives.</summary>
    private void RunReadyChunks()
    {
        var frames = _fbank.Frames;
        while (frames.Count - _offset >= _chunk)
        {
            var bins = _fbank.Bins;
            var x = new float[_chunk * bins];
            for (var t = 0; t < _chunk; t++) frames[_offset + t].CopyTo(x, t * bins);
            _offset += _shift;

            using var features = OrtValue.CreateTensorValueFromMemory(x, new long[] { 1, _chunk, bins });
            var inputs = new OrtValue[_states.Length + 1];
            inputs[0] = features;
            _states.CopyTo(inputs, 1);
            var outputs = _encoder.Run(_run, _encoderInputs, inputs, _encoderOutputs);

            var shape = outputs[0].GetTensorTypeAndShape().Shape;
            var width = (int)shape[^1];
            var encoded = outputs[0].GetTensorDataAsSpan<float>();
            for (var t = 0; t + width <= encoded.Length; t += width) Step(encoded.Slice(t, width));

            // The states move to this run's outputs; the run that held the old ones can go.
            for (var i = 0; i < _states.Length; i++) _states[i] = outputs[i + 1];
            _lastEncoderRun?.Dispose();
            _lastEncoderRun = outputs;
        }
    }

    /// <summary>One encoder frame, decoded greedily: at most one symbol.</summary>
    private void Step(ReadOnlySpan<float> frame)
    {
        var encoderFrame = frame.ToArray();
        using var encoderValue = OrtValue.CreateTensorValueFromMemory(encoderFrame, new long[] { 1, encoderFrame.Length });
        using var decoderValue = OrtValue.CreateTensorValueFromMemory(_decoderOut, new long[] { 1, _decoderOut.Length });
        var inputs = _joinerInputs.Select(name => name.Contains("decoder") ? decoderValue : encoderValue).ToArray();
        using var joined = _joiner.Run(_run, _joinerInputs, inputs, _joinerOutputs);
        var logits = joined[0].GetTensorDataAsSpan<float>();
        var best = 0;
        for (var i = 1; i < logits.Length; i++)
            if (logits[i] > logits[best]) best = i;
        if (best == Blank) return;

        _symbols.Add(best);
        Array.Copy(_context, 1, _context, 0, _context.Length - 1);
        _context[^1] = best;
        _decoderOut = Decode();
    }

    /// <summary>The decoder's output for the current context.</summary>
    private float[] Decode()
    {
        using var context = OrtValue.CreateTensorValueFromMemory(_context, new long[] { 1, _context.Length });
        using var decoded = _decoder.Run(_run, _decoderInputs, new[] { context }, _decoderOutputs);
        return decoded[0].GetTensorDataAsSpan<float>().ToArray();
    }

    /// <summary>A zeroed state of the shape the encoder declares, one batch wide.</summary>
    private OrtValue ZeroState(NodeMetadata input)
    {
        var shape = input.Dimensions.Select(d => d > 0 ? (long)d : 1L).ToArray();
        var size = (int)shape.Aggregate(1L, (a, b) => a * b);
        OrtValue state = input.ElementDataType switch
        {
            TensorElementType.Float => OrtValue.CreateTensorValueFromMemory(new float[size], shape),
            TensorElementType.Int64 => OrtValue.CreateTensorValueFromMemory(new long[size], shape),
            TensorElementType.Int32 => OrtValue.CreateTensorValueFromMemory(new int[size], shape),
            var other => throw new DictationEngineException(loadFailed: true, $"an encoder state of type {other}"),
        };
        _initialStates.Add(state);
        return state;
    }

    /// <summary>tokens.txt: one "symbol id" a line.</summary>
    private static string[] ReadTokens(string path)
    {
        var pairs = File.ReadLines(path)
            .Select(line => line.TrimEnd())
            .Where(line => line.LastIndexOf(' ') > 0)
            .Select(line => (Symbol: line[..line.LastIndexOf(' ')],
                Id: int.Parse(line[(line.LastIndexOf(' ') + 1)..], System.Globalization.CultureInfo.InvariantCulture)))
            .ToList();
        var tokens = new string[pairs.Count == 0 ? 0 : pairs.Max(p => p.Id) + 1];
        foreach (var (symbol, id) in pairs) tokens[id] = symbol;
        return tokens;
    }

    public void Dispose()
    {
        _lastEncoderRun?.Dispose();
        foreach (var state in _initialStates) state.Dispose();
        _encoder.Dispose();
        _decoder.Dispose();
        _joiner.Dispose();
        _run.Dispose();
    }

    /// <summary>
    /// Kaldi's log-mel filterbank at 16 kHz, computed as samples arrive: the samples are scaled to
    /// 16-bit range, each 25 ms window is taken every 10 ms (its ends mirrored at the edges of the
    /// recording), its mean removed, pre-emphasised by 0.97 and shaped by the Povey window, and the
    /// power spectrum of its 512-point transform is summed into triangular mel bins from 20 Hz to
    /// 7600 Hz and logged.
    /// </summary>
    private sealed class Fbank
    {
        private const int FrameLength = 400, FrameShift = 160, FftSize = 512;
        private const double Preemphasis = 0.97, LowHz = 20, HighHz = DictationAudio.SampleRate / 2 - 400;
        /// <summary>The least energy a bin is logged at: the single-precision epsilon, as Kaldi floors it.</summary>
        private const double EnergyFloor = 1.1920928955078125e-07;
        private readonly List<float> _wave = new();
        private readonly double[] _window = new double[FrameLength];
        /// <summary>Per mel bin, the first spectrum bin it covers and the weights from there.</summary>
        private readonly (int Start, double[] Weights)[] _mel;
        private bool _finished;

        public Fbank(int bins)
        {
            Bins = bins;
            for (var i = 0; i < FrameLength; i++)
                _window[i] = Math.Pow(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (FrameLength - 1)), 0.85);

            static double Mel(double hz) => 1127.0 * Math.Log(1 + hz / 700.0);
            var low = Mel(LowHz);
            var delta = (Mel(HighHz) - low) / (bins + 1);
            const double binWidth = (double)DictationAudio.SampleRate / FftSize;
            _mel = new (int, double[])[bins];
            for (var b = 0; b < bins; b++)
            {
                double left = low + b * delta, centre = left + delta, right = centre + delta;
                var weights = new double[FftSize / 2];
                int first = -1, last = -1;
                for (var i = 0; i < FftSize / 2; i++)
                {
                    var mel = Mel(binWidth * i);
                    if (mel <= left || mel >= right) continue;
                    weights[i] = mel <= centre ? (mel - left) / (centre - left) : (right - mel) / (right - centre);
                    if (first < 0) first = i;
                    last = i;
                }
                _mel[b] = first < 0 ? (0, Array.Empty<double>()) : (first, weights[first..(last + 1)]);
            }
        }

        public int Bins { get; }

        /// <summary>The frames computed so far, Bins values each.</summary>
        public List<float[]> Frames { get; } = new();

        public void Accept(ReadOnlySpan<float> samples)
        {
            foreach (var sample in samples) _wave.Add(sample * 32768f);
            Compute();
        }

        /// <summary>No more samples: the last frames are computed with their ends mirrored.</summary>
        public void InputFinished()
        {
            _finished = true;
            Compute();
        }

        private static int FirstSample(int frame) => frame * FrameShift + FrameShift / 2 - FrameLength / 2;

        private void Compute()
        {
            var count = _wave.Count;
            var ready = (count + FrameShift / 2) / FrameShift;
            // Until the end is known, a frame waits for its last sample to arrive.
            if (!_finished)
                while (ready > 0 && FirstSample(ready - 1) + FrameLength > count) ready--;
            for (var frame = Frames.Count; frame < ready; frame++) Frames.Add(Frame(FirstSample(frame), count));
        }

        private float[] Frame(int start, int count)
        {
            var re = new double[FftSize];
            var im = new double[FftSize];
            for (var s = 0; s < FrameLength; s++)
            {
                var at = start + s;
                while (at < 0 || at >= count) at = at < 0 ? -at - 1 : 2 * count - 1 - at;
                re[s] = _wave[at];
            }
            var mean = 0.0;
            for (var s = 0; s < FrameLength; s++) mean += re[s];
            mean /= FrameLength;
            for (var s = 0; s < FrameLength; s++) re[s] -= mean;
            for (var s = FrameLength - 1; s > 0; s--) re[s] -= Preemphasis * re[s - 1];
            re[0] -= Preemphasis * re[0];
            for (var s = 0; s < FrameLength; s++) re[s] *= _window[s];

            Fft(re, im);
            var frame = new float[Bins];
            for (var b = 0; b < Bins; b++)
            {
                var (first, weights) = _mel[b];
                var energy = 0.0;
                for (var i = 0; i < weights.Length; i++)
                {
                    var k = first + i;
                    energy += weights[i] * (re[k] * re[k] + im[k] * im[k]);
                }
                frame[b] = (float)Math.Log(Math.Max(energy, EnergyFloor));
            }
            return frame;
        }

        /// <summary>An in-place radix-2 transform.</summary>
        private static void Fft(double[] re, double[] im)
        {
            var n = re.Length;
            for (int i = 1, j = 0; i < n; i++)
            {
                var bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1) j ^= bit;
                j ^= bit;
                if (i < j)
                {
                    (re[i], re[j]) = (re[j], re[i]);
                    (im[i], im[j]) = (im[j], im[i]);
                }
            }
            for (var length = 2; length <= n; length <<= 1)
            {
                var angle = -2 * Math.PI / length;
                double wRe = Math.Cos(angle), wIm = Math.Sin(angle);
                for (var i = 0; i < n; i += length)
                {
                    double curRe = 1, curIm = 0;
                    for (var k = 0; k < length / 2; k++)
                    {
                        int a = i + k, b = i + k + length / 2;
                        var tRe = re[b] * curRe - im[b] * curIm;
                        var tIm = re[b] * curIm + im[b] * curRe;
                        re[b] = re[a] - tRe;
                        im[b] = im[a] - tIm;
                        re[a] += tRe;
                        im[a] += tIm;
                        (curRe, curIm) = (curRe * wRe - curIm * wIm, curRe * wIm + curIm * wRe);
                    }
                }
            }
        }
    }
}
