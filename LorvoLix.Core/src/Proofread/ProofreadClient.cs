/*
 * Sends one piece of text to the backend's proofread task and turns the reply into a Result or an
 * AiException. ProofreadAsync short-circuits the tour's sample texts, posts the request with a
 * per-run header, reads the body, lets the optional trial counter see the response, and passes the
 * status and body to Decode. Decode is static, so a reply can be judged without the network.
 * Message turns a failure kind into the text the reader sees.
 */
using System.Net.Http;
using System.Text.Json;
using LorvoLix.Core.Ai;

namespace LorvoLix.Core.Proofread;

/// <summary>
/// The backend's proofreader: sends a text for correction in Hebrew and reads back
/// the corrected version.
/// </summary>
public sealed class ProofreadClient
{
    /// <summary>
    /// Long enough for the longest piece to be corrected and come back, and no
    /// longer: a run that fails should say so rather than sit for minutes.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(100);

    private readonly Uri _baseUrl;
    private readonly Func<CancellationToken, Task<string?>> _tokenProvider;
    private readonly HttpClient _http;
    private readonly LorvoLix.Core.Cloud.FeatureTrialCounts? _trialCounts;

    public ProofreadClient(Func<CancellationToken, Task<string?>> tokenProvider, Uri? baseUrl = null, HttpClient? http = null,
        LorvoLix.Core.Cloud.FeatureTrialCounts? trialCounts = null)
    {
        _tokenProvider = tokenProvider;
        _trialCounts = trialCounts;
        _baseUrl = baseUrl ?? AiEndpoint.DefaultBaseUrl;
        // Timeout applies only to the client created here; an injected HttpClient keeps its own.
        _http = http ?? new HttpClient { Timeout = Timeout };
    }

    /// <summary>
    /// The task and language are fixed; only the text varies between requests.
    /// </summary>
    public static IReadOnlyDictionary<string, string> RequestBody(string text) => new Dictionary<string, string>
    {
        ["task"] = "proofread",
        ["text"] = text,
        ["lang"] = "he",
    };

    /// <summary>Lets the worker tell the requests of one run apart from separate ones.</summary>
    public static string TrialRunValue(Guid trialRun) => trialRun.ToString("D");

    public async Task<Result> ProofreadAsync(string text, Guid trialRun, CancellationToken ct = default)
    {
        // The tour's text goes to no-one: its corrected version is replayed.
        if (LorvoLix.Core.Tour.TourSamples.CannedProofread(text) is { } canned)
            return new Result(canned, null, null);
        // Every request of one run carries the same x-trial-run value, the Guid in its hyphenated
        // form. A canned tour answer sends nothing and carries no charge or balance.
        using var response = await AiEndpoint.PostAsync(_http, _baseUrl, _tokenProvider, RequestBody(text),
            streaming: false, ct, new Dictionary<string, string> { ["x-trial-run"] = TrialRunValue(trialRun) })
            .ConfigureAwait(false);

        string body;
        // A cancellation the caller asked for passes through unchanged. Any other failure while
        // reading, including a timeout, becomes Interrupted, with the original exception kept as
        // inner.
        try { body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) { throw new AiException(AiFailure.Interrupted, e.Message, inner: e); }

        // This runs before Decode, so the trial counts also see error responses that Decode then
        // throws on.
        _trialCounts?.NoteResponse(response, LorvoLix.Core.Licensing.PremiumFeature.Proofread);
        return Decode((int)response.StatusCode, body, AiEndpoint.RetryAfterHeader(response), _trialCounts);
    }

    public static Result Decode(int status, string body, string? retryAfter = null,
        LorvoLix.Core.Cloud.FeatureTrialCounts? trialCounts = null)
    {
        // Status-level failures are judged by AiEndpoint first and take priority over anything in
        // the body.
        if (AiEndpoint.FailureFor(status, body, retryAfter, trialCounts) is { } failure)
            throw failure;

        try
        {
            using var json = JsonDocument.Parse(body);
            // The reply must be a JSON object with a non-blank string in "corrected". An empty or
            // whitespace answer is treated as malformed, not as deleting the text.
            if (json.RootElement.ValueKind == JsonValueKind.Object
                && json.RootElement.TryGetProperty("corrected", out var corrected)
                && corrected.ValueKind == JsonValueKind.String
                && corrected.GetString() is { } text
                && !string.IsNullOrWhiteSpace(text))
            {
                // The corrected string is returned untrimmed. The charged and balance amounts are
                // read from the same object.
                return new Result(text,
                    LorvoLix.Core.Cloud.CreditAmount.Parse(json.RootElement, "charged"),
                    LorvoLix.Core.Cloud.CreditAmount.Parse(json.RootElement, "balance"));
            }
        }
        catch (JsonException e)
        {
            throw new AiException(AiFailure.MalformedResponse, inner: e);
        }

        // Reached when the body parsed as JSON but had no usable "corrected" field.
        throw new AiException(AiFailure.MalformedResponse);
    }

    /// <summary>
    /// NotSignedIn and Unauthorized share one message, as do Interrupted and Network. Any kind not
    /// listed gets the generic failure text.
    /// </summary>
    public static string Message(AiException failure) => failure.Kind switch
    {
        AiFailure.NotSignedIn or AiFailure.Unauthorized => Localization.Loc.L("Sign in to your account to proofread."),
        AiFailure.InsufficientCredits => Localization.Loc.L("Not enough credits to proofread this text."),
        AiFailure.TooLong => Localization.Loc.L("The selected text is too long."),
        AiFailure.RateLimited => Localization.Loc.L("Too many requests. Try again in a minute."),
        AiFailure.Interrupted or AiFailure.Network => Localization.Loc.L("No connection to the server. Check the internet and try again."),
        AiFailure.PlanRequired => LorvoLix.Core.Licensing.PremiumFeatureCopy.LockedMessage(LorvoLix.Core.Licensing.PremiumFeature.Proofread),
        _ => Localization.Loc.L("Proofreading failed. Try again."),
    };

    /// <summary>What came back: the corrected text, and the credits charged and left.</summary>
    public sealed record Result(string Corrected, decimal? Charged, decimal? Balance);
}
