/*
 * The proxy's AI task endpoint, shared by the proofread and summary clients. PostAsync asks the
 * token provider for a bearer token, posts the task body as JSON to "ai" under the base address and
 * hands the response back unread, so a streaming caller reads its body as it arrives. FailureFor
 * turns a reply's status and body into the AiException the clients throw, notes a plan refusal's
 * trial counter on the way, and gives null for a success.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using LorvoLix.Core.Cloud;

namespace LorvoLix.Core.Ai;

public static class AiEndpoint
{
    /// <summary>
    /// A development server for the AI tasks, set in a developer's build or a test; null in the
    /// shipped app. While it is set, the balances it reports are not the account's.
    /// </summary>
    public static Uri? DevServerUrl { get; set; }

    /// <summary>Where the AI tasks go: the development server when one is set, else the proxy.</summary>
    public static Uri DefaultBaseUrl => DevServerUrl ?? CloudConfig.ProxyUrl;

    /// <summary>The path of the task endpoint under the base address.</summary>
    public const string Path = "ai";

    /// <summary>
    /// Sends one task. Throws <see cref="AiException"/> when no token can be had (NotSignedIn,
    /// Unauthorized, Network) or the request cannot be sent (Network); a cancelled
    /// <paramref name="ct"/> passes through. The caller disposes the response.
    /// </summary>
    public static async Task<HttpResponseMessage> PostAsync(HttpClient http, Uri baseUrl,
        Func<CancellationToken, Task<string?>> tokenProvider, IReadOnlyDictionary<string, string> body,
        bool streaming, CancellationToken ct, IReadOnlyDictionary<string, string>? headers = null)
    {
        string? token;
        try { token = await tokenProvider(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (SupabaseAuthException e) when (e.Kind == AuthFailure.Network)
        {
            throw new AiException(AiFailure.Network, e.Message, inner: e);
        }
        catch (SupabaseAuthException e) when (e.Kind is AuthFailure.SessionRevoked or AuthFailure.InvalidCredentials)
        {
            throw new AiException(AiFailure.Unauthorized, e.Message, inner: e);
        }
        catch (Exception e)
        {
            throw new AiException(AiFailure.NotSignedIn, e.Message, inner: e);
        }
        if (string.IsNullOrEmpty(token)) throw new AiException(AiFailure.NotSignedIn);

        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUrl, Path))
        {
            Content = JsonContent.Create(body),
        };
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        if (streaming) request.Headers.TryAddWithoutValidation("Accept", "text/event-stream");
        foreach (var (name, value) in headers ?? new Dictionary<string, string>())
            request.Headers.TryAddWithoutValidation(name, value);
        try
        {
            // A stream is handed back as soon as its headers arrive.
            return await http.SendAsync(request,
                streaming ? HttpCompletionOption.ResponseHeadersRead : HttpCompletionOption.ResponseContentRead,
                ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e)
        {
            // A cancellation the caller did not ask for is the client's own timeout.
            throw new AiException(AiFailure.Network, e.Message, timedOut: e is OperationCanceledException, inner: e);
        }
    }

    /// <summary>The raw Retry-After header of a reply, for <see cref="FailureFor"/>.</summary>
    public static string? RetryAfterHeader(HttpResponseMessage response) =>
        response.Headers.TryGetValues("Retry-After", out var values) ? values.FirstOrDefault() : null;

    /// <summary>
    /// Null for a success. Otherwise 401 Unauthorized, 402 InsufficientCredits, 403 plan_required
    /// PlanRequired (its trial counter noted first; any other 403 Unauthorized), 400 or 413 TooLong,
    /// 429 RateLimited, 502 ProviderError and anything else Server.
    /// </summary>
    public static AiException? FailureFor(int status, string body, string? retryAfter = null,
        FeatureTrialCounts? trialCounts = null)
    {
        if (status is >= 200 and < 300) return null;
        var code = ErrorCode(body);
        var charged = ReadCharged(body) > 0m;
        AiException Failure(AiFailure kind, PlanRequired? refusal = null, TimeSpan? wait = null) =>
            new(kind, code ?? $"status {status}", code, refusal, charged: charged, retryAfter: wait);
        switch (status)
        {
            case 401:
                return Failure(AiFailure.Unauthorized);
            case 402:
                return Failure(AiFailure.InsufficientCredits);
            case 403:
                if (PlanRequired.Parse(status, body) is not { } refusal) return Failure(AiFailure.Unauthorized);
                trialCounts?.Note(refusal);
                return Failure(AiFailure.PlanRequired, refusal);
            case 400 or 413:
                return Failure(AiFailure.TooLong);
            case 429:
                return Failure(AiFailure.RateLimited, wait: RetryAfter(retryAfter));
            case 502:
                return Failure(AiFailure.ProviderError);
            default:
                return Failure(AiFailure.Server);
        }
    }

    /// <summary>A Retry-After value in seconds or as an HTTP date, as a wait from now.</summary>
    private static TimeSpan? RetryAfter(string? header)
    {
        if (int.TryParse(header, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds))
            return seconds > 0 ? TimeSpan.FromSeconds(seconds) : null;
        return DateTimeOffset.TryParse(header, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
            && at - DateTimeOffset.UtcNow is { } left && left > TimeSpan.Zero
            ? left
            : null;
    }

    /// <summary>The body's <c>error</c> string; null for a body that is not such JSON.</summary>
    internal static string? ErrorCode(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static decimal? ReadCharged(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object ? CreditAmount.Parse(doc.RootElement, "charged") : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
