/*
 * Sends a PNG to the proxy's ocr endpoint and turns the reply into a transcript plus optional word
 * boxes. RecognizeWithWordsAsync fetches a bearer token, posts the base64 image, and lets the
 * shared PlanSignal stamp the request and observe the response. It then maps the status code: a
 * 200 is parsed, and every other code becomes a ProxyException with its own failure kind.
 * ReadBalance and ReadWords read the 200 body leniently, yielding null or skipping entries rather
 * than throwing, so only a missing or non-string text field fails a 200.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Licensing;

namespace LorvoLix.Core.Ocr.Cloud;

/// <summary>One recognized word as the proxy's <c>ocr</c> endpoint sends it: its text, its
/// rectangle in image pixels, and the line it came on — the line is what stops the reading order
/// gluing the last word of one line to the first of the next.</summary>
public sealed record ProxyOcrWord(string Text, double X, double Y, double Width, double Height, string Line);

/// <summary>The proxy's <c>ocr</c> reply: the transcript and, where the engine produced one,
/// the word geometry behind it. Words empty means the region is recognized but nothing could be
/// <i>located</i> on it.</summary>
public sealed record ProxyOcrResult(string Text, IReadOnlyList<ProxyOcrWord> Words);

/// <summary>
/// The proxy's OCR calls: <c>POST ocr</c> with <c>{image:&lt;b64 png&gt;,engine:"best"}</c> and
/// the bearer token, the word geometry optional (an engine without it returns the transcript only),
/// and on 200 a piggybacked <c>credits.balance</c> that is reported whenever it's present — but
/// never inferred from a missing one.
/// </summary>
public sealed class ProxyOcrClient
{
    private readonly Uri _baseUrl;
    private readonly Func<CancellationToken, Task<string>> _tokenProvider;
    private readonly HttpClient _http;
    private readonly Action<decimal>? _onBalance;
    private readonly Action? _onInsufficientCredits;

    /// <param name="onBalance">Called with the live meter balance from every 200 that carries one.</param>
    /// <param name="onInsufficientCredits">Called on the 402 path so the caller can zero the balance.</param>
    /// <param name="http">Defaults to a client of its own with a 60-second timeout; a test injects one.</param>
    public ProxyOcrClient(Func<CancellationToken, Task<string>> tokenProvider, Uri? baseUrl = null,
        HttpClient? http = null, Action<decimal>? onBalance = null, Action? onInsufficientCredits = null)
    {
        _tokenProvider = tokenProvider;
        _baseUrl = baseUrl ?? CloudConfig.ProxyUrl;
        // The 60-second timeout applies only to the client created here; an injected client keeps
        // its own settings.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        _onBalance = onBalance;
        _onInsufficientCredits = onInsufficientCredits;
    }

    /// <summary>The transcript only — <see cref="RecognizeWithWordsAsync"/>'s <c>Text</c>.</summary>
    public async Task<string> RecognizeAsync(byte[] imagePng, CancellationToken ct = default)
    {
        var result = await RecognizeWithWordsAsync(imagePng, ct).ConfigureAwait(false);
        return result.Text;
    }

    /// <summary>Recognize a region; returns the transcript and the word geometry the engine
    /// supplied (possibly empty). Throws <see cref="ProxyException"/> — with
    /// <see cref="ProxyFailure.AuthUnavailable"/> when no token could be obtained,
    /// <see cref="ProxyFailure.InsufficientCredits"/> on 402, <see cref="ProxyFailure.ProviderError"/>
    /// on 502, <see cref="ProxyFailure.Unauthorized"/> on 401. A 200 carrying an empty transcript
    /// is a success (no text), not a failure: the caller decides what "no text" means.</summary>
    public async Task<ProxyOcrResult> RecognizeWithWordsAsync(byte[] imagePng, CancellationToken ct = default)
    {
        string token;
        // Any failure while getting a token, cancellation included, is wrapped as AuthUnavailable,
        // so the request is never sent without a token.
        try { token = await _tokenProvider(ct).ConfigureAwait(false); }
        catch (System.Exception e) { throw new ProxyException(ProxyFailure.AuthUnavailable, innerException: e); }

        // The whole image travels as base64 inside JSON, which is about four thirds of the PNG
        // size: a 300 KB capture becomes roughly 400 KB of body.
        var body = new Dictionary<string, string> { ["image"] = Convert.ToBase64String(imagePng), ["engine"] = "best" };
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "ocr")) { Content = JsonContent.Create(body) };
        // TryAddWithoutValidation skips header parsing, so the token is sent exactly as the
        // provider returned it.
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        PlanSignal.Shared.Stamp(req);
        HttpResponseMessage resp;
        // HttpClient reports its own timeout as an OperationCanceledException. When the caller's
        // token is not cancelled, that exception is flagged as a timeout; a real caller
        // cancellation is still wrapped as Network, with isTimeout false.
        try { resp = await _http.SendAsync(req, ct).ConfigureAwait(false); }
        catch (Exception e) { throw new ProxyException(ProxyFailure.Network, e.Message, isTimeout: e is OperationCanceledException && !ct.IsCancellationRequested, innerException: e); }
        // This runs before the status switch, so every response that arrives is observed, error
        // codes included.
        PlanSignal.Shared.Observe(resp);

        using (resp)
        {
            switch ((int)resp.StatusCode)
            {
                case 200:
                {
                    var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    try
                    {
                        using var doc = JsonDocument.Parse(text);
                        // The balance is reported before the transcript is checked, so a 200 that
                        // carries a balance but no usable text still updates the meter and then
                        // fails as ProviderError.
                        if (ReadBalance(doc.RootElement) is { } balance)
                            _onBalance?.Invoke(balance);
                        // A text field that is present as a string returns success even when it is
                        // empty. Absent, null or non-string text falls through to the
                        // ProviderError below.
                        if (doc.RootElement.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String && t.GetString() is { } recognized)
                            return new ProxyOcrResult(recognized, ReadWords(doc.RootElement));
                    }
                    catch (JsonException) { }
                    // Reached on unparseable JSON or a missing transcript; status 200 is kept on
                    // the exception to tell this case apart from a 502.
                    throw new ProxyException(ProxyFailure.ProviderError, statusCode: 200);
                }
                case 401:
                    throw new ProxyException(ProxyFailure.Unauthorized, statusCode: 401);
                case 402:
                    // The callback runs before the throw, so the caller can zero its balance
                    // whatever happens to the exception afterwards.
                    _onInsufficientCredits?.Invoke();
                    throw new ProxyException(ProxyFailure.InsufficientCredits, statusCode: 402);
                case 502:
                    throw new ProxyException(ProxyFailure.ProviderError, statusCode: 502);
                default:
                    // Every other code, such as 500, 429 or a redirect, becomes Server, with the
                    // number carried in both the message and statusCode.
                    throw new ProxyException(ProxyFailure.Server, $"status {(int)resp.StatusCode}", statusCode: (int)resp.StatusCode);
            }
        }
    }

    /// <summary>The piggybacked balance off a 200's body; null when absent or malformed — the
    /// caller never infers one from a missing field.</summary>
    internal static decimal? ReadBalance(JsonElement body)
    {
        if (body.ValueKind != JsonValueKind.Object) return null;
        // Only an object root is handed on for parsing; an array or scalar body yields null
        // without throwing.
        return CreditAmount.Parse(body, "balance");
    }

    /// <summary>The geometry the proxy's 200 carries: <c>words[{text,x,y,width,height,line}]</c>,
    /// entries without any required field skipped — geometry is optional on this path, a malformed
    /// entry is no reason to throw the transcript away.</summary>
    internal static IReadOnlyList<ProxyOcrWord> ReadWords(JsonElement body)
    {
        // Accepts only finite JSON numbers. A numeric string such as "12" or a non-finite value
        // gives null, which drops the whole entry.
        double? Number(JsonElement entry, string name)
            => entry.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number
                && p.TryGetDouble(out var v) && double.IsFinite(v) ? v : null;

        // A body without a words array gives an empty list, which ProxyOcrRecognizer treats as a
        // transcript without geometry.
        if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("words", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return Array.Empty<ProxyOcrWord>();
        var words = new List<ProxyOcrWord>();
        foreach (var entry in arr.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object) continue;
            // Empty text drops the entry, but an empty line id is kept, so words whose line is ""
            // group together as one line.
            if (Str(entry, "text") is not { Length: > 0 } text || Str(entry, "line") is not { } line) continue;
            // All four coordinates must be present; zero or negative sizes are still accepted
            // here.
            if (Number(entry, "x") is not { } x || Number(entry, "y") is not { } y
                || Number(entry, "width") is not { } w || Number(entry, "height") is not { } h) continue;
            words.Add(new ProxyOcrWord(text, x, y, w, h, line));
        }
        return words;
    }

    internal static string? Str(JsonElement entry, string name)
        => entry.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
}
