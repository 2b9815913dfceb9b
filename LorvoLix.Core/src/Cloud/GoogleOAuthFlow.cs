/*
 * Builds the browser address for a Google sign-in and classifies the callback URL that comes back
 * to the app. AuthorizeUrl takes the state and challenge from GoogleSignInState.Begin and embeds
 * the state in the redirect address, so the state returns in the callback's query. Inspect runs
 * the callback through CarriesTokens, TryParseState, the pending store's TryConsume, TryParseCode
 * and TryParseError, all of which read fields through ParseFields. Nothing here makes a network
 * call; the caller redeems the returned code with the returned verifier, and IsCallback only gates
 * which launch arguments reach Inspect.
 */
using System.Security.Cryptography;

namespace LorvoLix.Core.Cloud;

/// <summary>
/// Google sign-in through the system browser, in the <b>authorization-code + PKCE</b>
/// flow.
/// </summary>
/// <remarks>
/// <para>
/// The browser is sent to Supabase's authorize address with the <c>s256</c> challenge of a
/// verifier this client keeps (see <see cref="GoogleSignInState"/>). Google returns to
/// the app's registered callback scheme with the <c>state</c> value and a single-use code,
/// and the code is redeemed with the kept verifier.
/// </para>
/// <para>
/// This type is pure: it decides what a callback means and hands back the verifier for
/// the caller to redeem. A callback that carries session tokens is never accepted, and a
/// callback whose state does not match the pending handshake is never a sign-in.
/// </para>
/// </remarks>
public static class GoogleOAuthFlow
{
    /// <summary>The query field Supabase round-trips to the callback untouched.</summary>
    public const string StateField = "state";

    /// <summary>
    /// The address the user's browser is sent to.
    /// </summary>
    public static Uri AuthorizeUrl(GoogleSignInStart start) =>
        new($"{CloudConfig.SupabaseUrl}auth/v1/authorize" +
            $"?provider=google" +
            $"&redirect_to={Uri.EscapeDataString(RedirectUrl(start.State))}" +
            $"&code_challenge={Uri.EscapeDataString(start.CodeChallenge)}" +
            $"&code_challenge_method={Pkce.Method}");

    /// <summary>
    /// The registered callback target, carrying only the state value.
    /// </summary>
    public static string RedirectUrl(string state) =>
        $"lorvolix://auth-callback?{StateField}={Uri.EscapeDataString(state)}";

    /// <summary>
    /// Decides what an inbound callback <b>means</b> before anything is redeemed, and
    /// carries the verifier in the one case that calls for one.
    /// </summary>
    /// <remarks>
    /// The <b>order</b> of the checks is the substance here.
    /// <list type="number">
    /// <item><description>
    /// <b>Signed in already</b> decides nothing about the URL at all. Exchanging while
    /// signed in would <i>replace</i> the live session, so only a first-time sign-in
    /// proceeds.
    /// </description></item>
    /// <item><description>
    /// Then the tokens, which are recognised <b>in order to be refused</b>, before the
    /// state is looked at.
    /// </description></item>
    /// <item><description>
    /// Then the state: it must match the pending handshake, which is consumed on a match,
    /// so one interception or one replay cannot use it twice.
    /// </description></item>
    /// <item><description>
    /// Then the code; without one, a provider error is surfaced and never treated as an
    /// empty success.
    /// </description></item>
    /// </list>
    /// </remarks>
    public static GoogleCallback Inspect(string callbackUrl, bool isSignedIn, GoogleSignInState pending)
    {
        // Returned before the URL is parsed at all, so the pending handshake is left untouched and
        // can still be used once the session ends.
        if (isSignedIn)
        {
            return new GoogleCallback(GoogleCallbackKind.AlreadySignedIn, Code: null, Verifier: null, Error: null);
        }

        // Checked before the state, so a token-bearing callback is refused even when its state is
        // valid, and it never consumes the pending handshake.
        if (CarriesTokens(callbackUrl))
        {
            return new GoogleCallback(GoogleCallbackKind.ImplicitRefused, Code: null, Verifier: null, Error: null);
        }

        // A null state, when neither the query nor the fragment has one, fails TryConsume below
        // and yields Unsolicited.
        var state = TryParseState(callbackUrl);

        // Only a state this process handed out yields a verifier.
        if (pending.TryConsume(state) is not { } verifier)
        {
            // On a mismatch TryConsume leaves the pending handshake in the store, so a stray or
            // forged callback does not cancel a sign-in still in flight.
            return new GoogleCallback(GoogleCallbackKind.Unsolicited, Code: null, Verifier: null, Error: null);
        }

        // From here on the handshake is already consumed, so the error and unreadable outcomes
        // below both need a fresh Begin before another attempt.
        if (TryParseCode(callbackUrl) is { } code)
        {
            return new GoogleCallback(GoogleCallbackKind.Code, code, verifier, Error: null);
        }

        // The verifier is not passed on, since there is no code for it to redeem.
        if (TryParseError(callbackUrl) is { } error)
        {
            return new GoogleCallback(GoogleCallbackKind.ProviderError, Code: null, Verifier: null, error);
        }

        return new GoogleCallback(GoogleCallbackKind.Unreadable, Code: null, Verifier: null, Error: null);
    }

    /// <summary>
    /// Whether <paramref name="argument"/> is addressed to this app's callback scheme at
    /// all. This answers <i>whether</i>, and <see cref="Inspect"/> answers <i>what</i>, so
    /// an argument that matches nothing is routed to the normal launch and never to
    /// sign-in.
    /// </summary>
    public static bool IsCallback(string argument) =>
        argument is not null &&
        argument.StartsWith("lorvolix://", StringComparison.OrdinalIgnoreCase);

    /// <summary>The code this provider returns to the callback.</summary>
    public static string? TryParseCode(string callbackUrl)
    {
        if (string.IsNullOrWhiteSpace(callbackUrl))
        {
            return null;
        }

        // Everything from the first '#' on is dropped, so a code only in the fragment is never
        // returned: for ?state=abc&code=xyz#code=other the result is xyz.
        var hash = callbackUrl.IndexOf('#');
        var beforeFragment = hash < 0 ? callbackUrl : callbackUrl[..hash];
        var query = beforeFragment.IndexOf('?');
        if (query < 0)
        {
            return null;
        }

        // An empty value such as code= counts as no code, and ParseFields keeps the last of
        // repeated fields.
        return ParseFields(beforeFragment[(query + 1)..]).TryGetValue("code", out var code) &&
            code.Length > 0
                ? code
                : null;
    }

    /// <summary>
    /// Whether the callback carries session tokens, in either its query or its fragment.
    /// </summary>
    public static bool CarriesTokens(string callbackUrl)
    {
        if (string.IsNullOrWhiteSpace(callbackUrl))
        {
            return false;
        }

        // The fragment pass reads from the first '#' to the end; the query pass stops at '#', so
        // the fragment is not read twice.
        foreach (var separator in new[] { '#', '?' })
        {
            if (FieldsAfter(callbackUrl, separator) is not { } fields)
            {
                continue;
            }

            // Either token field alone is enough, whatever its value, even an empty one.
            if (fields.ContainsKey("access_token") || fields.ContainsKey("refresh_token"))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The state value this provider round-tripped to the callback, read from the query
    /// first and from the fragment second.
    /// </summary>
    public static string? TryParseState(string callbackUrl)
    {
        if (string.IsNullOrWhiteSpace(callbackUrl))
        {
            return null;
        }

        var hash = callbackUrl.IndexOf('#');
        var beforeFragment = hash < 0 ? callbackUrl : callbackUrl[..hash];

        // 1. The query-borne return.
        var query = beforeFragment.IndexOf('?');
        // The query wins: for ?state=a#state=b the result is a, and an empty query value falls
        // through to the fragment.
        if (query >= 0 &&
            ParseFields(beforeFragment[(query + 1)..]).TryGetValue(StateField, out var inQuery) &&
            inQuery.Length > 0)
        {
            return inQuery;
        }

        // 2. The fragment-borne return.
        if (hash >= 0 &&
            ParseFields(callbackUrl[(hash + 1)..]).TryGetValue(StateField, out var inFragment) &&
            inFragment.Length > 0)
        {
            return inFragment;
        }

        return null;
    }

    /// <summary>
    /// The provider error, when there is one to show.
    /// </summary>
    /// <remarks>
    /// Checks both the fragment and the query, preferring <c>error_description</c> and
    /// falling back to <c>error</c>.
    /// </remarks>
    public static string? TryParseError(string callbackUrl)
    {
        if (string.IsNullOrWhiteSpace(callbackUrl))
        {
            return null;
        }

        foreach (var separator in new[] { '#', '?' })
        {
            // The fragment pass runs first, and within a pass a non-empty error_description beats
            // error, so ?error=a#error=b yields b.
            if (FieldsAfter(callbackUrl, separator) is not { } fields)
            {
                continue;
            }

            if (fields.TryGetValue("error_description", out var description) && description.Length > 0)
            {
                return description;
            }

            if (fields.TryGetValue("error", out var error) && error.Length > 0)
            {
                return error;
            }
        }

        return null;
    }

    /// <summary>
    /// The fields after <paramref name="separator"/>: the fragment pass reads from the first '#' to
    /// the end, and the query pass stops at '#', so the fragment is not read twice. A separator
    /// that is absent or is the last character leaves nothing to parse, and gives null.
    /// </summary>
    private static Dictionary<string, string>? FieldsAfter(string callbackUrl, char separator)
    {
        var index = callbackUrl.IndexOf(separator);
        if (index < 0 || index == callbackUrl.Length - 1)
        {
            return null;
        }

        var encoded = callbackUrl[(index + 1)..];
        if (separator == '?' && encoded.IndexOf('#') is var hash and >= 0)
        {
            encoded = encoded[..hash];
        }

        return ParseFields(encoded);
    }

    /// <summary>
    /// The parsed fields of a query string or fragment.
    /// </summary>
    /// <remarks>
    /// <b>Case-insensitive on purpose</b>, so a field is found whatever its spelling.
    /// </remarks>
    private static Dictionary<string, string> ParseFields(string encoded)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Empty segments from && or a trailing & are dropped; a pair with no '=' or an empty name,
        // such as =x, is skipped.
        foreach (var pair in encoded.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = pair.IndexOf('=');
            if (equals <= 0)
            {
                continue;
            }

            var key = Uri.UnescapeDataString(pair[..equals]);
            // '+' becomes a space before unescaping, so a literal plus survives only as %2B:
            // a+b%2Bc decodes to "a b+c". The key gets no '+' handling.
            var value = Uri.UnescapeDataString(pair[(equals + 1)..].Replace('+', ' '));
            // Assignment rather than Add, so a repeated field does not throw and the last one
            // wins.
            fields[key] = value;
        }

        return fields;
    }
}
