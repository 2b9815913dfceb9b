/*
 * Signs users in against the Supabase auth service over HTTP and turns its JSON replies into
 * SupabaseSession records or SupabaseAuthException failures. Every POST goes through SendAsync,
 * which adds the apikey header, turns any transport exception into Network and hands a non-success
 * body to an error mapper; FetchUserAsync is the GET counterpart. Token grants then pass the body
 * through Parse and SessionFrom. Refresh swaps the ordinary MapError for MapRefreshError, which
 * reports SessionRevoked only when a 400 body explicitly refuses the token. Sessions carry an
 * absolute expiry, so callers can check IsExpired before each use.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorvoLix.Core.Cloud;

/// <summary>
/// A signed-in Supabase session: the short-lived user JWT plus the refresh token that mints
/// replacements. The refresh token is a long-lived credential; treat it like a password.
/// </summary>
public sealed record SupabaseSession(
    [property: JsonPropertyName("accessToken")] string AccessToken,
    [property: JsonPropertyName("refreshToken")] string RefreshToken,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("userId")] string UserId,
    [property: JsonPropertyName("email")] string? Email)
{
    /// <summary>
    /// When <see cref="AccessToken"/> is a JWT, the user id it names (<c>sub</c>).
    /// </summary>
    public static string? SubjectOf(string accessToken)
    {
        // A null or empty token has no payload to read.
        if (string.IsNullOrEmpty(accessToken))
        {
            return null;
        }
        // A JWT is header.payload.signature, so anything without exactly three dot-separated
        // parts, or with an empty payload part, gives null instead of throwing.
        var parts = accessToken.Split('.');
        if (parts.Length != 3 || parts[1].Length == 0)
        {
            return null;
        }
        try
        {
            // The payload part is base64url-encoded JSON, and only a non-empty string sub is
            // returned: a non-object payload, a numeric sub or an empty sub all give null.
            using var doc = JsonDocument.Parse(Licensing.Base64Url.Decode(parts[1]));
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("sub", out var sub)
                && sub.ValueKind == JsonValueKind.String
                && sub.GetString() is { Length: > 0 } id
                    ? id
                    : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentException)
        {
            // Bad encoding and malformed JSON both count as "no subject", so this helper never
            // throws for those cases.
            return null;
        }
    }

    /// <summary>
    /// True once the access token is within <paramref name="skew"/> of expiry. Callers refresh
    /// before it actually lapses so an in-flight request does not race the clock.
    /// </summary>
    public bool IsExpired(DateTimeOffset? now = null, TimeSpan? skew = null) =>
        (now ?? DateTimeOffset.UtcNow) + (skew ?? TimeSpan.FromSeconds(60)) >= ExpiresAt;
}

/// <summary>
/// Talks to the Supabase project's auth service directly.
/// </summary>
public sealed class SupabaseAuthClient
{
    private const string DefaultAnonKey = "YOUR_SUPABASE_ANON_KEY";
    private readonly Uri _baseUrl;
    /// <summary>
    /// Sent as the apikey header on every request, anonymous or not.
    /// </summary>
    private readonly string _anonKey;
    /// <summary>
    /// Shared by every call; when none is passed in, the constructor creates one with a 30-second
    /// timeout.
    /// </summary>
    private readonly HttpClient _http;

    public const string SignOutPath = "auth/v1/logout?scope=local";

    /// <summary>
    /// All three arguments are optional: a null base URL falls back to CloudConfig.SupabaseUrl, a
    /// null key to the built-in constant and a null client to a new one.
    /// </summary>
    public SupabaseAuthClient(Uri? baseUrl = null, string? anonKey = null, HttpClient? http = null)
    {
        _baseUrl = baseUrl ?? CloudConfig.SupabaseUrl;
        _anonKey = anonKey ?? DefaultAnonKey;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>Runs a password sign-in. Throws <see cref="SupabaseAuthException"/>.</summary>
    public Task<SupabaseSession> SignInAsync(string email, string password, CancellationToken ct = default) =>
        TokenAsync("password", new Dictionary<string, string> { ["email"] = email, ["password"] = password }, ct);

    /// <summary>
    /// Swaps a refresh token for a fresh session.
    ///
    /// Only an explicit refusal of the token (<see cref="IsRevokedRefresh"/>) is mapped to
    /// <see cref="AuthFailure.SessionRevoked"/>. A timeout, a dropped connection, or a 5xx throws <see cref="AuthFailure.Network"/>
    /// / <see cref="AuthFailure.Server"/> instead, so a brief outage can never look like a signed-out user.
    /// </summary>
    public Task<SupabaseSession> RefreshAsync(string refreshToken, CancellationToken ct = default) =>
        TokenAsync("refresh_token", new Dictionary<string, string> { ["refresh_token"] = refreshToken }, ct, mapError: MapRefreshError);

    /// <summary>
    /// Completes an auth-code flow: the one-time <c>code</c> is exchanged together with the
    /// verifier whose challenge was handed to the browser.
    /// </summary>
    public Task<SupabaseSession> ExchangeCodeAsync(string authCode, string codeVerifier, CancellationToken ct = default) =>
        TokenAsync("pkce", new Dictionary<string, string> { ["auth_code"] = authCode, ["code_verifier"] = codeVerifier }, ct);

    /// <summary>
    /// Creates an email/password account. Returns the session when the project signs in
    /// immediately (email confirmation off) and <c>null</c> when confirmation is still required.
    /// </summary>
    public async Task<SupabaseSession?> SignUpAsync(string email, string password, CancellationToken ct = default)
    {
        // Signup sends only the apikey header, with no bearer. Errors go through MapError, so an
        // already-registered email comes back as EmailInUse.
        var json = await SendAsync(
            new Uri(_baseUrl, "auth/v1/signup"),
            new Dictionary<string, string> { ["email"] = email, ["password"] = password },
            bearer: null, ct).ConfigureAwait(false);
        using var doc = Parse(json);
        // Whether access_token is present decides the result. When confirmation is still pending
        // the body has no access_token, and null is returned.
        return doc.RootElement.TryGetProperty("access_token", out _) ? SessionFrom(doc.RootElement) : null;
    }

    /// <summary>Revokes local Supabase project sessions.</summary>
    public async Task SignOutAsync(string accessToken, CancellationToken ct = default)
    {
        try
        {
            // The empty dictionary is sent as a JSON {} body. The access token is both the bearer
            // and the session being revoked.
            await SendAsync(new Uri(_baseUrl, SignOutPath), [], accessToken, ct).ConfigureAwait(false);
        }
        catch
        {
            // Non-fatal: token revoked lazily or already dead.
        }
    }

    /// <summary>
    /// Reads the signed-in user's id and — when present — email from the auth service
    /// (<c>GET /auth/v1/user</c>).
    /// </summary>
    public async Task<(string UserId, string? Email)> FetchUserAsync(string accessToken, CancellationToken ct = default)
    {
        // Has the same shape as SendAsync, but is a GET with no body and always carries a bearer,
        // so it builds its own request.
        var req = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "auth/v1/user"));
        try
        {
            req.Headers.TryAddWithoutValidation("apikey", _anonKey);
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + accessToken);
            HttpResponseMessage resp;
            try
            {
                // Any exception during the send, a timeout included, becomes Network and keeps the
                // original message.
                resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw new SupabaseAuthException(AuthFailure.Network, ex.Message);
            }
            using (resp)
            {
                // The body is read before the status check so that MapError can see the error
                // JSON.
                var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    throw MapError((int)resp.StatusCode, body);
                }
                using var doc = Parse(body);
                // A missing id throws Decoding, while email is optional and becomes null when
                // absent.
                if (!doc.RootElement.TryGetProperty("id", out var idProp) || idProp.GetString() is not { } userId)
                {
                    throw new SupabaseAuthException(AuthFailure.Decoding);
                }
                var email = doc.RootElement.TryGetProperty("email", out var emailProp) ? emailProp.GetString() : null;
                return (userId, email);
            }
        }
        finally
        {
            // The request is disposed here whether the send succeeded or threw.
            req.Dispose();
        }
    }

    /// <summary>
    /// Shared by the password, refresh and pkce grants. The grant name goes escaped into the query
    /// string, the fields go as a JSON body, and a success reply must parse into a session or
    /// Decoding is thrown.
    /// </summary>
    private async Task<SupabaseSession> TokenAsync(
        string grant,
        Dictionary<string, string> body,
        CancellationToken ct,
        Func<int, string, SupabaseAuthException>? mapError = null)
    {
        // Password and pkce pass no mapper, so SendAsync falls back to MapError; only RefreshAsync
        // supplies MapRefreshError.
        var json = await SendAsync(
            new Uri(_baseUrl, "auth/v1/token?grant_type=" + Uri.EscapeDataString(grant)),
            body, bearer: null, ct, mapError).ConfigureAwait(false);
        using var doc = Parse(json);
        return SessionFrom(doc.RootElement);
    }

    private async Task<string> SendAsync(
        Uri url,
        Dictionary<string, string> body,
        string? bearer,
        CancellationToken ct,
        Func<int, string, SupabaseAuthException>? mapError = null)
    {
        mapError ??= MapError;
        var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(body),
        };
        try
        {
            // Authorization is added only when a bearer is given, so token and signup calls carry
            // just the apikey.
            req.Headers.TryAddWithoutValidation("apikey", _anonKey);
            if (bearer is not null)
            {
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + bearer);
            }
            HttpResponseMessage resp;
            try
            {
                // Any exception thrown while sending, timeouts included, is reported as Network
                // rather than leaking the HTTP exception type.
                resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw new SupabaseAuthException(AuthFailure.Network, ex.Message);
            }
            using (resp)
            {
                // The text is read before the success check so the mapper gets the error body.
                var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    throw mapError((int)resp.StatusCode, text);
                }
                return text;
            }
        }
        finally
        {
            req.Dispose();
        }
    }

    /// <summary>
    /// Invalid JSON in a success body becomes Decoding rather than a JsonException, so callers
    /// handle a single exception type.
    /// </summary>
    private static JsonDocument Parse(string json)
    {
        try
        {
            return JsonDocument.Parse(json);
        }
        catch
        {
            throw new SupabaseAuthException(AuthFailure.Decoding);
        }
    }

    /// <summary>
    /// Both tokens must be present as strings, or the reply counts as undecodable.
    /// </summary>
    public static SupabaseSession SessionFrom(JsonElement obj)
    {
        if (!obj.TryGetProperty("access_token", out var at) || at.GetString() is not { } access
            || !obj.TryGetProperty("refresh_token", out var rt) || rt.GetString() is not { } refresh)
        {
            throw new SupabaseAuthException(AuthFailure.Decoding);
        }
        DateTimeOffset expiresAt;
        // An absolute expires_at in Unix seconds wins when present.
        if (obj.TryGetProperty("expires_at", out var ea) && ea.TryGetInt64(out var epoch))
        {
            expiresAt = DateTimeOffset.FromUnixTimeSeconds(epoch);
        }
        else
        {
            // Otherwise expiry is now plus expires_in; for example, expires_in 3600 gives an hour
            // from now. When both fields are missing, the default is also 3600.
            var secs = obj.TryGetProperty("expires_in", out var ei) && ei.TryGetInt32(out var s) ? s : 3600;
            expiresAt = DateTimeOffset.UtcNow.AddSeconds(secs);
        }
        // The user id stays an empty string, never null, when the reply has no user object.
        var userId = "";
        string? email = null;
        if (obj.TryGetProperty("user", out var user) && user.ValueKind == JsonValueKind.Object)
        {
            userId = user.TryGetProperty("id", out var idv) ? (idv.GetString() ?? "") : "";
            email = user.TryGetProperty("email", out var ev) ? ev.GetString() : null;
        }
        return new SupabaseSession(access, refresh, expiresAt, userId, email);
    }

    /// <summary>Maps a Supabase error response to a stable failure kind, keeping its message.</summary>
    public static SupabaseAuthException MapError(int status, string body)
    {
        var message = "";
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Keys are tried in this order and the first non-empty string wins; a key that is
            // present but empty lets the search go on.
            foreach (var key in new[] { "error_description", "msg", "message", "error" })
            {
                if (doc.RootElement.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String)
                {
                    message = v.GetString() ?? "";
                    if (message.Length > 0)
                    {
                        break;
                    }
                }
            }
        }
        catch
        {
            // Not JSON; fall through with empty message.
        }
        // Message checks run before status checks and ignore case, so a 400 saying "User already
        // registered" maps to EmailInUse, not InvalidCredentials.
        var lower = message.ToLowerInvariant();
        if (lower.Contains("already registered") || lower.Contains("already been registered") ||
            lower.Contains("user already exists"))
        {
            return new SupabaseAuthException(AuthFailure.EmailInUse, message);
        }
        if (lower.Contains("email not confirmed"))
        {
            return new SupabaseAuthException(AuthFailure.EmailNotConfirmed, message);
        }
        // For example, "Password should be at least 6 characters" contains both "password" and "at
        // least", so it maps to WeakPassword whatever the status.
        if (lower.Contains("password") && (lower.Contains("weak") || lower.Contains("at least")))
        {
            return new SupabaseAuthException(AuthFailure.WeakPassword, message);
        }
        // Any other 400 or 401, such as "Invalid login credentials", becomes InvalidCredentials.
        if (status is 400 or 401)
        {
            return new SupabaseAuthException(AuthFailure.InvalidCredentials, message);
        }
        // Everything else, such as a 500 with a non-JSON body, becomes Server with the message
        // "status 500".
        return new SupabaseAuthException(AuthFailure.Server, message.Length == 0 ? $"status {status}" : message);
    }

    /// <summary>
    /// Error codes GoTrue returns when the refresh token itself is refused. Each is the caller
    /// being told to sign in again, never a transport problem — see <see cref="MapRefreshError"/>.
    /// </summary>
    public static readonly IReadOnlySet<string> RevokedRefreshCodes = new HashSet<string>(StringComparer.Ordinal)
    {
        "refresh_token_not_found",
        "refresh_token_already_used",
        "session_not_found",
        "session_expired",
    };

    /// <summary>
    /// Maps a <c>grant_type=refresh_token</c> response. An explicit refusal — the token is missing,
    /// already used, or tied to a session that is gone — becomes <see cref="AuthFailure.SessionRevoked"/>,
    /// so the UI signs the user out on purpose.
    ///
    /// Everything else keeps its ordinary failure kind: a timeout or a 502 from the auth
    /// service means "retry later", not a revoked session.
    /// </summary>
    public static SupabaseAuthException MapRefreshError(int status, string body)
    {
        // A reply that is not a refusal goes to MapError, so a 500 stays Server and another kind
        // of 400 may become InvalidCredentials.
        if (!IsRevokedRefresh(status, body))
        {
            return MapError(status, body);
        }
        // The message is built from the status alone and leaves out the body text.
        return new SupabaseAuthException(
            AuthFailure.SessionRevoked,
            "the refresh token was refused (status " + status + ")");
    }

    /// <summary>
    /// True only when GoTrue explicitly rejected the refresh token. <c>refresh_token_not_found</c>
    /// carries the HTTP 400 status, so the body has to be inspected — the status
    /// alone cannot tell a dead token from the other 400s this endpoint returns.
    ///
    /// The body is read only for this decision; the message itself is never stored or surfaced.
    /// </summary>
    public static bool IsRevokedRefresh(int status, string body)
    {
        // Only a 400 can mean revoked; a 401 or any 5xx always returns false here.
        if (status != 400)
        {
            return false;
        }
        JsonElement root;
        try
        {
            // An empty body is parsed as {} and falls through every check to false.
            using var doc = JsonDocument.Parse(string.IsNullOrEmpty(body) ? "{}" : body);
            // The clone is needed because the document is disposed when the try block ends, and
            // root is read after that.
            root = doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            return false;
        }
        // An array or string root carries no error fields, so it is not treated as a refusal.
        if (root.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        // GoTrue's machine-readable error code.
        var code = StringProperty(root, "error_code") ?? StringProperty(root, "code");
        // A code field decides on its own: {"code":"refresh_token_already_used"} gives true, while
        // {"code":"validation_failed"} gives false even if error says invalid_grant.
        if (code is not null)
        {
            return RevokedRefreshCodes.Contains(code);
        }
        // OAuth-style error field.
        var error = StringProperty(root, "error");
        // Without a code, an error field likewise decides on its own, and only an exact
        // "invalid_grant" counts.
        if (error is not null)
        {
            return error == "invalid_grant";
        }
        // The final check is a case-sensitive prefix match, so "invalid refresh token" in lower
        // case does not count.
        var msg = StringProperty(root, "msg") ?? StringProperty(root, "message") ?? "";
        // The human message is kept as a final fallback.
        return msg.StartsWith("Invalid Refresh Token", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns null when the property is missing or is not a string, so a numeric code is ignored.
    /// </summary>
    private static string? StringProperty(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}

/// <summary>Stable failure kinds the sign-in UI maps to copy.</summary>
public enum AuthFailure
{
    InvalidCredentials,
    EmailInUse,
    WeakPassword,
    EmailNotConfirmed,
    NotSignedIn,
    /// <summary>
    /// Produced only by MapRefreshError, after IsRevokedRefresh has confirmed an explicit refusal.
    /// </summary>
    SessionRevoked,
    /// <summary>
    /// Raised when the send itself throws, before any response arrives.
    /// </summary>
    Network,
    /// <summary>The auth service failed on its side (5xx, or a 4xx outside the cases above).</summary>
    Server,
    /// <summary>
    /// The status was a success, but the body did not parse or lacked required fields such as the
    /// tokens or the user id.
    /// </summary>
    Decoding,
    /// <summary>The OAuth round trip was abandoned (window closed, loopback timed out).</summary>
    Cancelled,

    // The same failures under the names other callers give them. Unauthorized is the auth
    // server's 400/401 refusal, which on a refresh means the saved sign-in no longer renews.
    Unauthorized = InvalidCredentials,
    NeedsConfirmation = EmailNotConfirmed,
    Conflict = EmailInUse,
    EmailTaken = EmailInUse,
    Transport = Network,
    Unreachable = Network,
    SessionInvalid = SessionRevoked,
    SessionExpired = SessionRevoked,
}

/// <summary>A failure with a stable <see cref="Kind"/> plus a raw <see cref="Message"/> for diagnostics.</summary>
public sealed class SupabaseAuthException(AuthFailure kind, string? message = null) : Exception(message ?? kind.ToString())
{
    /// <summary>
    /// When no message is given, the exception message falls back to the kind's name, such as
    /// "Network".
    /// </summary>
    public AuthFailure Kind { get; } = kind;
}

/// <summary>Public sign-in pages on the website.</summary>
public static class WebsitePages
{
    /// <summary>
    /// Each page is resolved against CloudConfig.WebsiteUrl by relative-URI rules, so the base
    /// path's last segment is kept only if it ends with a slash.
    /// </summary>
    public static readonly Uri ForgotPassword = new(CloudConfig.WebsiteUrl, "forgot-password");
    public static readonly Uri Privacy = new(CloudConfig.WebsiteUrl, "privacy");
    public static readonly Uri Terms = new(CloudConfig.WebsiteUrl, "terms");
}
