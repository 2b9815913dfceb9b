/*
 * Turns one sentence's phoneme string into audio samples with four ONNX graphs, loaded once
 * together with normaliser statistics, unguided conditioning and voice style tensors. Synthesize
 * validates the request, takes the lock and ties cancellation to the runtime's RunOptions, then
 * hands over to Infer. Infer tokenises the phonemes and predicts a length in seconds. It encodes
 * the text, refines a noise latent with a guided and an unguided estimator pass per step, unfolds
 * it for the vocoder, then trims and peak-limits the waveform. Every native object is registered
 * through Own so that a failed load or Dispose releases it in reverse order.
 */
using Microsoft.ML.OnnxRuntime;

namespace LorvoLix.Core.Tts.Local.Synthesis;

/// <summary>
/// The LightBlue acoustic model: phonemes and a voice go in, audio samples come out.
///
/// The pipeline is four ONNX graphs laid end to end: predict how long the sentence
/// is, encode it, refine a block of noise once per step, and turn the refined block into
/// sound. The unguided branch's conditioning and the normaliser statistics come out of the
/// distribution's npz files rather than out of the graphs.
///
/// One instance serves every voice it loaded. It runs one sentence at a time, and a
/// cancelled token stops the graph that is running.
/// </summary>
public sealed class LightBlueAcousticModel : ILocalAcousticModel
{
    /// <summary>Exactly what a copy of the model directory must hold before it opens.</summary>
    public static IReadOnlyList<string> RequiredFiles { get; } =
    [
        "duration_predictor_style.onnx", "text_encoder.onnx", "vector_estimator.onnx",
        "vocoder.onnx", "vocab.json", "stats.npz", "uncond.npz",
    ];

    // The graph signatures.
    private static readonly string[] DurationInputs = ["text_ids", "style_dp", "text_mask"];
    /// <summary>
    /// Each name array is used both to feed a graph and to check its declared inputs in
    /// CheckSignatures, so a renamed input must change here only.
    /// </summary>
    private static readonly string[] DurationOutputs = ["duration"];
    private static readonly string[] EncoderInputs = ["text_ids", "style_ttl", "text_mask"];
    private static readonly string[] EncoderOutputs = ["text_emb"];
    private static readonly string[] EstimatorInputs =
        ["noisy_latent", "text_emb", "style_ttl", "latent_mask", "text_mask", "current_step", "total_step"];
    private static readonly string[] EstimatorOutputs = ["denoised_latent"];
    private static readonly string[] VocoderInputs = ["latent"];
    private static readonly string[] VocoderOutputs = ["waveform"];

    /// <summary>
    /// Steps is checked to be at least 1 before anything else is read.
    /// </summary>
    private readonly LightBlueModelOptions _options;
    private readonly IPhonemeTokenizer _tokenizer;
    private readonly IGaussianSource _noise;
    private readonly SessionOptions _sessionOptions;
    private readonly InferenceSession _durationPredictor;
    private readonly InferenceSession _textEncoder;
    private readonly InferenceSession _vectorEstimator;
    private readonly InferenceSession _vocoder;
    /// <summary>
    /// Keyed by voice file name with ordinal comparison, so ids differing only in case are separate
    /// voices.
    /// </summary>
    private readonly Dictionary<string, LoadedVoice> _voices;
    /// <summary>
    /// Both hold exactly 144 values, one per latent channel, as Required enforces when they are
    /// read.
    /// </summary>
    private readonly float[] _mean, _std;
    private readonly float _normalizerScale;
    private readonly OrtValue _nullText, _nullStyle, _nullTextMask;
    private bool _disposed;
    /// <summary>
    /// Everything native the model created, in creation order; DisposeOwned walks it backwards.
    /// </summary>
    private readonly List<IDisposable> _owned = [];
    /// <summary>
    /// Serialises synthesis with disposal, so one sentence runs at a time and Dispose waits for a
    /// running sentence to finish.
    /// </summary>
    private readonly Lock _gate = new();

    /// <param name="modelsDirectory">
    /// The model folder: the seven files <see cref="RequiredFiles"/> names and a voices/
    /// folder of .json style files. Everything is read once, here; nothing afterwards
    /// depends on the folder still being there.
    /// </param>
    /// <param name="options">Step count, guidance and thread count.</param>
    /// <param name="tokenizer">The phoneme-to-id mapping; the distribution's vocab.json by default.</param>
    public LightBlueAcousticModel(string modelsDirectory, LightBlueModelOptions? options = null,
                                  IPhonemeTokenizer? tokenizer = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modelsDirectory);
        _options = options ?? new LightBlueModelOptions();
        if (_options.Steps < 1) throw new ArgumentOutOfRangeException(nameof(options), "Steps must be at least 1.");
        _noise = _options.Noise ?? new BoxMullerGaussian();
        // This runs outside the try, so its missing-file errors keep the model_missing code
        // instead of being rewrapped.
        CheckFilesPresent(modelsDirectory);
        try
        {
            _tokenizer = tokenizer ?? LightBlueTokenizer.FromFile(Path.Combine(modelsDirectory, "vocab.json"));
            (_mean, _std, _normalizerScale) = ReadStats(Path.Combine(modelsDirectory, "stats.npz"));
            var (uncondText, uncondStyle) = ReadUnconditional(Path.Combine(modelsDirectory, "uncond.npz"));
            _nullText = Own(uncondText);
            _nullStyle = Own(uncondStyle);
            _nullTextMask = Own(OrtValue.CreateTensorValueFromMemory(new[] { 1f }, new long[] { 1, 1, 1 }));
            _voices = LoadVoices(Path.Combine(modelsDirectory, "voices"));
            var offered = new List<LocalVoiceStyle>();
            offered.AddRange(_voices.Values.Select(v => v.Style).OrderBy(v => v.Id, StringComparer.Ordinal));
            Voices = offered.AsReadOnly();
            // The session options must exist before OpenGraph, which reads this field; registering
            // them before the sessions means the sessions are disposed first.
            _sessionOptions = Own(CreateSessionOptions(_options.EffectiveThreads));
            _durationPredictor = Own(OpenGraph(modelsDirectory, "duration_predictor_style.onnx"));
            _textEncoder = Own(OpenGraph(modelsDirectory, "text_encoder.onnx"));
            _vectorEstimator = Own(OpenGraph(modelsDirectory, "vector_estimator.onnx"));
            _vocoder = Own(OpenGraph(modelsDirectory, "vocoder.onnx"));
            // Runs only after all four graphs are open, because it reads their input metadata.
            CheckSignatures();
        }
        catch (Exception ex)
        {
            // Releases whatever was created before the failure, since no instance is returned for
            // the caller to dispose.
            DisposeOwned();
            // Codes set earlier pass through unchanged. Data and IO errors mean a damaged model,
            // and access errors mean an unreadable one. Anything else, including a runtime error
            // IsCorruptGraph did not match, becomes load_failed.
            throw ex is LocalVoiceUnavailableException
                ? ex
                : ex is InvalidDataException or IOException
                    ? new LocalVoiceUnavailableException("model_corrupt", "The local voice model is damaged: " + ex.Message, ex)
                    : ex is UnauthorizedAccessException
                        ? new LocalVoiceUnavailableException("load_failed", "The local voice model cannot be read: " + ex.Message, ex)
                        : new LocalVoiceUnavailableException("load_failed", "The local voice model would not load: " + ex.Message, ex);
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<LocalVoiceStyle> Voices { get; }

    /// <inheritdoc />
    public int IntraOpThreads => _options.EffectiveThreads;

    /// <summary>
    /// Receives the diagnostic picture of every inference from here on; null leaves runs
    /// unwatched. The value is read once as each inference begins, so a change affects only
    /// the inferences that begin after it.
    /// </summary>
    internal LightBlueTrace? Trace { get; set; }

    /// <inheritdoc />
    public float[] Synthesize(LocalSentence sentence, string voiceId, float speed,
                              CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sentence);
        ArgumentNullException.ThrowIfNull(voiceId);
        if (!float.IsFinite(speed) || speed <= 0f)
            throw new ArgumentOutOfRangeException(nameof(speed), speed, "Speed must be a positive number.");
        // Cheap checks come first, so a bad request fails without waiting for the lock.
        ct.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_voices.TryGetValue(voiceId, out LoadedVoice? voice))
            throw new LocalVoiceUnavailableException("voice_missing", $"The local voice model has no voice '{voiceId}'.");
        // A sentence with nothing but language tags yields an empty array and never touches the
        // graphs.
        if (string.IsNullOrWhiteSpace(LightBlueTokenizer.StripLanguageTags(sentence.Phonemes)))
            return [];
        using var gate = _gate.EnterScope();
        // Checked again under the lock, because Dispose may have completed while this call waited.
        ObjectDisposedException.ThrowIf(_disposed, this);
        using var run = new RunOptions();
        // Cancelling sets Terminate on the run options, which aborts the graph in progress. The
        // registration is declared after run, so it is disposed first and a late cancel cannot
        // touch disposed options.
        using var stop = ct.Register(static state => ((RunOptions)state!).Terminate = true, run);
        try
        {
            return Infer(sentence.Phonemes, voice, speed, run, ct);
        }
        catch (OnnxRuntimeException ex) when (ct.IsCancellationRequested)
        {
            throw new OperationCanceledException("The sentence was cancelled.", ex, ct);
        }
        catch (OnnxRuntimeException ex)
        {
            throw new LocalVoiceUnavailableException("synthesis_failed", "The local voice failed mid-sentence: " + ex.Message, ex);
        }
    }

    private float[] Infer(string phonemes, LoadedVoice voice, float speed, RunOptions run, CancellationToken ct)
    {
        // Read once, so a trace swapped mid-sentence does not split one inference across two
        // traces.
        LightBlueTrace? trace = Trace;
        long[] ids = _tokenizer.Encode(phonemes);
        int n = ids.Length;
        // One unpadded sentence, so every token is real and the mask is all ones.
        float[] mask = new float[n]; Array.Fill(mask, 1f);

        using var idsTensor = OrtValue.CreateTensorValueFromMemory(ids, new long[] { 1, n });
        using var maskTensor = OrtValue.CreateTensorValueFromMemory(mask, new long[] { 1, 1, n });

        float duration;
        using (var durationValues = _durationPredictor.Run(run, DurationInputs,
            [idsTensor, voice.Dp, maskTensor], DurationOutputs))
            duration = durationValues[0].GetTensorDataAsSpan<float>()[0];

        // A boost of 0.25 is passed when IsMixedLanguage reports true, otherwise none.
        float boost = LightBlueMath.IsMixedLanguage(phonemes) ? 0.25f : 0f;
        float seconds = LightBlueMath.Duration(duration, n, boost, speed);
        // Checks between graphs let a cancel that arrives while no graph is running stop the
        // sentence early.
        ct.ThrowIfCancellationRequested();

        using var encoded = _textEncoder.Run(run, EncoderInputs, [idsTensor, voice.Ttl, maskTensor], EncoderOutputs);
        OrtValue textEmbedding = encoded[0];
        ct.ThrowIfCancellationRequested();

        int length = LightBlueMath.LatentFrames(seconds);
        int masked = LightBlueMath.MaskedFrames(seconds, length);
        trace?.Begin(ids, duration, seconds, length);
        // Noise is laid out channel-major, index channel × length + frame, for the [1, 144,
        // length] latent.
        float[] noise = Sample(length, masked, out float[] latentMask);

        // The tensors below are created over these arrays, so writing the arrays changes what the
        // graphs see and reading them gives what the graphs wrote.
        float[] condOut = new float[noise.Length], uncondOut = new float[noise.Length];
        float[] stepIndex = new float[1], stepCount = [_options.Steps];
        long[] latentShape = [1, 144, length];
        using OrtValue noisy = OrtValue.CreateTensorValueFromMemory(noise, latentShape);
        using OrtValue condTensor = OrtValue.CreateTensorValueFromMemory(condOut, latentShape);
        using OrtValue uncondTensor = OrtValue.CreateTensorValueFromMemory(uncondOut, latentShape);
        using OrtValue maskOfSilence = OrtValue.CreateTensorValueFromMemory(latentMask, [1, 1, length]);
        using OrtValue stepIndexTensor = OrtValue.CreateTensorValueFromMemory(stepIndex, [1]);
        using OrtValue stepCountTensor = OrtValue.CreateTensorValueFromMemory(stepCount, [1]);

        OrtValue[] withVoice = [noisy, textEmbedding, voice.Ttl, maskOfSilence, maskTensor, stepIndexTensor, stepCountTensor];
        // Both branches share the noisy latent, silence mask and step tensors, so one update
        // serves both passes.
        OrtValue[] withoutVoice = [noisy, _nullText, _nullStyle, maskOfSilence, _nullTextMask, stepIndexTensor, stepCountTensor];
        OrtValue[] condOutput = [condTensor], uncondOutput = [uncondTensor];

        for (int step = 0; step < _options.Steps; step++)
        {
            // Setting stepIndex[0] updates stepIndexTensor in place for both passes of this step.
            stepIndex[0] = step;
            // Outputs go into the preallocated condOut and uncondOut through condTensor and
            // uncondTensor, so no per-step allocation happens.
            _vectorEstimator.Run(run, EstimatorInputs, withVoice, EstimatorOutputs, condOutput);
            ct.ThrowIfCancellationRequested();
            _vectorEstimator.Run(run, EstimatorInputs, withoutVoice, EstimatorOutputs, uncondOutput);
            ct.ThrowIfCancellationRequested();
            // Guide rewrites noise from the two predictions using CfgScale, and the noisy tensor
            // shares that array, so the next step starts from the result.
            LightBlueMath.Guide(noise, condOut, uncondOut, _options.CfgScale);
            // A copy is stored, because noise keeps changing on later steps.
            trace?.Steps.Add(noise.ToArray());
        }

        // 144 channels equal 24 × 6, so the vocoder latent has as many values as the estimator
        // latent; for length 100 that is 14,400 values, shaped [1, 24, 600].
        float[] normalised = new float[24 * length * 6];
        LightBlueMath.DenormaliseAndUnfold(noise, length, _mean, _std, _normalizerScale, normalised);
        using var latentTensor = OrtValue.CreateTensorValueFromMemory(normalised, [1, 24, length * 6]);
        using var audio = _vocoder.Run(run, VocoderInputs, [latentTensor], VocoderOutputs);
        ReadOnlySpan<float> samples = audio[0].GetTensorDataAsSpan<float>();
        // Trim picks the kept range of the waveform from its length alone, and the copy below
        // detaches the samples from the runtime's output before it is disposed.
        Range keep = LightBlueMath.Trim(samples.Length);
        float[] result = samples[keep].ToArray();
        // The samples are peak-limited against a ceiling of 0.95.
        LightBlueMath.LimitPeak(result, 0.95f);
        return result;
    }

    /// <summary>
    /// The standard-normal material the sampler starts from, in the shape of the prediction,
    /// with every frame from <paramref name="masked"/> on cleared to zero in each channel.
    /// <paramref name="latentMask"/> is one over the first <paramref name="masked"/> frames
    /// and zero after.
    /// </summary>
    private float[] Sample(int frames, int masked, out float[] latentMask)
    {
        // For frames = 10 and masked = 7, each channel gets ten Gaussian values, of which frames 7
        // to 9 are then cleared, and latentMask becomes seven ones followed by three zeros.
        float[] noise = new float[144 * frames];
        _noise.Fill(noise);
        latentMask = new float[frames];
        latentMask.AsSpan(0, masked).Fill(1f);
        // When masked equals frames, no frame is silent and nothing is cleared.
        if (masked < frames)
            for (int channel = 0; channel < 144; channel++)
                noise.AsSpan(channel * frames + masked, frames - masked).Clear();
        return noise;
    }

    private static void CheckFilesPresent(string directory)
    {
        if (!Directory.Exists(directory))
            throw new LocalVoiceUnavailableException("model_missing", $"The local voice model folder does not exist: {directory}");
        var absent = RequiredFiles.Where(f => !File.Exists(Path.Combine(directory, f))).ToList();
        // The voices folder is reported alongside the files, so a single error lists everything
        // that is absent.
        if (!Directory.Exists(Path.Combine(directory, "voices"))) absent.Add("voices/");
        if (absent.Count > 0)
            throw new LocalVoiceUnavailableException("model_missing", "The local voice model is incomplete; missing " + string.Join(", ", absent) + ".");
    }

    private static (float[] Mean, float[] Std, float Scale) ReadStats(string path)
    {
        var arrays = NpyReader.ReadNpz(path);
        float[] mean = Required(arrays, "mean", "stats.npz", 144).Floats, std = Required(arrays, "std", "stats.npz", 144).Floats;
        // A missing or empty normalizer_scale falls back to 1, and a stored zero is also replaced
        // by 1.
        float scale = arrays.TryGetValue("normalizer_scale", out NpyArray? s) && s.Length > 0 ? s.Floats[0] : 1f;
        return (mean, std, scale == 0f ? 1f : scale);
    }

    // uncond.npz holds the conditioning the unguided branch runs on: u_text [1, 256, 1]
    // and u_ref [1, N, 256], whose length N is taken as it is.
    private static (OrtValue Text, OrtValue Ref) ReadUnconditional(string path)
    {
        var arrays = NpyReader.ReadNpz(path);
        // u_text must hold exactly 256 values. u_ref gets no count here, because its length N is
        // free and only its shape is checked below.
        NpyArray text = Required(arrays, "u_text", "uncond.npz", 256), reference = Required(arrays, "u_ref", "uncond.npz");
        if (text.Shape is not [1, 256, 1]) throw new InvalidDataException("uncond.npz: u_text must be [1, 256, 1].");
        // The pattern both requires the shape and binds N, which is then used to build the [1, N,
        // 256] tensor.
        if (reference.Shape is not [1, var frames, 256] || frames < 1)
            throw new InvalidDataException($"uncond.npz: u_ref must be [1, N, {256}].");
        return (OrtValue.CreateTensorValueFromMemory(text.Floats, [1, 256, 1]),
                OrtValue.CreateTensorValueFromMemory(reference.Floats, [1, frames, 256]));
    }

    private static NpyArray Required(IReadOnlyDictionary<string, NpyArray> arrays, string name, string file, int? length = null)
    {
        if (!arrays.TryGetValue(name, out NpyArray? array))
            throw new InvalidDataException($"{file} has no '{name}'.");
        // A null length skips the count check.
        if (length is { } n && array.Length != n)
            throw new InvalidDataException($"{file}: '{name}' has {array.Length} values, not {n}.");
        return array;
    }

    private Dictionary<string, LoadedVoice> LoadVoices(string directory)
    {
        Dictionary<string, LoadedVoice> voices = new(StringComparer.Ordinal);
        foreach (string json in Directory.EnumerateFiles(directory, "*.json"))
        {
            string id = Path.GetFileNameWithoutExtension(json);
            // A voice absent from Cleared is skipped unless IncludeUnclearedVoices is set; if it
            // is kept, its gender comes from GuessIsMale instead.
            bool cleared = LightBlueVoiceRights.Cleared.TryGetValue(id, out bool male);
            if (!cleared && !_options.IncludeUnclearedVoices) continue;
            LightBlueVoiceFile file = LightBlueVoiceFile.Read(json);
            var style = new LocalVoiceStyle(id, cleared ? male : LightBlueVoiceRights.GuessIsMale(id));
            // Both style tensors are owned by the model and stay alive until Dispose, because
            // every sentence reuses them.
            voices[id] = new LoadedVoice(style,
                Own(OrtValue.CreateTensorValueFromMemory(file.StyleTtl, new long[] { 1, file.StyleTokens, 256 })),
                Own(OrtValue.CreateTensorValueFromMemory(file.StyleDp, new long[] { 1, 8, 16 })));
        }
        // Loading fails when every file was skipped or the folder holds no .json files.
        if (voices.Count == 0)
            throw new LocalVoiceUnavailableException("model_missing", "The local voice model has no voice it may offer.");
        return voices;
    }

    private static SessionOptions CreateSessionOptions(int threads) => new()
    {
        GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL, ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
        IntraOpNumThreads = threads, InterOpNumThreads = 1,
        EnableCpuMemArena = true, EnableMemoryPattern = true,
        LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR,
    };

    private InferenceSession OpenGraph(string directory, string file)
    {
        // Only parse failures recognised by IsCorruptGraph become model_corrupt here; other
        // runtime errors reach the constructor's handler.
        try { return new InferenceSession(Path.Combine(directory, file), _sessionOptions); }
        catch (OnnxRuntimeException ex) when (IsCorruptGraph(ex))
        { throw new LocalVoiceUnavailableException("model_corrupt", $"{file} is not a valid ONNX graph: {ex.Message}", ex); }
    }

    /// <summary>The load failures of a graph file that cannot be parsed, recognised by the
    /// error names in the runtime's message.</summary>
    internal static bool IsCorruptGraph(OnnxRuntimeException e) =>
        e.Message.Contains("InvalidProtobuf", StringComparison.OrdinalIgnoreCase)
        || e.Message.Contains("InvalidGraph", StringComparison.OrdinalIgnoreCase)
        || e.Message.Contains("INVALID_PROTOBUF", StringComparison.OrdinalIgnoreCase)
        || e.Message.Contains("NoModel", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The graphs must take exactly the tensors the pipeline feeds them, under these
    /// names. A converted model that drifted from this signature would otherwise fail later
    /// and in a less readable way.
    /// </summary>
    private void CheckSignatures()
    {
        Expect(_durationPredictor, "duration_predictor_style.onnx", DurationInputs);
        Expect(_textEncoder, "text_encoder.onnx", EncoderInputs);
        Expect(_vectorEstimator, "vector_estimator.onnx", EstimatorInputs);
        Expect(_vocoder, "vocoder.onnx", VocoderInputs);
        int[] latentShape = _vectorEstimator.InputMetadata["noisy_latent"].Dimensions;
        if (latentShape is not [_, 144, _]) // the C-dimension check is the point
            throw new InvalidDataException("vector_estimator.onnx: noisy_latent is not [1, 144, L].");
        latentShape = _vocoder.InputMetadata["latent"].Dimensions;
        if (latentShape is not [_, 24, _]) // the C-dimension check is the point
            throw new InvalidDataException("vocoder.onnx: latent is not [1, 24, T].");
    }

    private static void Expect(InferenceSession session, string file, string[] inputs)
    {
        // Every expected name must be present and the counts must match, so an extra input fails
        // the check as well; the message shows the graph's inputs against the expected ones.
        if (inputs.Where(i => !session.InputMetadata.ContainsKey(i)).Count() > 0
            || session.InputMetadata.Count != inputs.Length)
            throw new InvalidDataException(
                $"{file} takes [{string.Join(", ", session.InputMetadata.Keys)}], not [{string.Join(", ", inputs)}].");
    }

    /// <summary>
    /// The argument is returned, so creation and registration fit in one expression.
    /// </summary>
    private T Own<T>(T disposable) where T : IDisposable
    {
        _owned.Add(disposable);
        return disposable;
    }

    private void DisposeOwned()
    {
        // Reverse order releases sessions before the options they were built with, and clearing
        // makes a second call do nothing.
        for (int i = _owned.Count - 1; i >= 0; i--) _owned[i].Dispose();
        _owned.Clear();
    }

    public void Dispose()
    {
        using var gate = _gate.EnterScope();
        // A repeated Dispose returns without releasing anything twice.
        if (_disposed) return;
        _disposed = true;
        DisposeOwned();
    }

    /// <summary>
    /// Ttl feeds the text encoder and the guided estimator pass, while Dp feeds only the duration
    /// predictor.
    /// </summary>
    private sealed record LoadedVoice(LocalVoiceStyle Style, OrtValue Ttl, OrtValue Dp);
}
