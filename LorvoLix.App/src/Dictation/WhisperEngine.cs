/*
 * Runs a whisper model (a ggml file) on this machine through Whisper.net, the bindings of
 * whisper.cpp. The constructor loads the model, on the graphics card when one is asked for and a
 * graphics runtime was loaded, else on the processor with the given thread count; a model that
 * will not open is a DictationEngineException with LoadFailed. Feed keeps the samples; Finish
 * transcribes them in one pass, the language taken from the speech, and joins the segments'
 * text, leaving out the bracketed markers whisper writes for sound that is not speech.
 */
using System.Runtime.InteropServices;
using LorvoLix.Core.Dictation;
using Whisper.net;
using Whisper.net.LibraryLoader;

namespace LorvoLix.App.Dictation;

/// <summary>Whisper on the device: the middle and large dictation tiers.</summary>
internal sealed class WhisperEngine : IDictationEngine
{
    private readonly WhisperFactory _factory;
    private readonly WhisperProcessor _processor;
    private readonly List<float> _samples = new();
    private readonly List<string> _segments = new();

    /// <param name="modelPath">The ggml model file.</param>
    /// <param name="threads">Processor threads the model runs on.</param>
    /// <param name="useGpu">Run on the graphics card when a graphics runtime is present.</param>
    /// <param name="noContext">Start every utterance afresh, without the last one's text as a prompt.</param>
    /// <param name="singleSegment">Write one segment per utterance instead of several.</param>
    /// <exception cref="DictationEngineException">The model would not open (LoadFailed).</exception>
    public WhisperEngine(string modelPath, int threads, bool useGpu, bool noContext, bool singleSegment)
    {
        if (!File.Exists(modelPath))
            throw new DictationEngineException(loadFailed: true, "no model at " + modelPath);
        WhisperFactory? factory = null;
        try
        {
            factory = WhisperFactory.FromPath(modelPath, new WhisperFactoryOptions { UseGpu = useGpu });
            var builder = factory.CreateBuilder()
                .WithThreads(Math.Max(1, threads))
                .WithLanguage("auto")
                .WithSegmentEventHandler(segment => _segments.Add(segment.Text));
            if (noContext) builder = builder.WithNoContext();
            if (singleSegment) builder = builder.WithSingleSegment();
            _processor = builder.Build();
            _factory = factory;
        }
        catch (Exception ex)
        {
            factory?.Dispose();
            throw new DictationEngineException(loadFailed: true, ex.Message, ex);
        }
        RunsOnGpu = useGpu && RuntimeOptions.LoadedLibrary is RuntimeLibrary.Cuda or RuntimeLibrary.Cuda12 or RuntimeLibrary.Vulkan;
    }

    /// <summary>True when the model runs on the graphics card.</summary>
    public bool RunsOnGpu { get; }

    public void Feed(ReadOnlySpan<float> samples)
    {
        _samples.AddRange(samples);
    }

    public string Finish()
    {
        _segments.Clear();
        if (_samples.Count > 0) _processor.Process(CollectionsMarshal.AsSpan(_samples));
        var text = string.Join(" ", _segments.Select(s => s.Trim()).Where(s => s.Length > 0 && !IsMarker(s)));
        _samples.Clear();
        return text.Trim();
    }

    /// <summary>A whole segment in brackets, such as "[BLANK_AUDIO]" or "(music)", names a sound, not words.</summary>
    private static bool IsMarker(string segment) =>
        segment[0] is '[' or '(' && segment[^1] is ']' or ')';

    public void Dispose()
    {
        _processor.Dispose();
        _factory.Dispose();
    }
}
