/*
 * Runs a latency benchmark over text files and writes one JSON object per file to stdout. A tier
 * of "edge" is handed off to EdgeLatencyBench; otherwise settings come from the environment, and
 * one ProxyTtsClient serves every file. Each file is split into runs, tagged with common fields,
 * and then measured in legacy or streamed mode. Streamed mode records each chunk's arrival against
 * the cumulative decoded MP3 duration and passes those arrivals to BenchPlaybackModel. Line
 * serialises the fields, and Describe turns failures into error text.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using LorvoLix.Core.Audio;
using LorvoLix.Core.Models;
using LorvoLix.Core.Tts;
using LorvoLix.Core.Tts.Cloud;

namespace LorvoLix.Core.Support;

/// Measures premium time-to-first-audio from the server's own answers. Never
/// hears the audio, speaks, or opens a player. Text in, JSON lines out.
public static class TtsLatencyBench
{
    /// How long playback must continue after the opening window for a piece to count
    /// as absorbed. Announced in the output, so a reader knows what was measured.
    public const double ObservationSeconds = 4;

    /// How we estimate that a unit of text reaches the ear, since nothing is heard.
    /// The value is named rather than inlined so it is visible that the estimate has one.
    public const double EstimatedSecondsPerUnit = 0.085;

    /// Streamed pieces serve in a few seconds, so two minutes still costs nothing to
    /// wait out.
    public static readonly TimeSpan StreamedDeadline = TimeSpan.FromSeconds(120);

    /// Generous, because the legacy path waits for every piece in full before its
    /// clock stops.
    public static readonly TimeSpan LegacyDeadline = TimeSpan.FromSeconds(300);

    public static async Task<int> RunAsync(IReadOnlyList<string> paths,
        Func<string, string?> env, TextWriter stdout, TextWriter stderr,
        HttpClient? http = null)
    {
        // The edge tier returns before any setting below is read, so none of them apply to it.
        if (env("QUAVOLIO_BENCH_TIER") == "edge")
        {
            return await EdgeLatencyBench.RunAsync(paths, env, stdout, stderr).ConfigureAwait(false);
        }
        // A null result comes with problem text. Exit code 2 separates bad configuration from 0,
        // which a finished run returns even when some files reported errors.
        var settings = TtsBenchSettings.FromEnvironment(env, out var problem);
        if (settings is null)
        {
            await stderr.WriteLineAsync(problem!).ConfigureAwait(false);
            return 2;
        }
        // The token provider ignores its argument and always yields the same settings.Token.
        var client = new ProxyTtsClient(
            _ => Task.FromResult<string?>(settings.Token),
            settings.ProxyUrl, http);

        if (settings.Prewarm)
        {
            // Without it the first measured piece is also the one that wakes the
            // server and fills a cold cache, so it measures plumbing rather than the
            // path itself.
            #pragma warning disable CS4014
            client.PrewarmAsync();
            #pragma warning restore CS4014
            await Task.Delay(1500).ConfigureAwait(false);
        }

        foreach (var path in paths)
        {
            string text;
            // A read failure writes a line with the full path, where successful lines use the file
            // name only, and then moves on to the next file.
            try { text = await File.ReadAllTextAsync(path).ConfigureAwait(false); }
            catch (Exception) { await stdout.WriteLineAsync(Line(new (string, object?)[] { ("file", path), ("error", "unreadable") })).ConfigureAwait(false); continue; }

            var runs = ScriptSegmenter.Segment(text, new VoiceId("he"), new VoiceId("en"));
            // The common keys come first, so every line that gets this far starts with the same
            // keys in the same order.
            var fields = new List<(string Name, object? Value)>
            {
                ("file", Path.GetFileName(path)),
                ("chars", text.Length),
                ("runs", runs.Count),
                ("mode", settings.Legacy ? "legacy" : "streamed"),
                ("tier", ProxyTtsClient.Serialize(settings.Tier)),
            };
            // A failed measurement contributes only an "error" field after the common ones.
            fields.AddRange(settings.Legacy
                ? await MeasureLegacyAsync(client, runs, settings.Tier).ConfigureAwait(false)
                : await MeasureStreamedAsync(client, runs, settings.Tier,
                    settings.Speed, ObservationSeconds).ConfigureAwait(false));
            await stdout.WriteLineAsync(Line(fields)).ConfigureAwait(false);
            // Flushing after each file makes every line visible as soon as that file is measured.
            await stdout.FlushAsync().ConfigureAwait(false);
            text = null!;
        }
        return 0;
    }

    private static string VoiceFor(ProxyTtsTier tier, TextScript script) =>
        PremiumVoiceCatalog.VoiceIdFor(null, tier, script);

    /// Pieces requested one at a time, each response read to the last byte.
    public static async Task<List<(string Name, object? Value)>> MeasureLegacyAsync(
        ProxyTtsClient client, IReadOnlyList<SpeechRun> runs, ProxyTtsTier tier)
    {
        // One deadline covers every piece of the legacy run. When it has fired, the catch reports
        // "timeout" whatever exception surfaced.
        using var deadline = new CancellationTokenSource(LegacyDeadline);
        // The clock is read only after the last response. For example, three pieces that take 2 s
        // each report about 6000 ms.
        var clock = Stopwatch.StartNew();
        int requests = 0;
        try
        {
            foreach (var run in runs)
            {
                // Blank runs send no request and are not counted.
                if (string.IsNullOrWhiteSpace(run.Text)) continue;
                var voice = VoiceFor(tier, run.Script);
                foreach (var piece in ProxyTextChunker.ChunkWithRanges(run.Text, 7000, false))
                {
                    await client.SynthesizeAsync(piece.Text, tier, voice, deadline.Token).ConfigureAwait(false);
                    // The count rises only after a full response. A later failure returns only the
                    // error, so the partial count is lost.
                    requests++;
                }
            }
        }
        catch (Exception ex)
        {
            return new() { ("error", deadline.IsCancellationRequested ? "timeout" : Describe(ex)) };
        }
        return new()
        {
            ("first_audio_ms", Milliseconds(clock.Elapsed.TotalSeconds)),
            ("requests", requests),
        };
    }

    /// The shipped planning code, the shipped client, and a player model driven by
    /// the same reads. Playback is modelled from when bytes arrive, not heard.
    public static async Task<List<(string Name, object? Value)>> MeasureStreamedAsync(
        ProxyTtsClient client, IReadOnlyList<SpeechRun> runs, ProxyTtsTier tier,
        double speed, double observationSeconds = ObservationSeconds)
    {
        var clock = Stopwatch.StartNew();
        // Only true labels the plan "segments"; null and false both report "legacy".
        var modern = client.StreamingSegmentsForNextRead();
        var plan = ProxyStreamPlan.ForRead(runs, tier,
            script => VoiceFor(tier, script), modern);
        // An empty plan reports an error before any request is made.
        if (plan.Count == 0) return new() { ("error", "nothing to read") };

        var arrivals = new List<AudioArrival>();
        var measured = new List<double>();
        double? firstByte = null, firstAudio = null, firstPiece = null, inputFinished = null;
        // Until the first response names its model, the buffer is computed with a null model.
        double startBuffer = ProxyStartBuffer.Seconds(tier, null, speed);
        string? model = null;
        int requests = 0;
        Exception? failure = null;

        // A byte count is not playable time; the container is.
        using var stop = new CancellationTokenSource(StreamedDeadline);
        try
        {
            // Holds the decoded seconds of the finished pieces, so all pieces share one timeline.
            // After a 3.2 s piece, a chunk that decodes to 0.5 s is recorded at 3.7 s.
            var before = 0d;
            foreach (var piece in plan)
            {
                // Counted before the request, so a request that fails still counts as started.
                requests++;
                using var stream = await client.SynthesizeStreamAsync(
                    piece.Segments, tier, stop.Token).ConfigureAwait(false);
                if (requests == 1)
                {
                    model = stream.Model;
                    startBuffer = ProxyStartBuffer.Seconds(tier, model, speed);
                }
                // Each piece's duration is re-measured from all of its bytes so far, not from the
                // latest chunk alone.
                using var audio = new MemoryStream();
                await foreach (var chunk in stream.ReadChunksAsync(stop.Token).ConfigureAwait(false))
                {
                    var now = clock.Elapsed.TotalSeconds;
                    firstByte ??= now;
                    audio.Write(chunk);
                    arrivals.Add(new AudioArrival(
                        now,
                        before + Mp3Duration.Seconds(new ReadOnlySpan<byte>(audio.GetBuffer(), 0, (int)audio.Length))));
                    // Once the start buffer is met, the observation window begins.
                    if (firstAudio is null && arrivals[^1].AudioSeconds >= startBuffer)
                    {
                        firstAudio = now;
                        // This replaces the remaining 120 s deadline with the observation window.
                        // With a 1.5 s buffer first reached at 0.9 s, reading is cancelled at 4.9
                        // s, and the filtered catch treats that as a normal end.
                        stop.CancelAfter(TimeSpan.FromSeconds(observationSeconds));
                    }
                }
                measured.Add(Mp3Duration.Seconds(
                    new ReadOnlySpan<byte>(audio.GetBuffer(), 0, (int)audio.Length)));
                before += measured[^1];
                // The moment the first piece has been read in full.
                firstPiece ??= clock.Elapsed.TotalSeconds;
                // A piece can finish before the cancellation surfaces, so the window is also
                // checked between pieces.
                if (firstAudio is { } started && clock.Elapsed.TotalSeconds >= started + observationSeconds)
                    break;
            }
            // Set only when every planned piece was read to its end.
            if (measured.Count == plan.Count) inputFinished = clock.Elapsed.TotalSeconds;
        }
        catch (OperationCanceledException) when (firstAudio is not null) { /* window closed */ }
        catch (Exception ex) { failure = ex; }

        // Short text may never fill the start buffer. In that case, audio is taken to start when
        // all input has arrived.
        firstAudio ??= inputFinished;
        // Without either stamp, a fired deadline reports "timeout"; otherwise the captured failure
        // is described.
        if (firstAudio is null)
            return new() { ("error", stop.IsCancellationRequested ? "timeout" : Describe(failure!)) };

        var outcome = BenchPlaybackModel.Play(arrivals, startBuffer, speed,
            inputFinished, observationSeconds);
        var result = new List<(string, object?)>
        {
            ("first_audio_ms", Milliseconds(firstAudio.Value)),
            ("words_highlighted_in_4s", BenchPlaybackModel.WordsReached(
                plan, measured, outcome.PlayedSeconds, EstimatedSecondsPerUnit)),
            ("first_byte_ms", firstByte is { } b ? Milliseconds(b) : null),
            ("first_piece_ms", firstPiece is { } p ? Milliseconds(p) : null),
            ("plan", modern == true ? "segments" : "legacy"),
            ("pieces", plan.Count),
            ("requests_started", requests),
            ("speed", speed),
            ("start_buffer_s", Math.Round(startBuffer, 3)),
            ("model", model),
            ("stalls_in_4s", outcome.Stalls),
            ("playback", "modelled"),
        };
        // A failure after audio started keeps the measurements and is noted alongside them.
        if (failure is not null) result.Add(("interrupted", Describe(failure)));
        return result;
    }

    /// One compact JSON object per line, so successive runs diff cleanly and a single
    /// unreadable file does not end the set.
    public static string Line(IEnumerable<(string Name, object? Value)> fields)
    {
        using var stream = new MemoryStream();
        // The writer is disposed in its own block so that it flushes into the stream before
        // ToArray reads it.
        using (var json = new Utf8JsonWriter(stream))
        {
            json.WriteStartObject();
            foreach (var (name, value) in fields)
            {
                switch (value)
                {
                    case null: json.WriteNull(name); break;
                    case string s: json.WriteString(name, s); break;
                    case int i: json.WriteNumber(name, i); break;
                    case long l: json.WriteNumber(name, l); break;
                    case double d: json.WriteNumber(name, d); break;
                    case bool b: json.WriteBoolean(name, b); break;
                    // Other types are written as strings in the invariant culture, so the output
                    // does not depend on the machine's locale.
                    default: json.WriteString(name, Convert.ToString(value, CultureInfo.InvariantCulture)); break;
                }
            }
            json.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Truncates toward zero: 1.2349 s becomes 1234.
    /// </summary>
    private static long Milliseconds(double seconds) => (long)(seconds * 1000);

    /// The server's own account of a refusal, rather than a bare status code.
    private static string Describe(Exception ex) => ex switch
    {
        LorvoLix.Core.Cloud.ProxyException proxy when proxy.StatusCode is int status =>
            $"{proxy.Kind} ({status}): {proxy.Message}",
        LorvoLix.Core.Cloud.ProxyException proxy =>
            proxy.Message == proxy.Kind.ToString() ? proxy.Kind.ToString() : $"{proxy.Kind}: {proxy.Message}",
        ProxyStreamInterruptedException interrupted => $"interrupted after {interrupted.BytesReceived} bytes: {interrupted.Message}",
        _ => ex.Message,
    };
}
