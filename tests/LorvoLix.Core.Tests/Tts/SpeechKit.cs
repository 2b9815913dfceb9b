/*
 * What the speech tests share: MP3 made in the test (silent MPEG-2 layer III frames of a known
 * length), a sound device that plays whatever it is given twenty times faster than real time, the
 * licence a read is routed with, and the two services on loopback: the cloud proxy (HTTP, on the
 * tests' loopback server) and the online voice (a websocket spoken the way the service speaks it).
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Audio.Streaming;
using LorvoLix.Core.Licensing;
using LorvoLix.Core.Models;

namespace LorvoLix.Core.Tests.Tts;

static class Mp3
{
    /// <summary>Seconds in one 24 kHz MPEG-2 layer III frame (576 samples).</summary>
    public const double FrameSeconds = 0.024;

    /// <summary>Silent 24 kHz mono frames at 48 kbit/s, 144 bytes each, lasting about <paramref name="seconds"/>.</summary>
    public static byte[] Silence(double seconds)
    {
        int frames = Math.Max(1, (int)Math.Round(seconds / FrameSeconds));
        var bytes = new byte[frames * 144];
        for (int i = 0; i < frames; i++)
        {
            bytes[i * 144] = 0xFF; bytes[i * 144 + 1] = 0xF3; bytes[i * 144 + 2] = 0x64; bytes[i * 144 + 3] = 0xC0;
        }
        return bytes;
    }
}

/// <summary>A sound device that plays what it is given at twenty times real time.</summary>
sealed class FastOutput(int sampleRate) : ISpeechOutput
{
    long _played;
    volatile bool _paused, _closed;

    public long PlayedSamples => Interlocked.Read(ref _played);
    public double LatencySeconds => 0;
    public bool Closed => _closed;
    public event Action<OutputInterruption>? Interrupted { add { } remove { } }

    public void Start(SpeechRenderCallback render)
    {
        var buffer = new float[sampleRate / 10];
        new Thread(() =>
        {
            while (!_closed)
            {
                if (!_paused)
                {
                    render(buffer);
                    Interlocked.Add(ref _played, buffer.Length);
                }
                Thread.Sleep(5);
            }
        }) { IsBackground = true }.Start();
    }

    public void Pause() => _paused = true;
    public void Resume() => _paused = false;
    public bool TryRestart() => false;
    public void Abandon(Exception reason) => _closed = true;
    public void Dispose() => _closed = true;
}

/// <summary>
/// One thread that runs what is posted to it in order, like the app's window thread: a read
/// started on it reports back on it, one callback after another.
/// </summary>
sealed class WindowThread : SynchronizationContext
{
    readonly System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback, object?)> _queue = [];

    public WindowThread()
    {
        new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var (callback, state) in _queue.GetConsumingEnumerable()) callback(state);
        }) { IsBackground = true }.Start();
    }

    public override void Post(SendOrPostCallback d, object? state) => _queue.Add((d, state));
}

/// <summary>What an engine reported during one read.</summary>
sealed class Heard
{
    readonly WindowThread _window = new();
    public readonly TaskCompletionSource Started = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public readonly List<TextRange> Words = [];
    public readonly List<string> Errors = [];
    public Exception? Failure;
    public (int ResumeAt, string Message)? FailedAfterStart;
    public readonly TaskCompletionSource Ended = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public void Watch(ITtsEngine engine)
    {
        engine.OnWordBoundary = (range, _) => { lock (Words) Words.Add(range); };
        engine.OnSpeechStarted = () => Started.TrySetResult();
        engine.OnFinish = () => Ended.TrySetResult();
        engine.OnError = message => { Errors.Add(message); Ended.TrySetResult(); };
        if (engine is ITtsFailureSource failures) failures.OnFailure = e => Failure = e;
        if (engine is ISpeechContinuationSource continuation)
            continuation.OnFailedAfterStart = (at, message) => { FailedAfterStart = (at, message); Ended.TrySetResult(); };
    }

    /// <summary>Starts the read on the window thread, as the app does.</summary>
    public void Speak(ITtsEngine engine, IReadOnlyList<SpeechRun> runs, float rate) =>
        _window.Post(_ => engine.Speak(runs, rate), null);

    public Task EndAsync() => Ended.Task.WaitAsync(TimeSpan.FromSeconds(20));

    /// <summary>The source text of every word reported, in order.</summary>
    public string[] Texts(string source) { lock (Words) return Words.Select(w => source.Substring(w.Location, w.Length)).ToArray(); }
}

/// <summary>A licence that grants what it is told to.</summary>
sealed class GrantedLicense(params PremiumFeature[] granted) : ILicense
{
    public bool IsPro => granted.Length > 0;
    public bool IsEntitled(PremiumFeature feature) => granted.Contains(feature);
    public LicenseStatus Status => IsPro ? new(LicenseState.Active) : LicenseStatus.FreeStatus;
}

static class Runs
{
    /// <summary>Runs of the text, split where it changes between Hebrew and Latin letters.</summary>
    public static IReadOnlyList<SpeechRun> Of(string text) =>
        Regex.Matches(text, @"[\u0590-\u05FF][\u0590-\u05FF\s\d.,!?]*|[^\u0590-\u05FF]+")
            .Select(m => new SpeechRun(m.Value, null, m.Index,
                Regex.IsMatch(m.Value, @"[\u0590-\u05FF]") ? TextScript.Hebrew : TextScript.Latin))
            .Where(r => !string.IsNullOrWhiteSpace(r.Text))
            .ToList();

    /// <summary>The words of the text without the punctuation that ends them.</summary>
    public static string[] Words(string text) => text.Split(' ').Select(w => w.TrimEnd('.', ',')).ToArray();
}

/// <summary>The cloud proxy on loopback: every request is recorded and answered by the test.</summary>
sealed class ProxyStandIn : IDisposable
{
    readonly LoopbackServer _server;
    public readonly List<(string Path, string Body, string? Authorization)> Requests = [];
    public Uri Address => _server.BaseUrl;

    public ProxyStandIn(Func<HttpListenerContext, string, Task> answer) => _server = new LoopbackServer(async context =>
    {
        string body = await StandIn.BodyOf(context);
        lock (Requests) Requests.Add((context.Request.Url!.AbsolutePath, body, context.Request.Headers["Authorization"]));
        await answer(context, body);
    });

    /// <summary>Answers 200 with the audio, and the balance header when given.</summary>
    public static async Task Audio(HttpListenerContext context, byte[] mp3, string? balance = null)
    {
        context.Response.ContentType = "audio/mpeg";
        if (balance is not null) context.Response.Headers["X-Credits-Balance"] = balance;
        context.Response.ContentLength64 = mp3.Length;
        await context.Response.OutputStream.WriteAsync(mp3);
    }

    public static void Status(HttpListenerContext context, int status) => context.Response.StatusCode = status;

    public void Dispose() => _server.Dispose();
}

/// <summary>
/// The online voice on loopback. Each connection gets the speech config and the SSML, and answers
/// like the service: turn.start, the word boundaries (one word every twelve frames, 0.288 s), the
/// audio in binary messages, turn.end. With <c>refuse</c> set it turns the connection down with a
/// 403.
/// </summary>
sealed class EdgeStandIn : IDisposable
{
    public const double SecondsPerWord = 12 * Mp3.FrameSeconds;
    readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    readonly bool _refuse;
    public readonly List<string> Ssml = [];
    public Uri Address { get; }

    public EdgeStandIn(bool refuse = false)
    {
        _refuse = refuse;
        _listener.Start();
        Address = new Uri($"ws://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/edge/v1");
        _ = Task.Run(ServeAsync);
    }

    async Task ServeAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); } catch { return; }
            _ = Task.Run(async () => { using (client) try { await AnswerAsync(client.GetStream()); } catch { } });
        }
    }

    async Task AnswerAsync(NetworkStream stream)
    {
        var request = new StringBuilder();
        var one = new byte[1];
        while (!request.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1) request.Append((char)one[0]);
        if (_refuse)
        {
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
            return;
        }
        string key = Regex.Match(request.ToString(), @"Sec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
        string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        await stream.WriteAsync(Encoding.ASCII.GetBytes(
            $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
        using var socket = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true });
        await ReceiveTextAsync(socket); // speech.config
        string ssml = await ReceiveTextAsync(socket);
        lock (Ssml) Ssml.Add(ssml);
        string text = WebUtility.HtmlDecode(Regex.Match(ssml, "<prosody[^>]*>(.*)</prosody>", RegexOptions.Singleline).Groups[1].Value);
        // Like the service, a boundary names the word without the punctuation after it.
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => w.TrimEnd('.', ',')).ToArray();

        await SendTextAsync(socket, "Path:turn.start", "{}");
        string metadata = "{\"Metadata\":[" + string.Join(",", words.Select((w, i) =>
            $"{{\"Type\":\"WordBoundary\",\"Data\":{{\"Offset\":{(long)(i * SecondsPerWord * 1e7)},\"Duration\":2000000,\"text\":{{\"Text\":{System.Text.Json.JsonSerializer.Serialize(w)},\"Length\":{w.Length}}}}}}}")) + "]}";
        await SendTextAsync(socket, "Path:audio.metadata", metadata);
        var audio = Mp3.Silence(words.Length * SecondsPerWord);
        var header = Encoding.ASCII.GetBytes("X-RequestId:1\r\nContent-Type:audio/mpeg\r\nPath:audio\r\n");
        for (int at = 0; at < audio.Length; at += 1440)
        {
            var chunk = audio.AsSpan(at, Math.Min(1440, audio.Length - at));
            var message = new byte[2 + header.Length + chunk.Length];
            message[0] = (byte)(header.Length >> 8); message[1] = (byte)header.Length;
            header.CopyTo(message, 2);
            chunk.CopyTo(message.AsSpan(2 + header.Length));
            await socket.SendAsync(message, WebSocketMessageType.Binary, true, default);
        }
        await SendTextAsync(socket, "Path:turn.end", "{}");
        try { await socket.ReceiveAsync(new byte[16], default); } catch { }
    }

    static async Task<string> ReceiveTextAsync(WebSocket socket)
    {
        using var message = new MemoryStream();
        var buffer = new byte[8192];
        WebSocketReceiveResult result;
        do { result = await socket.ReceiveAsync(buffer, default); message.Write(buffer, 0, result.Count); } while (!result.EndOfMessage);
        return Encoding.UTF8.GetString(message.ToArray());
    }

    static Task SendTextAsync(WebSocket socket, string path, string body) =>
        socket.SendAsync(Encoding.UTF8.GetBytes($"X-RequestId:1\r\nContent-Type:application/json; charset=utf-8\r\n{path}\r\n\r\n{body}"),
            WebSocketMessageType.Text, true, default);

    public void Dispose() => _listener.Stop();
}
