/*
 * Sends one telemetry batch as a bearer-authenticated JSON POST and turns every failure into a
 * single exception type whose Kind, status and retry delay tell the caller whether to retry, back
 * off or drop the batch. The token-less UploadAsync gets a token through AccessTokenAsync, which
 * wraps the injected provider, and then hands off to the token-taking overload that does the
 * actual work. A failure before any response becomes Network, 401/403 become Unauthorized, and any
 * other non-2xx becomes Server, while cancellation passes through untouched. On a 2xx,
 * AcceptedEventNames filters the response body down to the names this client advertises. The
 * uploader holds only the base URL, the token callback and the client, and keeps no per-call
 * state.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using LorvoLix.Core.Cloud;

namespace LorvoLix.Core.Telemetry;

/// <summary>
/// The single error type POST /api/telemetry's failures are reported through, so callers can trust a batch on a 2xx, retry on
/// network trouble, and back off on a 429/5xx.
/// </summary>
public sealed class TelemetryUploadException : Exception
{
    /// <param name="message">What went wrong; null gives a message naming the kind and status.</param>
    public TelemetryUploadException(TelemetryUploadFailure kind, int statusCode, string? message, TimeSpan? retryAfter)
        : base(message ?? $"telemetry upload failed: {kind} ({statusCode})")
    {
        Kind = kind;
        StatusCode = statusCode;
        RetryAfter = retryAfter;
    }

    /// <summary>
    /// Which failure category applied; IsPermanent reads it together with StatusCode, so only
    /// Server failures can ever be permanent.
    /// </summary>
    public TelemetryUploadFailure Kind { get; }

    /// <summary>The HTTP status, for <see cref="TelemetryUploadFailure.Server"/> (and the 401/403 of <see cref="TelemetryUploadFailure.Unauthorized"/>); 0 for <see cref="TelemetryUploadFailure.Network"/>.</summary>
    public int StatusCode { get; }

    /// <summary>How long the server asked to wait before the next attempt, parsed from <c>Retry-After</c> (seconds or an HTTP-date); <c>null</c> when absent or unreadable.</summary>
    public TimeSpan? RetryAfter { get; }

    /// <summary>True for a 4xx other than 401/403/408/429: a malformed or oversize batch the client should drop, not retry.</summary>
    public bool IsPermanent => Kind is TelemetryUploadFailure.Server
        && StatusCode is >= 400 and < 500 and not 408 and not 429;
}

/// <summary>
/// Uploads one <see cref="TelemetryBatch"/> to <c>POST /api/telemetry</c>. Keeps no retry state of its own: a failed upload
/// throws <see cref="TelemetryUploadException"/> for the caller to decide what to do.
/// An <see cref="HttpClient"/> is injected so a production caller can keep one long-lived <see cref="HttpClient"/> and pass it
/// in, and a test can pass a client backed by a test <see cref="HttpMessageHandler"/>. The access token is supplied by a
/// callback rather than stored here so this class never sees the refresh token itself.
/// </summary>
public sealed class TelemetryUploader
{
    /// <summary>
    /// One shared empty result, returned for empty batches, unreadable bodies and unparseable JSON;
    /// callers only see it as a read-only set.
    /// </summary>
    private static readonly IReadOnlySet<string> NoNames = new HashSet<string>(StringComparer.Ordinal);

    private readonly Uri _baseUrl;
    /// <summary>
    /// Invoked on every token-less UploadAsync call; the token is never cached here.
    /// </summary>
    private readonly Func<CancellationToken, Task<string>> _tokenProvider;
    private readonly HttpClient _http;

    /// <param name="baseUrl">Control plane URL; defaults to <see cref="CloudConfig.ControlPlaneUrl"/>.</param>
    /// <param name="http">The client to send through; defaults to a fresh one with a 20-second timeout.</param>
    public TelemetryUploader(
        Func<CancellationToken, Task<string>> tokenProvider,
        Uri? baseUrl = null,
        HttpClient? http = null)
    {
        _tokenProvider = tokenProvider;
        _baseUrl = baseUrl ?? CloudConfig.ControlPlaneUrl;
        // The 20-second timeout of this default client surfaces from SendAsync as a
        // TaskCanceledException, which is an OperationCanceledException, so it is rethrown as-is
        // rather than classified as Network.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    }

    /// <summary>
    /// Sends <paramref name="batch"/> exactly as given: 2xx on success, <see cref="TelemetryUploadException"/> otherwise.
    /// Empty batches return empty without a request because the caller should not fetch a token or send an empty header-only body.
    /// </summary>
    /// <returns>
    /// The event names in the response's <c>acceptedEventNames</c> that this client advertises in <see cref="TelemetryEventNames.Advertised"/>,
    /// so the caller counts only events the server confirmed it accepted. A newer server might accept event names this client does
    /// not send; ignoring the unknown rather than failing on it keeps a client from ever reporting an upload the server did not take.
    /// Empty when the response body could not be read or did not parse as the documented shape at all; the 2xx status alone is
    /// still enough for the caller to mark the batch delivered.
    /// </returns>
    public async Task<IReadOnlySet<string>> UploadAsync(TelemetryBatch batch, CancellationToken ct = default)
    {
        // Checked before the token fetch, so an empty batch costs neither a provider call nor a
        // request.
        if (batch.IsEmpty) return NoNames;

        var accessToken = await AccessTokenAsync(ct).ConfigureAwait(false);
        return await UploadAsync(batch, accessToken, ct).ConfigureAwait(false);
    }

    /// <summary>Fetches the access token, raising the same <see cref="TelemetryUploadException"/> a failed POST would: <see cref="TelemetryUploadFailure.Unauthorized"/> when the token provider itself throws; a cancellation passes through unchanged.</summary>
    public async Task<string> AccessTokenAsync(CancellationToken ct = default)
    {
        try
        {
            return await _tokenProvider(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only the provider's message is passed on, and status 0 marks that no HTTP exchange
            // took place.
            throw new TelemetryUploadException(TelemetryUploadFailure.Unauthorized, 0, ex.Message, retryAfter: null);
        }
    }

    /// <summary>
    /// Uploads with an already-fetched access token, so a caller sending several batches can reuse a single token fetch
    /// instead of fetching one per batch.
    /// </summary>
    public async Task<IReadOnlySet<string>> UploadAsync(TelemetryBatch batch, string accessToken, CancellationToken ct = default)
    {
        // Repeated here because this overload is public and can be called directly with a reused
        // token.
        if (batch.IsEmpty) return NoNames;

        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "api/telemetry"));
        request.Content = new StringContent(batch.ToJson(), Encoding.UTF8, "application/json");
        // TryAddWithoutValidation adds the raw header value without parsing it as an
        // authentication header.
        request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {accessToken}");
        // Declared outside the try so that the response can be disposed by the using block after
        // the send succeeds.
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A cancelled/timed-out request rethrows unchanged (OperationCanceledException), and the caller decides whether
            // its own cancellation means "shutting down" or "retry later". Anything else (DNS failure, connection
            // refused/reset, TLS handshake failure, HttpRequestException) left no HTTP response at all, so it is Network.
            throw new TelemetryUploadException(TelemetryUploadFailure.Network, 0, ex.Message, retryAfter: null);
        }

        // Disposes the response on every path below, including the two throws.
        using (response)
        {
            var status = (int)response.StatusCode;

            // Tested before IsSuccessStatusCode so that 401/403 become Unauthorized rather than
            // Server, which also keeps them out of IsPermanent.
            if (status is 401 or 403)
            {
                throw new TelemetryUploadException(TelemetryUploadFailure.Unauthorized, status, message: null, retryAfter: null);
            }

            // Any other status outside 200-299 lands here. For example, 413 gives Server with
            // IsPermanent true, while 503 or 429 give Server with a retry delay.
            if (!response.IsSuccessStatusCode)
            {
                throw new TelemetryUploadException(
                    TelemetryUploadFailure.Server, status, message: null, retryAfter: RetryAfter(response));
            }

            string body;
            try
            {
                // After a 2xx, a failed body read yields an empty set instead of an exception, so
                // the batch still counts as delivered; cancellation still propagates.
                body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return NoNames;
            }
            return AcceptedEventNames(body);
        }
    }

    /// <summary>
    /// The event names from <c>acceptedEventNames</c> in the response body that this client advertises, used only for counting.
    /// See <see cref="UploadAsync(TelemetryBatch, CancellationToken)"/> for why unknown names are dropped rather than counted.
    /// </summary>
    public static IReadOnlySet<string> AcceptedEventNames(string body)
    {
        // Null, empty or whitespace bodies skip parsing altogether.
        if (string.IsNullOrWhiteSpace(body)) return NoNames;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // A root that is not an object, a missing property, or a non-array value all give the
            // empty set. For example, {"acceptedEventNames":"tts"} and a bare [] both return
            // empty.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("acceptedEventNames", out var accepted)
                || accepted.ValueKind != JsonValueKind.Array)
            {
                return NoNames;
            }

            // Ordinal set, so a name that appears several times in the response is counted once.
            var result = new HashSet<string>(StringComparer.Ordinal);
            foreach (var name in accepted.EnumerateArray())
            {
                // Non-string entries such as numbers or nulls are skipped without failing the
                // whole response.
                if (name.ValueKind != JsonValueKind.String) continue;
                var value = name.GetString();
                if (value is not null && TelemetryEventNames.Advertised.Contains(value)) result.Add(value);
            }
            return result;
        }
        catch (JsonException)
        {
            // Malformed JSON thrown by JsonDocument.Parse ends here as the empty set.
            return NoNames;
        }
    }

    private static TimeSpan? RetryAfter(HttpResponseMessage response)
    {
        var header = response.Headers.RetryAfter;
        // The seconds form is returned as-is, so Retry-After: 120 gives two minutes.
        if (header?.Delta is { } delta) return delta;
        if (header?.Date is { } dateOffset)
        {
            // The date form is measured against the local clock and clamped at zero when the date
            // has already passed, so a past date means retry now.
            var wait = dateOffset - DateTimeOffset.UtcNow;
            return wait > TimeSpan.Zero ? wait : TimeSpan.Zero;
        }

        // A 429 with no Retry-After still needs *some* wait -- otherwise the caller retries on its very next tick.
        return response.StatusCode == HttpStatusCode.TooManyRequests ? TimeSpan.FromMinutes(5) : null;
    }
}
