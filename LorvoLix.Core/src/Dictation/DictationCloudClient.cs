/*
 * Sends a dictated text to the proxy's AI task for cleanup (punctuation, spelling, misheard
 * words) and reads the tidied text and the balance back. A plan that does not cover the cleanup
 * and has no free tries left is thrown as PlanRequiredException, so dictation can type the text as
 * heard and say why once. Any other failure of the service is logged and answers null: the text is
 * then typed as it was heard.
 */
using System.Text.Json;
using LorvoLix.Core.Ai;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Licensing;

namespace LorvoLix.Core.Dictation;

/// <summary>The AI service's cleanup of dictated text.</summary>
public sealed class DictationCloudClient
{
    /// <summary>A cleanup is short: the text waits for it after the key is let go.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    private readonly Func<CancellationToken, Task<string?>> _tokenProvider;
    private readonly Uri _baseUrl;
    private readonly HttpClient _http;
    private readonly FeatureTrialCounts? _trialCounts;
    private readonly Action<string> _log;

    public DictationCloudClient(Func<CancellationToken, Task<string?>> tokenProvider, Uri? baseUrl = null,
        HttpClient? http = null, FeatureTrialCounts? trialCounts = null, Action<string>? log = null)
    {
        _tokenProvider = tokenProvider;
        _baseUrl = baseUrl ?? AiEndpoint.DefaultBaseUrl;
        _http = http ?? new HttpClient { Timeout = Timeout };
        _trialCounts = trialCounts;
        _log = log ?? (_ => { });
    }

    /// <summary>The task and the dictated text.</summary>
    public static IReadOnlyDictionary<string, string> RequestBody(string text) => new Dictionary<string, string>
    {
        ["task"] = "dictation_cleanup",
        ["text"] = text,
    };

    /// <summary>
    /// The tidied text and the balance left, or null when the service failed or answered with no
    /// text.
    /// </summary>
    /// <exception cref="PlanRequiredException">The plan has no cleanup and its free tries are used.</exception>
    public async Task<Cleaned?> CleanupAsync(string text, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            using var response = await AiEndpoint.PostAsync(_http, _baseUrl, _tokenProvider, RequestBody(text),
                streaming: false, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            _trialCounts?.NoteResponse(response, PremiumFeature.DictationCleanup);
            return Decode((int)response.StatusCode, body, AiEndpoint.RetryAfterHeader(response), _trialCounts);
        }
        catch (AiException failure) when (failure is { Kind: AiFailure.PlanRequired, Refusal: { } refusal })
        {
            throw new PlanRequiredException(refusal);
        }
        catch (AiException failure)
        {
            _log($"[dictation] the cleanup failed ({failure.Kind}): {failure.Message}");
            return null;
        }
        catch (Exception failure) when (failure is HttpRequestException or IOException
                                        || failure is OperationCanceledException && !ct.IsCancellationRequested)
        {
            _log($"[dictation] the cleanup did not arrive: {failure.Message}");
            return null;
        }
    }

    /// <summary>
    /// A reply judged without the network: an <see cref="AiException"/> for a refusal, null for a
    /// body without a usable "cleaned" string.
    /// </summary>
    public static Cleaned? Decode(int status, string body, string? retryAfter = null, FeatureTrialCounts? trialCounts = null)
    {
        if (AiEndpoint.FailureFor(status, body, retryAfter, trialCounts) is { } failure)
            throw failure;
        try
        {
            using var json = JsonDocument.Parse(body);
            return json.RootElement.ValueKind == JsonValueKind.Object
                && json.RootElement.TryGetProperty("cleaned", out var cleaned)
                && cleaned.ValueKind == JsonValueKind.String
                && cleaned.GetString() is { } value && !string.IsNullOrWhiteSpace(value)
                ? new Cleaned(value, CreditAmount.Parse(json.RootElement, "balance"))
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The tidied text, and the credit left when the reply says.</summary>
    public sealed record Cleaned(string Text, decimal? Balance);
}
