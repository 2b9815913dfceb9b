/*
 * Reads subscription and trial-offer data from the control plane over HTTP and turns the JSON into
 * plain records. SubscriptionAsync needs a bearer token and reports every failure as a
 * SupabaseAuthException tagged Network, Server or Decoding, keeping null for an account without a
 * row. TrialOfferAsync needs no token and reports any failure as null instead. Both resolve their
 * paths against one base address and share one HttpClient, and amounts go through
 * CreditAmount.Parse.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace LorvoLix.Core.Cloud;

/// <summary>
/// The signed-in account's subscription, as the control plane reports it.
/// </summary>
/// <remarks>
/// The control plane is the system of record for the subscription, so the desktop asks it
/// rather than keeping a copy of its own. What comes out is plain data.
/// </remarks>
public sealed class SubscriptionClient
{
    private readonly Uri _baseUrl;
    private readonly HttpClient _http;

    public SubscriptionClient(Uri? baseUrl = null, HttpClient? http = null)
    {
        _baseUrl = baseUrl ?? CloudConfig.ControlPlaneUrl;
        // The default client gives up after 30 seconds; a supplied client keeps its own timeout.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>
    /// The account's subscription row, or <c>null</c> for an <b>authenticated</b>
    /// account with no row at all — an ordinary state, not a failure.
    /// </summary>
    /// <param name="accessToken">
    /// A currently valid bearer token; it is sent as is and never refreshed here.
    /// </param>
    public async Task<Subscription?> SubscriptionAsync(string accessToken, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "api/subscription"));
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + accessToken);

        HttpResponseMessage resp;
        try
        {
            resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any send failure, including one raised by cancelling ct, surfaces as a Network
            // failure carrying only the message.
            throw new SupabaseAuthException(AuthFailure.Network, ex.Message);
        }

        using (resp)
        {
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            // A 401 and any other non-success status both map to Server; only the message text
            // tells them apart.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new SupabaseAuthException(AuthFailure.Server, "subscription status 401");
            }

            if (!resp.IsSuccessStatusCode)
            {
                throw new SupabaseAuthException(AuthFailure.Server, $"subscription status {(int)resp.StatusCode}");
            }

            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;

                // A body with no subscription field is a Decoding failure, while an explicit null
                // is the no-row case: {"subscription":null} returns null.
                if (!root.TryGetProperty("subscription", out var sub))
                {
                    throw new SupabaseAuthException(AuthFailure.Decoding);
                }

                if (sub.ValueKind == JsonValueKind.Null)
                {
                    return null;
                }

                var tier = String(sub, "tier");
                var plan = String(sub, "plan");
                var status = String(sub, "status");
                // A missing or unparsable allotment becomes a null MonthlyAllotment rather than a
                // failure, so the record can still be built from a partial row.
                var allotment = CreditAmount.Parse(sub, "monthlyAllotment");
                // `trial` is optional: absent or null both read as "no trial fact".
                var trial = sub.TryGetProperty("trial", out var trialEl) &&
                            trialEl.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? trialEl.GetBoolean()
                    : (bool?)null;

                return new Subscription(tier, plan, status, allotment, trial);
            }
            catch (JsonException)
            {
                throw new SupabaseAuthException(AuthFailure.Decoding);
            }
        }
    }

    /// <summary>
    /// What the control plane currently offers an anonymous install, or <c>null</c> when
    /// it cannot be read.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Unauthenticated</b>: the offer exists before a sign-in does.
    /// </para>
    /// <para>
    /// <c>null</c> means unreachable, failed or malformed — not that the offer ended;
    /// an offer that is switched off comes back with <c>Enabled</c> false.
    /// </para>
    /// </remarks>
    public async Task<TrialOffer?> TrialOfferAsync(CancellationToken ct = default)
    {
        try
        {
            using var resp = await _http.GetAsync(new Uri(_baseUrl, "api/trial"), ct).ConfigureAwait(false);
            // Any non-success status reads as unknown, the same as an unreachable server.
            if (!resp.IsSuccessStatusCode)
            {
                return null;
            }
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            var root = doc.RootElement;
            // null means unreadable; a boolean `enabled` is a known answer either way.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("enabled", out var enabled) ||
                enabled.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                // An enabled field that is missing, a string or null makes the whole offer
                // unreadable, while {"enabled":false} is a real answer.
                return null;
            }
            return new TrialOffer(
                enabled.GetBoolean(),
                Int(root, TrialOffer.Default.Days, "days"),
                Int(root, TrialOffer.Default.PremiumWords, "premiumWords"));
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Cancellation of ct propagates as an exception; every other failure, including
            // malformed JSON, becomes null.
            return null;
        }
    }

    /// <summary>
    /// Falls back to image whenever the field is missing, not a 32-bit whole number, or not
    /// positive: "days": 0 and "days": 7.5 both give the default offer's days.
    /// </summary>
    private static int Int(JsonElement obj, int image, string name) =>
        obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number &&
        value.TryGetInt32(out var i) && i > 0
            ? i
            : image;

    /// <summary>
    /// A non-string value such as a number reads as null rather than being converted.
    /// </summary>
    private static string? String(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <param name="Trial">
    /// Whether this row is a trial, as the control plane reports it. <c>null</c> means the
    /// fact is absent and never reads as <c>false</c>.
    /// </param>
    public sealed record Subscription(
        string? Tier,
        string? Plan,
        string? Status,
        decimal? MonthlyAllotment,
        bool? Trial = null);

}
