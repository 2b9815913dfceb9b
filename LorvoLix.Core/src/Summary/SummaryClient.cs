/*
 * Asks the proxy's summarize task for a summary and streams the answer back as SummaryEvents. The
 * tour's sample article is answered from TourSamples without sending anything. A refused request
 * throws the AiException AiEndpoint.FailureFor decides; an accepted one is read as server-sent
 * events (started, progress, text, finished, error), one JSON object in each event's data line. A
 * stream that breaks or ends before "finished" throws Interrupted. Message turns a failure into the
 * card's wording.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using LorvoLix.Core.Ai;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Tour;

namespace LorvoLix.Core.Summary;

public sealed class SummaryClient
{
    /// <summary>How long a summary may take to start answering.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(100);

    private readonly Uri _baseUrl;
    private readonly Func<CancellationToken, Task<string?>> _tokenProvider;
    private readonly HttpClient _http;
    private readonly FeatureTrialCounts? _trialCounts;

    public SummaryClient(Func<CancellationToken, Task<string?>> tokenProvider, Uri? baseUrl = null, HttpClient? http = null,
        FeatureTrialCounts? trialCounts = null)
    {
        _tokenProvider = tokenProvider;
        _trialCounts = trialCounts;
        _baseUrl = baseUrl ?? AiEndpoint.DefaultBaseUrl;
        _http = http ?? new HttpClient { Timeout = Timeout };
    }

    /// <summary>The task and the length's wire name go with the text.</summary>
    public static IReadOnlyDictionary<string, string> RequestBody(string text, SummaryLength length) =>
        new Dictionary<string, string>
        {
            ["task"] = "summarize",
            ["text"] = text,
            ["length"] = length.WireName(),
        };

    public async IAsyncEnumerable<SummaryEvent> SummarizeAsync(string text, SummaryLength length,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // The tour's article goes to no-one: its summary is replayed as a stream.
        if (TourSamples.CannedSummary(text, length) is { } canned)
        {
            await foreach (var replayed in TourSamples.SummaryStream(canned, ct: ct).ConfigureAwait(false))
                yield return replayed;
            yield break;
        }

        using var response = await AiEndpoint.PostAsync(_http, _baseUrl, _tokenProvider, RequestBody(text, length),
            streaming: true, ct).ConfigureAwait(false);
        _trialCounts?.NoteResponse(response, Licensing.PremiumFeature.Summary);
        if (!response.IsSuccessStatusCode)
        {
            var body = await Read(() => response.Content.ReadAsStringAsync(ct), ct).ConfigureAwait(false);
            throw AiEndpoint.FailureFor((int)response.StatusCode, body, AiEndpoint.RetryAfterHeader(response), _trialCounts)!;
        }

        using var stream = await Read(() => response.Content.ReadAsStreamAsync(ct), ct).ConfigureAwait(false);
        using var reader = new StreamReader(stream);
        string? name = null;
        var finished = false;
        while (!finished && await Read(() => reader.ReadLineAsync(ct).AsTask(), ct).ConfigureAwait(false) is { } line)
        {
            if (line.StartsWith("event:", StringComparison.Ordinal)) name = line[6..].Trim();
            else if (line.StartsWith("data:", StringComparison.Ordinal) && Parse(name, line[5..].Trim()) is { } parsed)
            {
                finished = parsed is SummaryEvent.Finished;
                yield return parsed;
            }
            else if (line.Length == 0) name = null;
        }
        if (!finished) throw new AiException(AiFailure.Interrupted, "The summary stream ended before it finished.");
    }

    /// <summary>
    /// One event from its name and data; null for an event this client does not know. An error
    /// event throws the failure it names.
    /// </summary>
    public static SummaryEvent? Parse(string? name, string data)
    {
        JsonElement root;
        try
        {
            using var doc = JsonDocument.Parse(data);
            root = doc.RootElement.Clone();
        }
        catch (JsonException e)
        {
            throw new AiException(AiFailure.MalformedResponse, inner: e);
        }
        if (root.ValueKind != JsonValueKind.Object) throw new AiException(AiFailure.MalformedResponse);
        switch (name)
        {
            case "started":
                return new SummaryEvent.Started(CreditAmount.Parse(root, "charged"), CreditAmount.Parse(root, "balance"));
            case "progress":
                return new SummaryEvent.Progress(Int(root, "done"), Int(root, "total"));
            case "text":
                return root.TryGetProperty("text", out var piece) && piece.ValueKind == JsonValueKind.String
                    ? new SummaryEvent.Text(piece.GetString()!)
                    : throw new AiException(AiFailure.MalformedResponse);
            case "finished":
                return new SummaryEvent.Finished(CreditAmount.Parse(root, "charged"), CreditAmount.Parse(root, "balance"),
                    root.TryGetProperty("truncated", out var cut) && cut.ValueKind == JsonValueKind.True);
            case "error":
                var code = root.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
                throw new AiException(code switch
                {
                    "insufficient_credits" => AiFailure.InsufficientCredits,
                    "too_long" => AiFailure.TooLong,
                    "rate_limited" => AiFailure.RateLimited,
                    _ => AiFailure.ProviderError,
                }, code, code, charged: CreditAmount.Parse(root, "charged") > 0m);
            default:
                return null;
        }
    }

    /// <summary>What the card says about a failed summary.</summary>
    public static string Message(AiException failure) => failure.Kind switch
    {
        AiFailure.NotSignedIn or AiFailure.Unauthorized => Loc.L("Sign in to your account to summarize."),
        AiFailure.InsufficientCredits => Loc.L("Not enough credits to summarize this text."),
        AiFailure.TooLong => Loc.L("The selected text is too long to summarize."),
        AiFailure.RateLimited => Loc.L("Too many requests. Try again in a minute."),
        AiFailure.Interrupted or AiFailure.Network => Loc.L("The connection dropped. Check the internet and try again."),
        AiFailure.PlanRequired => Licensing.PremiumFeatureCopy.LockedMessage(Licensing.PremiumFeature.Summary),
        AiFailure.ProviderError or AiFailure.Server or AiFailure.MalformedResponse when !failure.Charged =>
            Loc.L("The summary failed. You were not charged."),
        _ => Loc.L("The summary failed. Try again."),
    };

    private static int Int(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var n) ? n : 0;

    /// <summary>
    /// Reads from the stream; a failure the caller did not ask for becomes Interrupted, since the
    /// answer broke off.
    /// </summary>
    private static async Task<T> Read<T>(Func<Task<T>> read, CancellationToken ct)
    {
        try { return await read().ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) { throw new AiException(AiFailure.Interrupted, e.Message, inner: e); }
    }
}
