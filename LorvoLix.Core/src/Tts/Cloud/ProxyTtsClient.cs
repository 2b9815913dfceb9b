/*
 * Requests read-aloud audio from a licensed proxy: a free basic voice streamed from tts/basic,
 * premium clips or segment streams from tts, and a healthz probe that fills a shared capability
 * cache. Each call builds its JSON body first, then gets a bearer token from the injected
 * provider, then posts with HttpClient. Non-OK statuses become ProxyException values with a
 * ProxyFailure kind, and 402 also fires the insufficient-credits callback. Streaming calls return
 * once the headers arrive and hand the request and response to ProxyTtsStream, which applies
 * StreamIdleTimeout. Prewarm and background probes swallow every failure, so only real synthesis
 * calls can throw.
 */
using System.Globalization;
using System.IO;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Licensing;

namespace LorvoLix.Core.Tts.Cloud;

/// <summary>Which premium tier to ask the proxy for; sent as the request's <c>engine</c> value.</summary>
public enum ProxyTtsTier
{
    /// <summary>Sent as "medium".</summary>
    Medium,
    /// <summary>Sent as "best".</summary>
    Best,

    // The same two tiers under the other names the code gives them.
    Standard = Medium,
    Default = Medium,
    CloudMedium = Medium,
    Polished = Medium,
    Premium = Best,
    Top = Best,
    CloudBest = Best,
}

/// <summary>
/// Proxy-brokered TTS: a single POST to the proxy host with the license token in the
/// Authorization header; the proxy holds the provider keys and meters server-side.
/// </summary>
public sealed class ProxyTtsClient
{
    /// <summary>
    /// BasicBodyJson enforces this limit before any token or network work, so an oversized basic
    /// request fails with ArgumentException and never reaches the proxy.
    /// </summary>
    public const int MaxBasicChars = 1000;       // proxy limit for the fallback voice
    /// <summary>
    /// Nothing in this class checks this limit; SynthesizeAsync sends its text unchecked.
    /// </summary>
    public const int MaxCharsPerCall = 7000;     // proxy limit for premium (medium/best)

    /// <summary>
    /// Relative paths such as "tts" are resolved against this base, so a base path without a
    /// trailing slash loses its last segment.
    /// </summary>
    private readonly Uri _baseUrl;
    /// <summary>
    /// Called once per request with the caller's token; its result goes into the Authorization
    /// header as a bearer token.
    /// </summary>
    private readonly Func<CancellationToken, Task<string>> _tokenProvider;
    /// <summary>
    /// When the constructor creates this client itself, its 60 second Timeout applies to every call
    /// made here.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>Fires when the proxy answers 402, so the caller can remember "out of credits"
    /// instead of hammering the endpoint.</summary>
    private readonly Action<ProxyTtsTier>? _onInsufficientCredits;

    /// <summary>
    /// Request body for the proxy's free fallback voice: text, voice and the rate clamped
    /// to [-50, 100]. Pure so it can be checked without a network call.
    /// </summary>
    public static string BasicBodyJson(string text, string voice, int ratePercent)
    {
        // Null, empty or whitespace text or voice throws before any length check or JSON writing.
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        ArgumentException.ThrowIfNullOrWhiteSpace(voice);
        // Length counts UTF-16 units, so a character outside the Basic Multilingual Plane uses two
        // of the 1000.
        if (text.Length > MaxBasicChars)
            throw new ArgumentException($"At most {MaxBasicChars} UTF-16 units per request.", nameof(text));
        using var ms = new MemoryStream();
        // The inner using disposes the writer, which flushes it before ms.ToArray reads the
        // buffer; without it the returned JSON could be empty or cut short.
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteString("text", text);
            w.WriteString("voice", voice);
            // Out-of-range rates are clamped rather than rejected: 150 is sent as 100 and -80 as
            // -50.
            w.WriteNumber("rate", Math.Clamp(ratePercent, -50, 100));
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>Free fallback voice (<c>POST /tts/basic</c>), returned as a stream once the
    /// response headers arrive.</summary>
    public async Task<ProxyTtsStream> SynthesizeBasicStreamAsync(
        string text, string voice, int ratePercent, CancellationToken ct = default)
    {
        // The body is built before the token fetch, so invalid arguments throw ArgumentException
        // without calling the token provider.
        string body = BasicBodyJson(text, voice, ratePercent);
        string token;
        // Only the caller's own cancellation passes through unchanged; any other token-provider
        // failure becomes ProxyFailure.Engine.
        try { token = await _tokenProvider(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { throw new ProxyException(ProxyFailure.Engine, innerException: ex); }

        // HTTP/2 preferred, falling back to 1.1 when the peer can't.
        var req = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "tts/basic"))
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
            Version = System.Net.HttpVersion.Version20,
            VersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
        };
        // TryAddWithoutValidation adds the header without the typed-header parsing that HttpClient
        // would otherwise apply.
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);

        HttpResponseMessage resp;
        // With ResponseHeadersRead the call completes once headers arrive and leaves the body
        // unread. An OperationCanceledException the caller did not cause, such as the HttpClient
        // Timeout, is wrapped with isTimeout set.
        try { resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { req.Dispose(); throw; }
        catch (Exception ex) { req.Dispose(); throw new ProxyException(ProxyFailure.Network, ex.Message, isTimeout: ex is OperationCanceledException, innerException: ex); }

        // This path maps statuses inline instead of through FailureForStatusAsync, so 402 and 400
        // become Server failures, the credits callback never fires and no Retry-After is read.
        if (resp.StatusCode != System.Net.HttpStatusCode.OK)
        {
            // The using blocks dispose the request and the undrained response while the exception
            // is thrown, which frees the connection.
            using (req) using (resp)
                throw (int)resp.StatusCode switch
                {
                    401 => new ProxyException(ProxyFailure.Unauthorized, statusCode: 401),
                    502 => new ProxyException(ProxyFailure.ProviderError, statusCode: 502),
                    var s => new ProxyException(ProxyFailure.Server, $"status {s}", statusCode: s),
                };
        }

        // On success the request, response and body stream are not disposed here; ProxyTtsStream
        // receives all three, together with StreamIdleTimeout.
        try
        {
            Stream s = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            return new ProxyTtsStream(req, resp, s, StreamIdleTimeout);
        }
        catch (Exception ex)
        {
            // Both objects are disposed on every failure before rethrowing. Caller cancellation
            // propagates as is, and anything else becomes a Network failure.
            resp.Dispose(); req.Dispose();
            if (ex is OperationCanceledException && ct.IsCancellationRequested) throw;
            throw new ProxyException(ProxyFailure.Network, ex.Message, innerException: ex);
        }
    }

    /// <summary>Mid-stream gap that aborts a proxied read. init: tests inject a short value;
    /// the default is 60 s.</summary>
    public TimeSpan StreamIdleTimeout { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>Capabilities of this proxy endpoint, learned from the health probe.</summary>
    public ProxyCapabilities Capabilities { get; init; } = new(null);

    /// <summary>
    /// Only tokenProvider is required; a null base URL falls back to CloudConfig.ProxyUrl, and a
    /// null HttpClient is replaced by a new one with a 60 second timeout.
    /// </summary>
    public ProxyTtsClient(Func<CancellationToken, Task<string>> tokenProvider,
        Uri? baseUrl = null, HttpClient? http = null,
        Action<ProxyTtsTier>? onInsufficientCredits = null)
    {
        _tokenProvider = tokenProvider;
        _baseUrl = baseUrl ?? CloudConfig.ProxyUrl;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        _onInsufficientCredits = onInsufficientCredits;
    }

    /// <returns>
    /// The complete clip plus the post-charge balance the proxy reports (X-Credits-Balance).
    /// </returns>
    public async Task<Result> SynthesizeAsync(
        string text, ProxyTtsTier tier, string? voice = null, CancellationToken ct = default)
    {
        // Unlike the streaming methods, every exception from the token provider, including caller
        // cancellation, is wrapped as ProxyFailure.Engine.
        string token;
        try { token = await _tokenProvider(ct).ConfigureAwait(false); }
        catch (Exception ex) { throw new ProxyException(ProxyFailure.Engine, innerException: ex); }

        // The body is a flat string map serialized by JsonContent, for example
        // {"text":"Hi","engine":"best"} for ProxyTtsTier.Best with no voice.
        var fields = new Dictionary<string, string>
        {
            ["text"] = text,
            ["engine"] = Serialize(tier),
        };
        // The voice is only sent when the caller gives a non-empty one.
        if (!string.IsNullOrEmpty(voice)) fields["voice"] = voice;

        // The request is disposed at the end of the method, since this path reads the whole body
        // before returning.
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "tts"))
        {
            Content = JsonContent.Create(fields),
        };
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        // Stamp runs after the headers are set and before sending; Observe runs on the response
        // before its status is checked, so it also sees error responses.
        PlanSignal.Shared.Stamp(req);
        HttpResponseMessage resp;
        // This uses the default completion option, so the full response is buffered before
        // SendAsync returns. isTimeout is true only for a cancellation the caller did not request,
        // but caller cancellation is still wrapped as Network.
        try { resp = await _http.SendAsync(req, ct).ConfigureAwait(false); }
        catch (Exception ex) { throw new ProxyException(ProxyFailure.Network, ex.Message, isTimeout: ex is OperationCanceledException && !ct.IsCancellationRequested, innerException: ex); }

        PlanSignal.Shared.Observe(resp);
        using (resp)
        {
            if (resp.StatusCode == System.Net.HttpStatusCode.OK)
            {
                // The whole clip is returned as one array, and the balance comes from the
                // X-Credits-Balance header, or null when that header is missing or unparsable.
                byte[] audio = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
                return new Result(audio, ReadBalance(resp));
            }
            // The body reader is passed as a delegate, so the body is read only when the status is
            // 400, and here it is read without a size bound.
            throw await FailureForStatusAsync(resp, tier, () => resp.Content.ReadAsStringAsync(ct)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Maps a non-OK status: 401 = unauthorized, 402 = insufficient credits (the caller is
    /// notified first), 400 = {"error":code} invalid request, 502 = provider error, anything
    /// else = server failure with its Retry-After.
    /// </summary>
    private async Task<ProxyException> FailureForStatusAsync(HttpResponseMessage resp, ProxyTtsTier tier, Func<Task<string>> readBody)
    {
        // The status code is compared as an int, so codes with no HttpStatusCode member still
        // reach the default case.
        switch ((int)resp.StatusCode)
        {
            case 401:
                return new ProxyException(ProxyFailure.Unauthorized, statusCode: 401);
            case 402:
                // The callback runs synchronously before the exception is returned, so the
                // caller's out-of-credits state is set before the throw.
                _onInsufficientCredits?.Invoke(tier);
                return new ProxyException(ProxyFailure.InsufficientCredits, statusCode: 402);
            case 400:
                string body = await readBody().ConfigureAwait(false);
                // When the body is not JSON, has no "error" property or holds JSON null, the
                // message falls back to "bad_request".
                return new ProxyException(ProxyFailure.BadRequest, ErrorCode(body) ?? "bad_request", statusCode: 400);
            case 502:
                return new ProxyException(ProxyFailure.ProviderError, statusCode: 502);
            default:
                int s = (int)resp.StatusCode;
                // Any other status, such as 429 or 503, becomes a Server failure that carries the
                // parsed Retry-After, when there is one, for the caller's backoff.
                return new ProxyException(ProxyFailure.Server, $"status {s}", statusCode: s, retryAfter: RetryAfterOf(resp));
        }
    }

    /// <summary>Retry-After seconds → TimeSpan.</summary>
    private static TimeSpan? RetryAfterOf(HttpResponseMessage response)
    {
        // Retry-After comes in two forms: a delta in seconds, or an HTTP date.
        var ra = response.Headers.RetryAfter;
        // A zero or negative delta is ignored rather than returned.
        if (ra?.Delta is { } d && d > TimeSpan.Zero) return d;
        // A date is turned into the time left from now: a date 30 seconds ahead gives about 30
        // seconds, and a past date gives null.
        return ra?.Date is { } at ? at - DateTimeOffset.UtcNow is { } left && left > TimeSpan.Zero ? left : null : null;
    }

    /// <summary>
    /// Every value other than Best, including any undefined enum value, is sent as "medium".
    /// </summary>
    public static string Serialize(ProxyTtsTier tier) => tier == ProxyTtsTier.Best ? "best" : "medium";

    /// <summary>The credit balance stamped on a success response, if present.</summary>
    internal static decimal? ReadBalance(HttpResponseMessage resp) =>
        resp.Headers.TryGetValues("x-credits-balance", out var values)
        && decimal.TryParse(values.FirstOrDefault(), NumberStyles.Number, CultureInfo.InvariantCulture, out var balance)
            ? balance : null;

    /// <summary>The proxy's {"error":code} body → code; unreadable body → null.</summary>
    internal static string? ErrorCode(string body)
    {
        // A non-object root makes TryGetProperty throw, and a non-string "error" makes GetString
        // throw; both land in the catch and return null, as malformed JSON does.
        try { using var doc = JsonDocument.Parse(body); return doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : null; }
        catch { return null; }
    }

    // ── Streaming segments (POST /tts) ──

    /// <summary>Cached capability for the next request: the cached answer immediately, plus
    /// a fire-and-forget probe when the cache admits one.</summary>
    public bool? SupportsStreamingSegments => Capabilities.SupportsStreamingSegments;
    /// <summary>
    /// The cached answer is read before the probe starts, so a probe begun here only affects later
    /// calls; null means the cache has no answer yet.
    /// </summary>
    public bool? StreamingSegmentsForNextRead()
    {
        bool? answer = Capabilities.SupportsStreamingSegments;
        // TryBeginProbe(false) asks for a background probe. It runs on the thread pool with no
        // cancellation, and RunProbeAsync catches its own errors, so nothing escapes unobserved.
        if (Capabilities.TryBeginProbe(false))
            _ = Task.Run(() => RunProbeAsync(CancellationToken.None));
        return answer;
    }

    /// <summary>Limits per segments request: the joined text at most 8000 UTF-16 units,
    /// at most 50 segments.</summary>
    public const int MaxUnitsPerStreamCall = 8_000;
    /// <summary>
    /// StreamBodyJson enforces both this and MaxUnitsPerStreamCall before any network work.
    /// </summary>
    public const int MaxSegmentsPerCall = 50;

    /// <summary>Request body for segments mode: the segment texts joined with one space,
    /// the tier's engine value, the first segment's voice at top level, and a "segments"
    /// array only when the segments' voices differ. Pure so it can be checked without a
    /// network call.</summary>
    public static string StreamBodyJson(IReadOnlyList<ProxyTtsSegment> segments, ProxyTtsTier tier)
    {
        // The checks run in order: null list, empty list, segment count, then the joined length.
        ArgumentNullException.ThrowIfNull(segments);
        if (segments.Count == 0)
            throw new ArgumentException("A request needs at least one segment.", nameof(segments));
        if (segments.Count > MaxSegmentsPerCall) throw new ArgumentException($"At most {MaxSegmentsPerCall} segments per request.", nameof(segments));
        // The joining spaces count toward the limit, so two segments of 4000 units each join to
        // 8001 and are rejected.
        string joined = string.Join(' ', segments.Select(s => s.Text));
        if (joined.Length > MaxUnitsPerStreamCall)
            throw new ArgumentException($"At most {MaxUnitsPerStreamCall} UTF-16 units per request.", nameof(segments));

        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteString("text", joined);
            w.WriteString("engine", Serialize(tier));
            // The top-level voice always comes from the first segment and is left out when that
            // voice is null or empty.
            if (!string.IsNullOrEmpty(segments[0].Voice))
                w.WriteString("voice", segments[0].Voice);
            // Null voices count as empty, and more than one distinct value triggers the array.
            // Voices [A, A] send only the joined text, while [A, null] or [A, B] also send each
            // segment with its own voice.
            if (segments.Select(s => s.Voice ?? "").Distinct(StringComparer.Ordinal).Skip(1).Any())
            {
                w.WriteStartArray("segments");
                foreach (var seg in segments)
                {
                    w.WriteStartObject();
                    w.WriteString("text", seg.Text);
                    if (!string.IsNullOrEmpty(seg.Voice))
                        w.WriteString("voice", seg.Voice);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>Segments request (POST /tts). Same auth/status handling as
    /// SynthesizeBasicStreamAsync; the error body is read with a bounded time and size.</summary>
    public async Task<ProxyTtsStream> SynthesizeStreamAsync(
        IReadOnlyList<ProxyTtsSegment> segments, ProxyTtsTier tier, CancellationToken ct = default)
    {
        // The order matches the basic path: the body is validated first, then the token is
        // fetched, and caller cancellation passes through.
        string body = StreamBodyJson(segments, tier);
        string token;
        try { token = await _tokenProvider(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { throw new ProxyException(ProxyFailure.Engine, innerException: ex); }

        var req = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "tts"))
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
            Version = System.Net.HttpVersion.Version20,
            VersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
        };
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        // Stamp and Observe bracket the send as they do in SynthesizeAsync; Observe runs before
        // the status check.
        PlanSignal.Shared.Stamp(req);

        HttpResponseMessage resp;
        try { resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { req.Dispose(); throw; }
        catch (Exception ex) { req.Dispose(); throw new ProxyException(ProxyFailure.Network, ex.Message, isTimeout: ex is OperationCanceledException, innerException: ex); }
        PlanSignal.Shared.Observe(resp);

        // Unlike the basic path, errors go through FailureForStatusAsync, so 402 fires the credits
        // callback, 400 reports the proxy's code and other statuses carry Retry-After.
        if (resp.StatusCode != System.Net.HttpStatusCode.OK)
        {
            // Bound the drain: a peer trickling error bytes must not pin the call.
            using (req) using (resp)
                throw await FailureForStatusAsync(resp, tier, () => ReadErrorBodyAsync(resp, StreamIdleTimeout, ct)).ConfigureAwait(false);
        }

        // On success the request and response pass to ProxyTtsStream, just as in the basic path.
        try
        {
            Stream s = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            return new ProxyTtsStream(req, resp, s, StreamIdleTimeout);
        }
        catch (Exception ex)
        {
            resp.Dispose(); req.Dispose();
            if (ex is OperationCanceledException && ct.IsCancellationRequested) throw;
            throw new ProxyException(ProxyFailure.Network, ex.Message, innerException: ex);
        }
    }

    // ── Prewarm (token + capability probe) ──

    /// <summary>Best-effort prewarm: fetches the token and runs one /healthz capability
    /// probe. Every failure is swallowed: prewarm must never surface to the reader.</summary>
    public async Task PrewarmAsync(CancellationToken ct = default)
    {
        // Both tasks start together, so the token fetch and the probe overlap; the outer catch is
        // a second guard, since each task already catches its own errors.
        try { await Task.WhenAll(WarmTokenAsync(ct), ProbeCapabilitiesAsync(ct)).ConfigureAwait(false); } catch { /* fail open */ }
    }

    /// <summary>Capability handshake only: skipped when the cache doesn't admit a probe.</summary>
    public async Task ProbeCapabilitiesAsync(CancellationToken ct = default)
    {
        // A forced claim lets an explicit probe skip the staleness test; when
        // admission is refused this returns at once with no request.
        if (!Capabilities.TryBeginProbe(force: true)) return;
        await RunProbeAsync(ct).ConfigureAwait(false);
    }

    /// <summary>The probe proper, outside the admission gate: GET /healthz; a health body
    /// records its features, anything else records a failure.</summary>
    private async Task RunProbeAsync(CancellationToken ct)
    {
        try
        {
            // The linked source ends the probe when the caller cancels or when
            // ProxyCapabilities.ProbeTimeout elapses, whichever comes first.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(ProxyCapabilities.ProbeTimeout);
            var req = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "healthz"))
            {
                // HTTP/2-first like the real calls.
                Version = System.Net.HttpVersion.Version20,
                VersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
            };
            using (req)
            using (var resp = await _http.SendAsync(req, timeout.Token).ConfigureAwait(false))
            {
                // Every outcome ends in exactly one of RecordAnswer, RecordFailure or EndProbe,
                // which closes the probe that TryBeginProbe opened.
                if (resp.StatusCode != System.Net.HttpStatusCode.OK) { Capabilities.RecordFailure(); return; }
                string body = await resp.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
                // A 200 response whose body is not recognized as a health body counts as a
                // failure, not as an answer with no features.
                if (ProxyCapabilities.IsHealthBody(body))
                    Capabilities.RecordAnswer(ProxyCapabilities.FeaturesOf(body));
                else
                    Capabilities.RecordFailure();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { Capabilities.EndProbe(); }
        catch { Capabilities.RecordFailure(); /* fail open */ }
    }

    /// <summary>Token warmth bounded to a few seconds: never delays the reader.</summary>
    private async Task WarmTokenAsync(CancellationToken ct)
    {
        try
        {
            // The token is fetched only to warm the provider and is then discarded; the 10 second
            // cap keeps a slow provider from holding up PrewarmAsync.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            await _tokenProvider(timeout.Token).ConfigureAwait(false);
        }
        catch { /* the first real call pays */ }
    }

    /// <summary>Reads an error body bounded to 16 KiB and to the given time. Fails with empty
    /// so error mapping still works; only the caller's own cancellation propagates.</summary>
    private static async Task<string> ReadErrorBodyAsync(HttpResponseMessage resp, TimeSpan timeout, CancellationToken ct)
    {
        // The linked source stops the read after the given time or on caller cancellation;
        // StreamIdleTimeout is used as the limit here.
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(ct);
        bounded.CancelAfter(timeout);
        try
        {
            await using var stream = await resp.Content.ReadAsStreamAsync(bounded.Token).ConfigureAwait(false);
            // The loop reads until the 16 KiB buffer is full or the stream ends, and any bytes
            // after that are left unread.
            byte[] buf = new byte[16 * 1024]; int total = 0;
            while (total < buf.Length)
            {
                int n = await stream.ReadAsync(buf.AsMemory(total, buf.Length - total), bounded.Token).ConfigureAwait(false);
                if (n == 0) break; total += n;
            }
            // A multi-byte character cut off at the 16 KiB boundary decodes as a replacement
            // character, which the JSON parse in ErrorCode then rejects.
            return Encoding.UTF8.GetString(buf, 0, total);
        }
        catch (Exception ex) when (ex is OperationCanceledException && ct.IsCancellationRequested) { throw; }
        catch { return ""; }
    }

    /// <summary>A decimal header value, parsed culture-invariant with NumberStyles.Number;
    /// null when absent or unparsable.</summary>
    internal static decimal? ReadDecimalHeader(HttpResponseMessage resp, string name) =>
        resp.Headers.TryGetValues(name, out var values)
        && decimal.TryParse(values.FirstOrDefault(), NumberStyles.Number, CultureInfo.InvariantCulture, out var v)
            ? v : null;

    /// <summary>X-TTS-Model trimmed, null when absent/blank.</summary>
    internal static string? ReadModel(HttpResponseMessage resp)
    {
        // Only the first header value is used; a missing header, or one that is all whitespace,
        // gives null.
        string? value = resp.Headers.TryGetValues("x-tts-model", out var values) ? values.FirstOrDefault()?.Trim() : null;
        return value is { Length: > 0 } ? value : null;
    }

    /// <summary>A complete paid clip plus the post-charge balance.</summary>
    public sealed record Result(byte[] Mp3, decimal? Balance);
}
