/*
 * Reads the signed-in account's credit balance from the control plane: one GET with the bearer
 * token, answered by {"balance": amount}. Failures are SupabaseAuthException tagged Network,
 * Server or Decoding, as in SubscriptionClient, and a missing or unreadable amount is a failure,
 * never zero.
 */
using System.Text.Json;

namespace LorvoLix.Core.Cloud;

public sealed class CloudBalanceClient
{
    private readonly Uri _baseUrl;
    private readonly HttpClient _http;

    public CloudBalanceClient(Uri? baseUrl = null, HttpClient? http = null)
    {
        _baseUrl = baseUrl ?? CloudConfig.ControlPlaneUrl;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    public async Task<decimal> BalanceAsync(string accessToken, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "api/balance"));
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + accessToken);
        HttpResponseMessage resp;
        try
        {
            resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            throw new SupabaseAuthException(AuthFailure.Network, ex.Message);
        }
        using (resp)
        {
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new SupabaseAuthException(AuthFailure.Server, $"balance status {(int)resp.StatusCode}");
            try
            {
                using var doc = JsonDocument.Parse(body);
                return doc.RootElement.ValueKind == JsonValueKind.Object
                    && CreditAmount.Parse(doc.RootElement, "balance") is { } balance
                    ? balance
                    : throw new SupabaseAuthException(AuthFailure.Decoding);
            }
            catch (JsonException)
            {
                throw new SupabaseAuthException(AuthFailure.Decoding);
            }
        }
    }
}
