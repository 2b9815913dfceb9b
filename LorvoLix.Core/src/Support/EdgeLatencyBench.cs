/*
 * Measures synthesis timing for each given text file and writes one JSON line of fields per file.
 * RunAsync reads the speed and mode from the env delegate, segments the text into speech runs, and
 * hands them to MeasureLegacyAsync or MeasureStreamedAsync. Both return field lists instead of
 * throwing, so a failing file still produces its line and the remaining files still run. The
 * streamed path records every audio chunk with its wall time and the cumulative decoded audio
 * position. It then replays those arrivals through BenchPlaybackModel once per candidate start
 * buffer. Supplied clients replace the single EdgeTtsClient, which otherwise serves both modes.
 */
using System.Diagnostics;
using System.Globalization;
using LorvoLix.Core.Audio;
using LorvoLix.Core.Models;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Tts;
using LorvoLix.Core.Tts.Edge;

namespace LorvoLix.Core.Support;

// How quickly Microsoft Edge's service returns audio.
//
// Streamed measures the sentence-by-sentence shape the Reader uses: the
// reading is cut into pieces and each request is sent when the previous
// one completes. Every request has a timeout, so nothing can hang, and one
// failure does not lose the audio already earned. Playback is modelled
// afterwards from the measured arrivals for several start buffers.
//
// Legacy is the original measurement, one synthesis pass over the whole
// reading, kept for comparison. It is chosen with QUAVOLIO_BENCH_LEGACY=1;
// QUAVOLIO_BENCH_SPEED sets the speed (0.5-2.0).
//
// Takes explicit paths rather than assuming the reader's file, so that
// different runs can read identical text. Prints JSON Lines in the shape
// TtsLatencyBench uses.
public static class EdgeLatencyBench
{
    // The start-buffer factors tried after a run; each is scaled by the
    // speed and floored at a quarter second.
    public static readonly double[] CandidateFactors = [0.25, 0.35, 0.5, 1.0];

    /// <summary>
    /// Overall cap on one streamed reading. Every per-request token is linked to it, so when it
    /// fires the current request is cancelled and no further pieces start.
    /// </summary>
    public static readonly TimeSpan ReadDeadline = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Returns 0 whenever it completes. Per-file problems appear as "error" fields in that file's
    /// line rather than in the exit code.
    /// </summary>
    public static async Task<int> RunAsync(
        IReadOnlyList<string> paths, Func<string, string?> env,
        TextWriter stdout, TextWriter stderr,
        IEdgeStreamingClient? client = null,
        IEdgeSpeechClient? wholeClient = null)
    {
        // Parsed with the invariant culture, so "1.5" means the same on every locale. Text that
        // doesn't parse, NaN and infinities fall back to 1.0, and finite values are clamped: "3"
        // becomes 2.0 and "0.1" becomes 0.5.
        double speed = double.TryParse(env("QUAVOLIO_BENCH_SPEED"), NumberStyles.Float,
            CultureInfo.InvariantCulture, out double s) && double.IsFinite(s)
            ? Math.Clamp(s, 0.5, 2.0) : 1.0;
        // Only the exact string "1" selects legacy mode; any other value keeps streamed mode.
        bool legacy = env("QUAVOLIO_BENCH_LEGACY") == "1";
        var real = new EdgeTtsClient();
        foreach (var path in paths)
        {
            string? text = null;
            // An unreadable file yields a line holding only its full path and an error, and the
            // loop moves on to the next path.
            try { text = await File.ReadAllTextAsync(path).ConfigureAwait(false); }
            catch (Exception) { await stdout.WriteLineAsync(TtsLatencyBench.Line(
                new (string, object?)[] { ("file", path), ("error", "unreadable") })).ConfigureAwait(false); continue; }
            var runs = ScriptSegmenter.Segment(text, null, null);
            var fields = new List<(string, object?)>
            {
                ("file", Path.GetFileName(path)),
                ("chars", text.Length),
                ("runs", runs.Count),
                ("mode", legacy ? "legacy" : "streamed"),
                ("tier", "edge"),
            };
            // The mode's fields are appended after the shared ones, so every line begins with
            // file, chars, runs, mode and tier.
            fields.AddRange(legacy
                ? await MeasureLegacyAsync(wholeClient ?? real, runs, speed).ConfigureAwait(false)
                : await MeasureStreamedAsync(client ?? real, runs, speed).ConfigureAwait(false));
            await stdout.WriteLineAsync(TtsLatencyBench.Line(fields)).ConfigureAwait(false);
            // Flushing after each file makes every result visible as soon as it is measured, even
            // while a later file is still running.
            await stdout.FlushAsync().ConfigureAwait(false);
            text = null;
        }
        return 0;
    }

    /// <summary>
    /// Maps speed to a signed percent offset: 1.0 gives 0, 1.5 gives 50 and 0.5 gives -50. With the
    /// clamped speed the range is -50 to 100.
    /// </summary>
    public static int RatePercentFor(double speed) => (int)Math.Round((speed - 1.0) * 100);

    /// <summary>
    /// A fresh AppSettings is built on each call, so the chosen voice depends only on the run and
    /// that object's initial values.
    /// </summary>
    private static (string Voice, string Language) VoiceFor(SpeechRun run)
        => EdgeTtsEngine.VoiceAndLanguageFor(run, new AppSettings());

    /// <summary>
    /// Here first_audio_ms is the time until the whole synthesis returns, because the clock is read
    /// only after SynthesizeAllAsync finishes. Any exception collapses the result to a single error
    /// field.
    /// </summary>
    public static async Task<List<(string, object?)>> MeasureLegacyAsync(
        IEdgeSpeechClient client, IReadOnlyList<SpeechRun> runs, double speed)
    {
        var pieces = EdgeReadingPlan.Plan(runs, VoiceFor)
            .Select(p => new EdgeRequest(p.Text, p.Voice, p.Language)).ToList();
        var clock = Stopwatch.StartNew();
        try
        {
            await new EdgeChunkedSynthesizer(client).SynthesizeAllAsync(
                pieces, RatePercentFor(speed), 2, () => DateTimeOffset.UtcNow).ConfigureAwait(false);
            return [("first_audio_ms", Milliseconds(clock.Elapsed.TotalSeconds)),
                    ("requests", pieces.Count),
                    ("speed", speed)];
        }
        catch (Exception failure)
        {
            return [("error", failure.Message)];
        }
    }

    public static async Task<List<(string, object?)>> MeasureStreamedAsync(
        IEdgeStreamingClient client, IReadOnlyList<SpeechRun> runs, double speed)
    {
        var plan = EdgeStreamPlan.Plan(runs, VoiceFor, 140, 500);
        // An empty plan returns before any request is made, so no timing fields are produced.
        if (plan.Count == 0) return [("error", "nothing to read")];
        var arrivals = new List<AudioArrival>();
        // firstByte is the time of the first non-empty chunk, and firstPiece is the time the first
        // request completes. inputFinished stays null if any request fails, and that null is
        // passed on to the playback model.
        double? firstByte = null, firstPiece = null, inputFinished = null;
        // Decoded seconds of all completed pieces. Each new arrival is offset by it, so arrival
        // positions run across the whole reading rather than restarting per piece.
        double before = 0;
        int requests = 0, words = 0;
        Exception? failure = null;
        var clock = Stopwatch.StartNew();
        using var stop = new CancellationTokenSource(ReadDeadline);
        try
        {
            foreach (var piece in plan)
            {
                requests++;
                // A per-request linked source lets either the request timeout or the overall
                // ReadDeadline cancel it. Disposing it after each piece leaves stop untouched.
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                deadline.CancelAfter(EdgeTtsClient.SynthesisTimeout);
                // Bytes are buffered per piece because Mp3Duration is measured over the piece's
                // accumulated audio, not over each chunk on its own.
                using var audio = new MemoryStream();
                await foreach (var ev in client.StreamAsync(piece.Text, piece.Voice,
                    RatePercentFor(speed), piece.Language, DateTimeOffset.UtcNow, deadline.Token).ConfigureAwait(false))
                {
                    words += ev.Boundaries?.Count ?? 0;
                    if (ev.Audio is { Length: > 0 })
                    {
                        double t = clock.Elapsed.TotalSeconds;
                        firstByte ??= t;
                        audio.Write(ev.Audio);
                        // Each arrival pairs wall time with the audio position reached. For
                        // example, with 3.0 s from earlier pieces and 1.2 s decoded so far in this
                        // piece, the arrival sits at 4.2 s.
                        arrivals.Add(new AudioArrival(t,
                            before + Mp3Duration.Seconds(audio.GetBuffer().AsSpan(0, (int)audio.Length))));
                    }
                }
                before += Mp3Duration.Seconds(audio.GetBuffer().AsSpan(0, (int)audio.Length));
                // Recorded only once, after the first piece's stream ends.
                firstPiece ??= clock.Elapsed.TotalSeconds;
            }
            inputFinished = clock.Elapsed.TotalSeconds;
        }
        catch (Exception e) { failure = e is OperationCanceledException ? new TimeoutException("a request outran its 45 s") : e; }
        // A failure replaces the figures only when no audio arrived at all. Otherwise the figures
        // are kept and the failure is added as an "interrupted" field.
        if (arrivals.Count == 0) return [("error", failure?.Message ?? "no audio")];
        // The headline buffer uses factor 0.35: 0.35 s at speed 1.0, 0.7 s at 2.0, and the 0.25 s
        // floor at 0.5.
        double startBuffer = StartBuffer(0.35, speed);
        var fields = new List<(string, object?)>
        {
            ("first_audio_ms", Started(arrivals, startBuffer, inputFinished)),
            ("first_byte_ms", firstByte is { } fb ? Milliseconds(fb) : null),
            ("first_piece_ms", firstPiece is { } fp ? Milliseconds(fp) : null),
            ("input_finished_ms", inputFinished is { } fin ? Milliseconds(fin) : null),
            ("pieces", plan.Count),
            ("requests_started", requests),
            ("speed", speed),
            ("rate_percent", RatePercentFor(speed)),
            ("start_buffer_s", Math.Round(startBuffer, 3)),
            ("audio_s", Math.Round(before, 2)),
            ("words_reported", words),
            ("playback", "modelled"),
        };
        // Each factor adds two fields tagged with its invariant text, such as
        // "first_audio_ms_at_0.25" and "stalls_at_0.25".
        foreach (double factor in CandidateFactors)
        {
            double buffer = StartBuffer(factor, speed);
            string tag = factor.ToString(CultureInfo.InvariantCulture);
            // Only the model's stall count is used; the start time comes from StartTime through
            // Started.
            var m = BenchPlaybackModel.Play(arrivals, buffer, 1.0, inputFinished, before + 600);
            fields.Add(("first_audio_ms_at_" + tag, Started(arrivals, buffer, inputFinished)));
            fields.Add(("stalls_at_" + tag, m.Stalls));
        }
        if (failure is not null) fields.Add(("interrupted", failure.Message));
        return fields;
    }

    private static double StartBuffer(double factor, double speed) => Math.Max(0.25, factor * speed);

    /// <summary>
    /// Returns null when the model finds no start time for this buffer, and that null is written as
    /// the field's value.
    /// </summary>
    private static long? Started(
        IReadOnlyList<AudioArrival> arrivals, double buffer, double? inputFinished)
    {
        return BenchPlaybackModel.StartTime(arrivals, buffer, inputFinished) is { } t
            ? Milliseconds(t) : null;
    }
    /// <summary>
    /// Truncates toward zero, so 1.2349 s becomes 1234 ms.
    /// </summary>
    private static long Milliseconds(double seconds) => (long)(seconds * 1000);
}
