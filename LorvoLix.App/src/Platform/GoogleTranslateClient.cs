/*
 * Translates a region's text through Google's public translation endpoint. The text is sent in
 * pieces of whole lines that fit one request, each with the source language left to the service
 * to detect, and the translated segments of every answer are joined back in order, a line break
 * between pieces. A request that cannot reach the service, or does not answer in time, fails as a
 * network error; an error status or an answer with no translation in it fails as a service error.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using LorvoLix.Core.Abstractions;

namespace LorvoLix.App.Platform;

/// <summary>The translator behind "translate a region".</summary>
public sealed class GoogleTranslateClient : ITextTranslator
{
    /// <summary>The longest piece one request carries, well under the service's limit.</summary>
    private const int MaxPieceLength = 4000;

    private static readonly Uri DefaultEndpoint = new("https://translate.googleapis.com/translate_a/single");

    private readonly HttpClient _http;
    private readonly Uri _endpoint;

    /// <param name="endpoint">The service's address; the public endpoint when null.</param>
    public GoogleTranslateClient(Uri? endpoint = null, HttpClient? http = null)
    {
        _endpoint = endpoint ?? DefaultEndpoint;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    }

    public async Task<string> TranslateAsync(string text, string targetLanguage, CancellationToken ct = default)
    {
        var translated = new List<string>();
        foreach (var piece in Pieces(text))
            translated.Add(await TranslatePieceAsync(piece, targetLanguage, ct).ConfigureAwait(false));
        return string.Join("\n", translated);
    }

    private async Task<string> TranslatePieceAsync(string piece, string targetLanguage, CancellationToken ct)
    {
        var query = "client=gtx&sl=auto&dt=t&tl=" + Uri.EscapeDataString(targetLanguage);
        using var request = new HttpRequestMessage(HttpMethod.Post, new UriBuilder(_endpoint) { Query = query }.Uri)
        {
            Content = new FormUrlEncodedContent([new KeyValuePair<string, string>("q", piece)]),
        };
        string body;
        try
        {
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new TranslateException(
                    $"The translation service answered {(int)response.StatusCode}.", TranslateFailure.Service);
        }
        catch (HttpRequestException ex)
        {
            throw new TranslateException("The translation service could not be reached.", TranslateFailure.Network, ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // The client's own timeout, not the reader stopping.
            throw new TranslateException("The translation service did not answer in time.", TranslateFailure.Network, ex);
        }
        return Parse(body);
    }

    /// <summary>
    /// The answer is an array whose first item lists the translated segments, each an array
    /// that starts with the segment's translation.
    /// </summary>
    private static string Parse(string body)
    {
        try
        {
            using var json = JsonDocument.Parse(body);
            var segments = json.RootElement[0];
            var text = new StringBuilder();
            foreach (var segment in segments.EnumerateArray())
            {
                if (segment.ValueKind == JsonValueKind.Array && segment.GetArrayLength() > 0
                    && segment[0].ValueKind == JsonValueKind.String)
                    text.Append(segment[0].GetString());
            }
            if (text.Length == 0)
                throw new TranslateException("The translation service sent no translation.", TranslateFailure.Service);
            return text.ToString();
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or IndexOutOfRangeException)
        {
            throw new TranslateException("The translation service sent an answer that could not be read.",
                TranslateFailure.Service, ex);
        }
    }

    /// <summary>
    /// Whole lines gathered up to the piece limit; a single longer line is cut at the limit.
    /// </summary>
    private static IEnumerable<string> Pieces(string text)
    {
        var piece = new StringBuilder();
        foreach (var line in text.Split('\n'))
        {
            if (piece.Length > 0 && piece.Length + 1 + line.Length > MaxPieceLength)
            {
                yield return piece.ToString();
                piece.Clear();
            }
            var rest = line;
            while (rest.Length > MaxPieceLength)
            {
                yield return rest[..MaxPieceLength];
                rest = rest[MaxPieceLength..];
            }
            if (piece.Length > 0) piece.Append('\n');
            piece.Append(rest);
        }
        if (piece.Length > 0) yield return piece.ToString();
    }
}
