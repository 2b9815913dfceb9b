/*
 * Times the local speech engine for each ONNX Runtime thread count, in two modes. Run loads only
 * the acoustic model and synthesises fixed phoneme sentences. RunPipeline loads the front end and
 * the model together and also times text preparation. Each thread count gets its own model,
 * disposed when its loop iteration ends, and the stopwatch restarts before every measured phase so
 * that phases never overlap. Both modes turn sample totals into seconds at
 * LightBlueMath.SampleRate, return one record per thread count and write the same figures to the
 * output writer as one JSON line.
 */
namespace LorvoLix.Core.Tts.Local.Synthesis;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using LorvoLix.Core.Tts.Local.Text;
using LorvoLix.Core.Tts.Local;

/// <summary>Measures coefficient loading and one-sentence acoustic synthesis for selected ONNX Runtime intra-op thread counts.</summary>
public static class LightBlueBench
{
    /// <summary>Runs each thread count with a freshly loaded model and writes one JSON object per line.</summary>
    public static IReadOnlyList<Result> Run(
        string modelsDirectory, IReadOnlyList<int> threadCounts, TextWriter output, IReadOnlyList<string>? sentences = null,
        string voiceId = "libri_male_6209", CancellationToken ct = default)
    {
        // A null list falls back to the built-in samples, but an empty list is not replaced, so
        // the list must hold at least one entry for sentences[0] below.
        sentences ??= DefaultSentences;
        var results = new List<Result>(threadCounts.Count);
        foreach (var threads in threadCounts)
        {
            // The load time covers building the model with this thread count; the using
            // declaration disposes the model at the end of the iteration, so the next count starts
            // from a fresh load.
            var stopwatch = Stopwatch.StartNew();
            using var model = new LightBlueAcousticModel(
                modelsDirectory, new LightBlueModelOptions { IntraOpThreads = threads, Noise = new BoxMullerGaussian(97) });
            var load = stopwatch.Elapsed.TotalSeconds;
            stopwatch.Restart();
            // The first sentence is synthesised once on its own to time a cold start, and again
            // inside the loop, so the loop's timing begins after the model has already run once.
            model.Synthesize(new LocalSentence(sentences[0], 0, 0), voiceId, 1f, ct);
            var firstSentence = stopwatch.Elapsed.TotalSeconds;
            long audioSamples = 0;
            stopwatch.Restart();
            foreach (var sentence in sentences)
            {
                var audio = model.Synthesize(new LocalSentence(sentence, 0, 0), voiceId, 1f, ct);
                audioSamples += audio.Length;
            }
            // Audio seconds divide total samples by the sample rate: 88,200 samples at 44,100 Hz
            // give 2.0 s, and 1.0 s of synthesis for that audio gives an rtf of 0.5.
            var result = new Result(threads, load, firstSentence, sentences.Count, stopwatch.Elapsed.TotalSeconds, audioSamples / (double)LightBlueMath.SampleRate);
            results.Add(result);
            // Times are rounded to whole milliseconds, audio length to two decimals and the
            // real-time factor to four.
            output.WriteLine(JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["engine"] = "lightblue-onnx-csharp", ["threads"] = threads, ["load_ms"] = Math.Round(load * 1_000),
                ["first_sentence_ms"] = Math.Round(firstSentence * 1000), ["sentences"] = result.Sentences,
                ["ms_per_sentence"] = Math.Round(result.SecondsPerSentence * 1000), ["audio_s"] = Math.Round(result.AudioSeconds, 2),
                ["rtf"] = Math.Round(result.RealTimeFactor, 4), ["cores"] = Environment.ProcessorCount,
                ["os"] = RuntimeInformation.OSDescription, ["arch"] = RuntimeInformation.ProcessArchitecture.ToString(),
            }));
        }
        return results;
    }

    /// <summary>Measures the whole local pipeline – front end and acoustic model – for each thread count.</summary>
    public static IReadOnlyList<PipelineResult> RunPipeline(
        string modelsDirectory, string dictionaryPath, IReadOnlyList<int> threadCounts, IReadOnlyList<string> paragraphs, TextWriter output,
        bool male = true, CancellationToken ct = default)
    {
        // An empty paragraph list throws ArgumentOutOfRangeException before any model loads,
        // because paragraphs[0] is needed to measure first audio.
        ArgumentOutOfRangeException.ThrowIfZero(paragraphs.Count);
        var results = new List<PipelineResult>(threadCounts.Count);
        // Created once outside the loop, so the peak reported for a later thread count is never
        // lower than that of an earlier one.
        var memory = new PeakMemory();
        foreach (var threads in threadCounts)
        {
            var stopwatch = Stopwatch.StartNew();
            using var loaded = LocalVoiceLayout.Load(modelsDirectory, dictionaryPath, new LightBlueModelOptions { IntraOpThreads = threads });
            var load = stopwatch.Elapsed.TotalSeconds;
            // Sampled straight after loading, so the memory held by the loaded voice is counted
            // before any synthesis runs.
            memory.Sample();
            // StyleFor picks a voice from the male flag; a null result stops the run with
            // InvalidDataException.
            var voice = LocalVoiceMapping.StyleFor(loaded.Model.Voices, male) ?? throw new InvalidDataException("the model offers no voice");
            // Time to first audio: prepare the first paragraph and synthesise its first sentence.
            stopwatch.Restart();
            var warmup = loaded.FrontEnd.Prepare(paragraphs[0]);
            // If the first paragraph prepares to no sentences, the first-audio time covers
            // preparation only.
            if (warmup.Count > 0)
                loaded.Model.Synthesize(warmup[0], voice, 1f, ct);
            var firstAudio = stopwatch.Elapsed.TotalSeconds;
            var frontEnd = 0.0;
            var synthesis = 0.0;
            long audioSamples = 0;
            var sentences = 0;
            var chars = 0;
            // Every paragraph, including the one used for warm-up, is prepared and synthesised
            // again; front-end and synthesis times add up separately because the stopwatch
            // restarts before each call.
            foreach (var paragraph in paragraphs)
            {
                chars += paragraph.Length;
                stopwatch.Restart();
                var prepared = loaded.FrontEnd.Prepare(paragraph);
                frontEnd += stopwatch.Elapsed.TotalSeconds;
                foreach (var sentence in prepared)
                {
                    stopwatch.Restart();
                    audioSamples += loaded.Model.Synthesize(sentence, voice, 1f, ct).Length;
                    synthesis += stopwatch.Elapsed.TotalSeconds;
                    sentences++;
                    // Sampling after each sentence records working-set growth while synthesis
                    // runs.
                    memory.Sample();
                }
            }
            // Characters counts raw paragraph lengths, and Sentences counts what the front end
            // produced, so it can differ from the paragraph count.
            var result = new PipelineResult(threads, load, firstAudio, paragraphs.Count, chars, sentences, frontEnd, synthesis, audioSamples / (double)LightBlueMath.SampleRate, memory.Peak);
            results.Add(result);
            // The peak working set goes from bytes to mebibytes: 1,572,864,000 bytes is reported
            // as 1500.
            output.WriteLine(JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["engine"] = "local-voice-pipeline", ["threads"] = threads, ["load_ms"] = Math.Round(load * 1000),
                ["first_audio_ms"] = Math.Round(firstAudio * 1000), ["paragraphs"] = result.Paragraphs, ["chars"] = result.Characters, ["sentences"] = result.Sentences,
                ["front_end_ms"] = Math.Round(result.FrontEndSeconds * 1000), ["synthesis_ms"] = Math.Round(result.SynthesisSeconds * 1000),
                ["audio_s"] = Math.Round(result.AudioSeconds, 2), ["rtf"] = Math.Round(result.RealTimeFactor, 4),
                ["peak_working_set_mb"] = Math.Round(result.PeakWorkingSetBytes / 1024.0 / 1024.0), ["cores"] = Environment.ProcessorCount,
                ["os"] = RuntimeInformation.OSDescription, ["arch"] = RuntimeInformation.ProcessArchitecture.ToString(),
            }));
        }
        return results;
    }

    /// <summary>Parses a comma-separated list of positive thread counts, falling back when the text is empty.</summary>
    public static IReadOnlyList<int> ParseThreadCounts(string? text, IReadOnlyList<int> fallback)
    {
        // Null, empty or whitespace-only text returns the fallback list unchanged.
        if (string.IsNullOrWhiteSpace(text))
            return fallback;
        // Entries are trimmed and blanks dropped. NumberStyles.None accepts digits only, so "-2",
        // "+2" or "2.5" throw FormatException and too-large values throw OverflowException, while
        // "0" parses and is then filtered out. "4, 2,,0" gives [4, 2], and "0" alone gives an
        // empty list, not the fallback.
        return [.. text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(value => int.Parse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture)).Where(value => value > 0)];
    }

    /// <summary>Sample phoneme sentences used when the caller supplies none.</summary>
    public static IReadOnlyList<string> DefaultSentences { get; } =
    [
        "<he>habˈokeʁ hitʔoʁˈaʁti mukdˈam, heχˈanti kafˈe vejatsˈati letajˈel bapˈaʁk ʃelejˈad habˈajit.</he>",
        "<he>haʃˈemeʃ ʔˈod lˈo ʔaltˈa leɡˈamʁej, vehaʔavˈiʁ hajˈa kaʁˈiʁ venaʔˈim.</he>",
        "<he>bˈa ʃtˈem ʔesʁˈe beʔoktˈobeʁ ʔalpˈajim ʔesʁˈim veʃˈeʃ ʃilˈamti ʃlˈoʃ meʔˈot ʔaʁbaʔˈim vetˈeʃa nekudˈa tˈeʃa ʃkalˈim ʔˈal hamanˈuj haʃnatˈi.</he>",
        "<he>hˈi tsˈafa basˈeʁet bizmˈan ʃeheʔalˈe tsˈaf ʔˈal hamˈajim.</he>",
        "<he>hˈu safˈaʁ ʔˈet hakˈesef lejˈad hasˈefeʁ basifʁijˈa.</he>",
        "<he>patˈaχti ʔˈet</he> <en>mˈaɪkɹəsˌɑːft wˈɜːd</en> <he>veʃamˈaʁti kˈovets</he> <en>pˌiːdˌiːˈɛf</en> <he>.</he>",
        "<he>kaʁʔˈu ʔˈet hakˈeta habˈa beʔijˈun, vesamnˈu beʔiɡˈul ʔˈet hamilˈim ʃemetaʔaʁˈot ʔˈet ʁiɡʃotˈav ʃˈel haɡibˈoʁ kʃeχazˈaʁ habˈajta.</he>",
        "<he>ʃalˈom.</he>",
    ];

    /// <summary>Acoustic-model timings for one thread configuration.</summary>
    public sealed record Result(int Threads, double LoadSeconds, double FirstSentenceSeconds, int Sentences, double SynthesisSeconds, double AudioSeconds)
    {
        /// <summary>Synthesis time divided by produced audio duration; below one is faster than playback.</summary>
        public double RealTimeFactor => AudioSeconds <= 0 ? double.NaN : SynthesisSeconds / AudioSeconds;
        /// <summary>Average synthesis latency per sample sentence.</summary>
        public double SecondsPerSentence => Sentences <= 0 ? double.NaN : SynthesisSeconds / Sentences;
    }

    /// <summary>End-to-end timings for one thread configuration.</summary>
    public sealed record PipelineResult(int Threads, double LoadSeconds, double FirstAudioSeconds, int Paragraphs, int Characters, int Sentences,
        double FrontEndSeconds, double SynthesisSeconds, double AudioSeconds, long PeakWorkingSetBytes)
    {
        /// <summary>Phonemisation plus synthesis time divided by audio duration; below one keeps pace with playback.</summary>
        public double RealTimeFactor => AudioSeconds <= 0 ? double.NaN : (FrontEndSeconds + SynthesisSeconds) / AudioSeconds;
    }

    /// <summary>
    /// Keeps the largest working set seen by Sample and, when Peak is read, also takes the
    /// process's own peak working set, so Peak is never below any sample.
    /// </summary>
    private sealed class PeakMemory
    {
        private long _sampled;
        public void Sample()
        {
            // A Process object is fetched and disposed on each call; WorkingSet64 is the resident
            // size at that moment.
            using var process = Process.GetCurrentProcess();
            _sampled = Math.Max(_sampled, process.WorkingSet64);
        }
        public long Peak
        {
            get
            {
                using var process = Process.GetCurrentProcess();
                // PeakWorkingSet64 covers the process's whole lifetime, so it includes memory used
                // by earlier thread counts and by anything else the process did.
                return Math.Max(_sampled, process.PeakWorkingSet64);
            }
        }
    }
}
