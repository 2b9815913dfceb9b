/*
 * Fetches the update feed and then its signature from two fixed addresses and returns both as raw
 * bytes for the caller to verify. The signature is asked for only after the feed arrives, and
 * either one failing yields null rather than half a document. Both reads go through GetAsync,
 * which refuses a non-success status, an announced length over the cap, and a body that outgrows
 * the cap while streaming. One HttpClient serves both reads and is released by Dispose.
 */
using LorvoLix.Core.Updates;

namespace LorvoLix.App.Platform;

/// <summary>
/// What the update check reads the two files over: one small file that says what is out, and one
/// that proves it, each at an address fixed in the source.
/// </summary>
internal sealed class HttpUpdateFeedSource : IUpdateFeedSource, IDisposable
{
    /// <summary>
    /// Either file fits comfortably in this. It is read to a size rather than trusted, because a
    /// feed that answers with something other than this file is not one to keep reading.
    /// </summary>
    private const int MaxManifestBytes = 64 * 1024;

    /// <summary>
    /// Running out of time makes HttpClient throw rather than return null, and nothing in this
    /// class catches that.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    private readonly HttpClient _http;
    private readonly Uri _feed;
    private readonly Uri _signature;

    public HttpUpdateFeedSource(Uri? feed = null, Uri? signature = null)
    {
        _feed = feed ?? UpdateEndpoints.Feed;
        _signature = signature ?? UpdateEndpoints.FeedSignature;
        _http = new HttpClient(new HttpClientHandler
        {
            // The feed's address is the one fixed in the source, and nothing else's is asked for in
            // its place.
            AllowAutoRedirect = false,
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
        })
        { Timeout = Timeout };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("LorvoLix-Updater/1.0");
    }

    public async Task<UpdateFeedDocument?> FetchAsync(CancellationToken cancellationToken)
    {
        var json = await GetAsync(_feed, MaxManifestBytes, cancellationToken).ConfigureAwait(false);
        if (json is null)
            return null;

        var sig = await GetAsync(_signature, MaxManifestBytes, cancellationToken).ConfigureAwait(false);
        return sig is null ? null : new UpdateFeedDocument(json, sig);
    }

    private async Task<byte[]?> GetAsync(Uri uri, int maxBytes, CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        // Redirects are not followed, so a 3xx answer also lands here and counts as a failure.
        if (!response.IsSuccessStatusCode)
        {
            Diagnostics.Log($"[update] {uri} returned {(int)response.StatusCode}");
            return null;
        }
        // A missing Content-Length compares as false, so such a body goes on to the checked read
        // below. The cap is 65,536 bytes.
        if (response.Content.Headers.ContentLength > maxBytes)
        {
            Diagnostics.Log($"[update] {uri} is {response.Content.Headers.ContentLength} bytes; refusing");
            return null;
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        // Reads in 8,192-byte chunks. Eight full chunks make exactly 65,536 bytes and are kept;
        // one byte more is refused. The bytes counted are those after automatic decompression.
        while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            // This too, because the length above is whatever the server said it would send.
            if (buffer.Length + read > maxBytes)
            {
                Diagnostics.Log($"[update] {uri} exceeded {maxBytes} bytes while reading; refusing");
                return null;
            }
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    public void Dispose() => _http.Dispose();
}
