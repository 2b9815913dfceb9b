/*
 * Trades a sign-in access token for a service token by POSTing to the control plane, and turns the
 * result into either an Activation record or an ActivationException. ActivateAsync adds the bearer
 * token and an optional install identifier to the request. It turns any send failure into a
 * Network failure that records whether the client timeout fired, and hands non-success replies to
 * MapError. MapError classifies a reply by its JSON error code first and its HTTP status second. A
 * success reply without the expected fields becomes a Decoding failure.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace LorvoLix.Core.Cloud;

/// <summary>
/// Exchanges a sign-in access token for a Cloud token. The caller picks the
/// host; the default is CloudConfig.ControlPlaneUrl.
/// </summary>
public sealed class CloudActivationClient
{
    /// <summary>
    /// The error code the control plane returns when this user has no paid
    /// Cloud subscription.
    /// </summary>
    public const string NoActiveSubscriptionCode = "no_active_subscription";

    private readonly Uri _baseUrl;
    private readonly HttpClient _http;
    /// <summary>
    /// Invoked on every activation, so an identifier that appears after construction is still sent.
    /// </summary>
    private readonly Func<string?>? _installId;

    /// <summary>
    /// <paramref name="installId"/> supplies this machine's stable identifier;
    /// when it returns a valid one it is sent as x-quavolio-install-id. When
    /// nothing is supplied the header is simply absent.
    /// </summary>
    public CloudActivationClient(
        Uri? baseUrl = null,
        HttpClient? http = null,
        Func<string?>? installId = null)
    {
        _baseUrl = baseUrl ?? CloudConfig.ControlPlaneUrl;
        // A supplied client keeps its own timeout; only the default one gets the 30-second limit.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _installId = installId;
    }

    /// <summary>
    /// Throws ActivationException on every failure. Never returns null.
    /// </summary>
    public async Task<Activation> ActivateAsync(string accessToken, CancellationToken ct = default)
    {
        // Uri relative resolution applies here: a base ending in /v1/ yields /v1/api/activate,
        // while a base ending in /v1 without the slash drops that segment and yields
        // /api/activate.
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "api/activate"));
        HttpResponseMessage resp;
        // The bearer token goes in the Authorization header, never in the URL.
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + accessToken);
        // Best-effort and ignorable: a machine with no stored identity
        // simply goes out without the header.
        var installId = _installId?.Invoke();
        // An identifier that fails InstallIdentity.IsValid is dropped rather than sent.
        if (installId is not null && InstallIdentity.IsValid(installId))
        {
            req.Headers.TryAddWithoutValidation(
                "x-quavolio-install-id", installId);
        }
        try
        {
            // Every send failure, including the caller's own cancellation, becomes a Network
            // failure. A cancelled caller token gives wasProgrammedTimeout false, while an
            // HttpClient timeout with the caller's token still live gives true.
            resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A cancellation while the caller's token is NOT cancelled is the
            // HttpClient timeout firing, not the caller giving up.
            throw new ActivationException(
                ActivationFailure.Network, ex.Message,
                wasProgrammedTimeout: ex is OperationCanceledException && !ct.IsCancellationRequested);
        }

        using (resp)
        {
            var status = (int)resp.StatusCode;
            // The body is read before the status check so that MapError can classify error replies
            // by their content.
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // The server's own clock for this exchange, when the response
            // carried a Date header.
            var serverDate = resp.Headers.Date;
            if (!resp.IsSuccessStatusCode)
            {
                throw MapError(status, body, serverDate);
            }

            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // Success needs token as a non-empty string and plan as any string, empty
                // included; anything else ends in the Decoding failure below.
                if (root.TryGetProperty("token", out var t)
                    && t.GetString() is { Length: > 0 } token
                    && root.TryGetProperty("plan", out var p)
                    && p.GetString() is { } plan)
                {
                    // A missing or non-integer paidThrough becomes 0, which converts to the Unix
                    // epoch.
                    var paidUntil = root.TryGetProperty("paidThrough", out var pt)
                        && pt.TryGetInt64(out var secs)
                        ? secs : 0L;
                    // Null when the response carries no trial end date.
                    DateTimeOffset? trialEnds = root.TryGetProperty("trialEndsAt", out var te)
                        && te.ValueKind == JsonValueKind.String
                        ? FreeTrial.ParseEndsAt(te.GetString()) : null;
                    return new Activation(
                        token, plan, DateTimeOffset.FromUnixTimeSeconds(paidUntil), trialEnds)
                        { ServerDate = serverDate };
                }
            }
            catch (JsonException)
            {
                // fall through to a shape error — a 200 that is not the shape
                // we expect is a server contract violation, not a denial
            }

            // Reached both when a success body is not JSON and when required fields are missing;
            // the status is kept on the exception.
            throw new ActivationException(
                ActivationFailure.Decoding, status: status, wasProgrammedTimeout: false);
        }
    }

    /// <summary>
    /// Public so the classification can be exercised against a fixed response
    /// body, with no token and no network.
    /// </summary>
    /// <param name="serverDate">
    /// Forwarded only onto the NotSubscribed outcome for the server's
    /// no-subscription code.
    /// </param>
    public static ActivationException MapError(
        int status, string body, DateTimeOffset? serverDate = null)
    {
        // If the body is not JSON, its root is not an object, or its error value is not a string,
        // code stays null and classification falls back to the status alone.
        string? code = null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var e))
                code = e.GetString();
        }
        catch
        {
            // not JSON — a zero-byte or proxy-rewritten reply has no code
        }

        // Codes are matched before statuses, so a 500 carrying the unauthorized code still yields
        // Unauthorized. A 403 without a recognised code becomes NotSubscribed with no trial
        // refusal or server date, and any other status, say 502, becomes Server with the message
        // "status 502".
        return code switch
        {
            // The server's explicit "no paid subscription" answer.
            NoActiveSubscriptionCode =>
                new ActivationException(
                    ActivationFailure.NotSubscribed, status: status,
                    wasProgrammedTimeout: false)
                    { ServerCode = code,
                      TrialRefusal = FreeTrial.ParseRefusal(body),
                      ServerDate = serverDate },

            // A build whose tier the server does not know. Kept apart from
            // NotSubscribed deliberately.
            "unknown_tier" =>
                new ActivationException(
                    ActivationFailure.UnknownTier, status: status,
                    wasProgrammedTimeout: false) { ServerCode = code },

            // Kept distinct from NotSubscribed so a person whose session was
            // rejected is not told their subscription is absent.
            "unauthorized" =>
                new ActivationException(
                    ActivationFailure.Unauthorized, status: status,
                    wasProgrammedTimeout: false) { ServerCode = code },

            _ when status == 401 =>
                new ActivationException(
                    ActivationFailure.Unauthorized, status: status,
                    wasProgrammedTimeout: false) { ServerCode = code },

            _ when status == 403 =>
                // A 403 without a recognised code is also treated as not
                // subscribed.
                new ActivationException(
                    ActivationFailure.NotSubscribed, status: status,
                    wasProgrammedTimeout: false) { ServerCode = code },

            _ => new ActivationException(
                ActivationFailure.Server, $"status {status}",
                status: status, wasProgrammedTimeout: false) { ServerCode = code },
        };
    }

    /// <summary>
    /// PaidThrough is always filled, falling back to the epoch; TrialEndsAt stays null unless the
    /// reply carried a trialEndsAt string that FreeTrial.ParseEndsAt turned into a value.
    /// </summary>
    public sealed record Activation(
        string Token, string Plan, DateTimeOffset PaidThrough,
        DateTimeOffset? TrialEndsAt = null)
    {
        /// <summary>
        /// The server's own clock for this exchange, when the response
        /// carried a Date header.
        /// </summary>
        public DateTimeOffset? ServerDate { get; init; }
    }
}
