/*
 * Talks to the online voice over its websocket. One request is one connection: the speech config
 * and the SSML go out as text messages; the answer comes back as text messages naming a path
 * (turn.start, audio.metadata with word boundaries, turn.end) and binary messages holding a header
 * block and then MP3 audio. StreamAsync yields the audio and the boundaries as they come;
 * SynthesizeAsync gathers them under SynthesisTimeout. The address is a constructor argument, so a
 * test can point the client at its own server.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace LorvoLix.Core.Tts.Edge;

/// <summary>
/// The online voice's client, for streaming reads and whole syntheses alike.
/// </summary>
public sealed class EdgeTtsClient : IEdgeSpeechClient, IEdgeStreamingClient
{
    /// <summary>Where Edge's read-aloud synthesizes.</summary>
    public static readonly Uri DefaultEndpoint =
        new("wss://speech.platform.bing.com/consumer/speech/synthesize/readaloud/edge/v1");

    /// <summary>The longest one request may take, from connecting to its last audio.</summary>
    public static readonly TimeSpan SynthesisTimeout = TimeSpan.FromSeconds(45);

    /// <summary>The audio asked for: 24 kHz mono MP3 at 48 kbit/s.</summary>
    public const string OutputFormat = "audio-24khz-48kbitrate-mono-mp3";

    /// <summary>The sample rate of <see cref="OutputFormat"/>.</summary>
    public const int SampleRate = 24000;

    private readonly Uri _endpoint;

    /// <param name="endpoint">The service's address; null is Edge's own.</param>
    public EdgeTtsClient(Uri? endpoint = null) => _endpoint = endpoint ?? DefaultEndpoint;

    public async Task<EdgeSynthesisResult> SynthesizeAsync(
        string text, string voiceId, int ratePercent, string language, DateTimeOffset now,
        CancellationToken ct = default)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(SynthesisTimeout);
        using var audio = new MemoryStream();
        var boundaries = new List<EdgeWordBoundary>();
        try
        {
            await foreach (var ev in StreamAsync(text, voiceId, ratePercent, language, now, deadline.Token).ConfigureAwait(false))
            {
                if (ev.Audio is { } bytes) audio.Write(bytes);
                if (ev.Boundaries is { } words) boundaries.AddRange(words);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"The online voice did not finish within {SynthesisTimeout.TotalSeconds:0} s.");
        }
        return new EdgeSynthesisResult(audio.ToArray(), boundaries);
    }

    public async IAsyncEnumerable<EdgeStreamEvent> StreamAsync(
        string text, string voiceId, int ratePercent, string language, DateTimeOffset now,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        using var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Origin", "chrome-extension://jdiccldimpdaibmpdkjnbmckianbfold");
        socket.Options.SetRequestHeader("User-Agent", EdgeAuth.UserAgent);
        socket.Options.SetRequestHeader("Pragma", "no-cache");
        socket.Options.SetRequestHeader("Cache-Control", "no-cache");
        await socket.ConnectAsync(RequestUri(now), ct).ConfigureAwait(false);

        string timestamp = Timestamp(now);
        await SendAsync(socket,
            $"X-Timestamp:{timestamp}\r\nContent-Type:application/json; charset=utf-8\r\nPath:speech.config\r\n\r\n"
            + "{\"context\":{\"synthesis\":{\"audio\":{\"metadataoptions\":{\"sentenceBoundaryEnabled\":false,"
            + "\"wordBoundaryEnabled\":true},\"outputFormat\":\"" + OutputFormat + "\"}}}}\r\n", ct).ConfigureAwait(false);
        await SendAsync(socket,
            $"X-RequestId:{Guid.NewGuid():N}\r\nContent-Type:application/ssml+xml\r\nX-Timestamp:{timestamp}Z\r\nPath:ssml\r\n\r\n"
            + EdgeSsml.Document(text, voiceId, language, ratePercent), ct).ConfigureAwait(false);

        bool heard = false;
        while (true)
        {
            var (type, message) = await ReceiveAsync(socket, ct).ConfigureAwait(false);
            if (type == WebSocketMessageType.Close)
                throw new WebSocketException(WebSocketError.ConnectionClosedPrematurely,
                    "The online voice closed the connection before the end of its answer.");
            if (type == WebSocketMessageType.Binary)
            {
                // Two bytes of big-endian header length, the header block, then the audio.
                if (message.Length < 2) throw new InvalidDataException("The online voice sent an audio message without its header.");
                int headerLength = BinaryPrimitives.ReadUInt16BigEndian(message);
                if (message.Length < 2 + headerLength) throw new InvalidDataException("The online voice sent a cut-off audio message.");
                var audio = message[(2 + headerLength)..];
                if (audio.Length == 0) continue;
                heard = true;
                yield return EdgeStreamEvent.Sound(audio);
                continue;
            }
            string answer = Encoding.UTF8.GetString(message);
            int split = answer.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            string head = split < 0 ? answer : answer[..split];
            string body = split < 0 ? "" : answer[(split + 4)..];
            string? path = PathOf(head);
            if (path == "turn.end") break;
            if (path == "audio.metadata" && Boundaries(body) is { Count: > 0 } words)
                yield return EdgeStreamEvent.Words(words);
        }
        if (!heard) throw new InvalidDataException("The online voice sent no audio.");
        try { await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, ct).ConfigureAwait(false); }
        catch (WebSocketException) { /* the answer is complete; a rough close changes nothing */ }
    }

    /// <summary>The connection address with the token, Sec-MS-GEC and a fresh connection id.</summary>
    private Uri RequestUri(DateTimeOffset now)
    {
        var builder = new UriBuilder(_endpoint);
        string query = $"TrustedClientToken={EdgeAuth.TrustedClientToken}&Sec-MS-GEC={EdgeAuth.SecMsGec(now)}"
                       + $"&Sec-MS-GEC-Version={Uri.EscapeDataString(EdgeAuth.SecMsGecVersion)}&ConnectionId={Guid.NewGuid():N}";
        builder.Query = string.IsNullOrEmpty(builder.Query) ? query : builder.Query.TrimStart('?') + "&" + query;
        return builder.Uri;
    }

    /// <summary>The date in the JavaScript form the service expects, in UTC.</summary>
    private static string Timestamp(DateTimeOffset now) =>
        now.UtcDateTime.ToString("ddd MMM dd yyyy HH:mm:ss", CultureInfo.InvariantCulture)
        + " GMT+0000 (Coordinated Universal Time)";

    /// <summary>The Path header of a message's header block.</summary>
    private static string? PathOf(string head)
    {
        foreach (var line in head.Split("\r\n"))
            if (line.StartsWith("Path:", StringComparison.OrdinalIgnoreCase)) return line[5..].Trim();
        return null;
    }

    /// <summary>
    /// The word boundaries of an audio.metadata body; its offsets and durations are in 100 ns
    /// ticks from the start of the request's audio.
    /// </summary>
    internal static IReadOnlyList<EdgeWordBoundary> Boundaries(string body)
    {
        var words = new List<EdgeWordBoundary>();
        using var doc = JsonDocument.Parse(body);
        if (!doc.RootElement.TryGetProperty("Metadata", out var items)) return words;
        foreach (var item in items.EnumerateArray())
        {
            if (item.GetProperty("Type").GetString() != "WordBoundary") continue;
            var data = item.GetProperty("Data");
            words.Add(new EdgeWordBoundary(
                data.GetProperty("text").GetProperty("Text").GetString() ?? "",
                data.GetProperty("Offset").GetInt64() / 1e7,
                data.GetProperty("Duration").GetInt64() / 1e7));
        }
        return words;
    }

    private static Task SendAsync(ClientWebSocket socket, string message, CancellationToken ct) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, ct);

    /// <summary>One whole message, however many frames it came in.</summary>
    private static async Task<(WebSocketMessageType Type, byte[] Message)> ReceiveAsync(ClientWebSocket socket, CancellationToken ct)
    {
        using var message = new MemoryStream();
        var buffer = new byte[16 * 1024];
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, ct).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close) return (result.MessageType, []);
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) return (result.MessageType, message.ToArray());
        }
    }
}
