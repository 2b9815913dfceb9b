/*
 * Asks a remote vocalization service to add Hebrew marks to a text segment and rebuilds the text
 * from its token reply. VocalizeAsync posts a JSON request through one shared HttpClient and turns
 * network and HTTP errors into NikudException. ParseResponse then concatenates, in order, each
 * token's best option or its original word, and TopOption accepts the three shapes an option can
 * take. Malformed JSON, a non-array root, a non-object token or an empty result all become
 * NikudException, so a caller gets text, that exception, or a cancellation.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace LorvoLix.Core.Nikud;

/// <summary>Failures are surfaced as status, never swallowed.</summary>
public sealed class NikudException : Exception
{
    public NikudException(string message) : base(message) { }
}

/// <summary>
/// Sends a Hebrew segment of the recognized text to Dicta's nakdan service and returns
/// the same text vocalized.
/// </summary>
public sealed class NikudClient : INikudClient
{
    /// <summary>The Dicta nakdan API.</summary>
    public const string Endpoint = "https://nakdan-2-0.loadbalancer.dicta.org.il/api";

    /// <summary>
    /// One long-lived client shared by every call so its connections are pooled, with an
    /// 8-second timeout per request.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    /// <summary>Where requests are posted: <see cref="Endpoint"/> unless given another.</summary>
    private readonly string _endpoint;

    public NikudClient(string endpoint = Endpoint) => _endpoint = endpoint;

    private static HttpClient CreateClient()
    {
        // The client is static and shared, so the 8-second timeout and the Accept header apply to
        // every call in the process.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        client.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/json");
        return client;
    }

    public async Task<string> VocalizeAsync(string hebrewSegment, CancellationToken ct = default)
    {
        // With default serializer options, anonymous-type property names are written as declared,
        // so the names here are the wire names.
        var body = JsonSerializer.Serialize(new
        {
            task = "nakdan",
            genre = "modern",
            data = hebrewSegment,
            addmorph = false,
            keepqq = false,
            keepmetagim = true,
        });
        using var content = new StringContent(body, Encoding.UTF8, "application/json");
        HttpResponseMessage resp;
        try
        {
            // Cancellation passes through unwrapped. HttpClient's own timeout also surfaces as an
            // OperationCanceledException, so an 8-second timeout reaches the caller as
            // cancellation rather than as NikudException.
            resp = await Http.PostAsync(_endpoint, content, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            throw new NikudException("Network error reaching the nikud service: " + e.Message);
        }
        // A non-success status is reported by its number only; the response body is not read.
        if (!resp.IsSuccessStatusCode)
            throw new NikudException($"Nikud service returned HTTP {(int)resp.StatusCode}.");
        var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return ParseResponse(json);
    }

    /// <summary>
    /// Reads the service's reply: a JSON array with one object per input token.
    /// "word" is the original token, "sep" marks a separator, and a Hebrew token
    /// carries its predictions in "options" best-first (a trailing "|" is
    /// stripped). The renderer takes the first option; a token with no options
    /// contributes its word.
    /// </summary>
    public static string ParseResponse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Array)
                throw new NikudException("Unexpected nikud response shape (expected an array of tokens).");
            var sb = new StringBuilder();
            foreach (var token in root.EnumerateArray())
            {
                if (token.ValueKind != JsonValueKind.Object)
                    throw new NikudException("Unexpected nikud token shape.");
                // A missing or non-string word counts as empty, so a separator token without one
                // adds nothing.
                var word = token.TryGetProperty("word", out var w) && w.ValueKind == JsonValueKind.String
                    ? w.GetString() ?? "" : "";
                // A separator token is not vocalizable text: it is passed through as is.
                if (token.TryGetProperty("sep", out var sep)
                    && sep.ValueKind == JsonValueKind.True)
                {
                    // Only a literal true marks a separator; "sep": false or a missing sep sends
                    // the token through TopOption.
                    sb.Append(word);
                }
                else
                {
                    // A token without a usable option keeps its original word, so text the service
                    // leaves unvocalized passes through unchanged.
                    sb.Append(TopOption(token) ?? word);
                }
            }
            // An empty array, or tokens that all render as empty, count as failure rather than
            // producing an empty string.
            if (sb.Length == 0) throw new NikudException("Empty nikud response.");
            return sb.ToString();
        }
        catch (JsonException)
        {
            // A NikudException thrown inside the try is not a JsonException, so it passes through
            // this catch untouched.
            throw new NikudException("Couldn't read the nikud response.");
        }
    }

    /// <summary>
    /// The reply shapes of "options"[0]: a plain string; an array whose [0] is
    /// a string; or an object whose "w" is the woven word. The renderer wants
    /// the top reading, layout tells stripped.
    /// </summary>
    private static string? TopOption(JsonElement token)
    {
        if (!token.TryGetProperty("options", out var options)
            || options.ValueKind != JsonValueKind.Array || options.GetArrayLength() == 0)
            return null;
        var first = options[0];
        // A first option of any other shape yields null, and the token falls back to its original
        // word.
        string? raw = first.ValueKind switch
        {
            JsonValueKind.String => first.GetString(),
            JsonValueKind.Array => first.GetArrayLength() > 0
                && first[0].ValueKind == JsonValueKind.String ? first[0].GetString() : null,
            JsonValueKind.Object => first.TryGetProperty("w", out var w)
                && w.ValueKind == JsonValueKind.String ? w.GetString() : null,
            _ => null,
        };
        // Every "|" is removed, not only a trailing one: "ab|" and "a|b" both become "ab".
        return raw?.Replace("|", "");
    }
}
