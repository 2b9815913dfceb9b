/*
 * Talks to the proxy about the per-feature free tries: whether it carries them at all (its
 * /healthz body lists feature_trials), what each feature's counter stands at for the signed-in
 * account (GET trials), and spending one try (POST trials/use). Every answer lands in the shared
 * FeatureTrialCounts, a fetch only while the account epoch it started under still holds. A
 * refusal comes back as PlanRequiredException; anything else that goes wrong as TrialsException.
 */
using System.Net.Http.Json;
using System.Text.Json;
using LorvoLix.Core.Licensing;

namespace LorvoLix.Core.Cloud;

/// <summary>
/// The free-try requests behind the feature gate. <c>GET trials</c> answers
/// <c>{"tier": plan, "trials": {feature: {used, cap, remaining, included}}}</c>.
/// </summary>
public sealed class FeatureTrialsClient
{
    private readonly Func<CancellationToken, Task<string?>> _accessToken;
    private readonly Uri _baseUrl;
    private readonly HttpClient _http;

    public FeatureTrialsClient(FeatureTrialCounts counts, Func<CancellationToken, Task<string?>> accessToken,
        Uri? baseUrl = null, HttpClient? http = null)
    {
        Counts = counts;
        _accessToken = accessToken;
        _baseUrl = baseUrl ?? CloudConfig.ProxyUrl;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>The counters every answer is recorded in.</summary>
    public FeatureTrialCounts Counts { get; }

    /// <summary>
    /// Whether the proxy carries the free tries: the answer already known, else one /healthz
    /// probe. Null when the probe got no answer, which is not recorded, so a later call asks again.
    /// </summary>
    public async Task<bool?> SupportsTrialsAsync(CancellationToken ct = default)
    {
        if (Counts.SupportsTrials is { } known) return known;
        try
        {
            using var resp = await _http.GetAsync(new Uri(_baseUrl, "healthz"), ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            var supports = FeatureTrials.AdvertisesTrials(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            Counts.SupportsTrials = supports;
            return supports;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads every feature's counter for the signed-in account and records it, with the tier the
    /// proxy names, unless the account changed meanwhile.
    /// </summary>
    public async Task<IReadOnlyDictionary<PremiumFeature, FeatureTrial>> FetchAsync(CancellationToken ct = default)
    {
        var epoch = Counts.Epoch;
        using var resp = await SendAsync(HttpMethod.Get, "trials", null, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) throw Failure(resp);
        var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        var fresh = new Dictionary<PremiumFeature, FeatureTrial>();
        SubscriptionPlan? tier;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("trials", out var trials) || trials.ValueKind != JsonValueKind.Object)
                throw new TrialsException(TrialsFailure.Malformed);
            // A feature this client does not know, or a counter it cannot read, is left out.
            foreach (var property in trials.EnumerateObject())
                if (FeatureTrials.FeatureNamed(property.Name) is { } feature && FeatureTrial.Parse(property.Value) is { } trial)
                    fresh[feature] = trial;
            tier = SubscriptionPlans.Tier(PlanRequired.Text(root, "tier"));
        }
        catch (JsonException e)
        {
            throw new TrialsException(TrialsFailure.Malformed, e.Message, e);
        }
        Counts.SupportsTrials = true;
        Counts.Replace(fresh, epoch, tier);
        return fresh;
    }

    /// <summary>
    /// Spends one free try of <paramref name="feature"/>. A refusal is noted in the counts and
    /// thrown as <see cref="PlanRequiredException"/>.
    /// </summary>
    public async Task UseAsync(PremiumFeature feature, CancellationToken ct = default)
    {
        using var resp = await SendAsync(HttpMethod.Post, "trials/use",
            JsonContent.Create(new Dictionary<string, string> { ["feature"] = feature.ToString() }), ct).ConfigureAwait(false);
        if (resp.IsSuccessStatusCode)
        {
            Counts.NoteResponse(resp, feature);
            return;
        }
        if (PlanRequired.Parse((int)resp.StatusCode, await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false)) is { } refusal)
        {
            Counts.Note(refusal);
            throw new PlanRequiredException(refusal);
        }
        throw Failure(resp);
    }

    /// <summary>One request with the account's bearer token. A missing token or no answer throws.</summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content, CancellationToken ct)
    {
        string? token;
        try { token = await _accessToken(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (SupabaseAuthException e) when (e.Kind == AuthFailure.Network)
        {
            throw new TrialsException(TrialsFailure.Network, e.Message, e);
        }
        catch (Exception e)
        {
            throw new TrialsException(TrialsFailure.NotSignedIn, e.Message, e);
        }
        if (string.IsNullOrEmpty(token)) throw new TrialsException(TrialsFailure.NotSignedIn);

        using var req = new HttpRequestMessage(method, new Uri(_baseUrl, path)) { Content = content };
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        try
        {
            return await _http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e)
        {
            throw new TrialsException(TrialsFailure.Network, e.Message, e);
        }
    }

    /// <summary>401 is a sign-in the proxy refused, 404 a proxy without the tries, anything else Server.</summary>
    private static TrialsException Failure(HttpResponseMessage resp) => (int)resp.StatusCode switch
    {
        401 => new TrialsException(TrialsFailure.NotSignedIn, $"status {(int)resp.StatusCode}"),
        404 => new TrialsException(TrialsFailure.Unsupported, $"status {(int)resp.StatusCode}"),
        _ => new TrialsException(TrialsFailure.Server, $"status {(int)resp.StatusCode}"),
    };
}
