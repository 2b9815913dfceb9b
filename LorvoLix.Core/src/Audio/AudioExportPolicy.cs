/*
 * Holds the numbers and rules that pace requests to the hosted voice. IsSlowPath picks the slow or
 * fast rate. That choice sets a chunk size and a time budget of 12 seconds plus a per-character
 * time, capped at TimeoutCeilingSeconds. It also decides whether a line fits under that cap: 500
 * slow characters get 12 + 500 × 0.08 = 52 s, while 1000 would need 92 s, so they are capped at 90
 * and do not fit. After a failure, IsRetryable and StatusOf decide whether to ask again, and
 * RetryDelay decides how long to wait by combining the fixed Backoff with a capped server hint.
 */
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Models;
using LorvoLix.Core.Tts.Cloud;

namespace LorvoLix.Core.Audio;

/// <summary>
/// Timeouts, line sizes, concurrency and retry rules for saving a reading as audio through the
/// hosted voice.
/// </summary>
public static class AudioExportPolicy
{
    /// <summary>
    /// Longest a single TTS request is allowed to run, whatever its length.
    /// </summary>
    public const double TimeoutCeilingSeconds = 90;

    /// <summary>Fixed part of a request's budget, before its per-character time.</summary>
    public const double TimeoutBaseSeconds = 12;

    /// <summary>Seconds of synthesis per character at the slow voice.</summary>
    public const double SlowSecondsPerChar = 0.08;

    /// <summary>Seconds of synthesis per character at the fast voice.</summary>
    public const double FastSecondsPerChar = 0.02;

    /// <summary>Characters per request on the slow path.</summary>
    public const int SlowChunkChars = 500;

    /// <summary>Characters per request otherwise.</summary>
    public const int FastChunkChars = 1200;

    /// <summary>How many requests are outstanding at once.</summary>
    public const int Concurrency = 3;

    /// <summary>Total tries per line.</summary>
    public const int Attempts = 3;

    /// <summary>Pause after each failed attempt, in order; the last one repeats.</summary>
    public static readonly IReadOnlyList<TimeSpan> Backoff = [TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(6)];

    /// <summary>Most of the server's asked-for pause that is honoured.</summary>
    public const double MaxRetryAfterSeconds = 30;

    /// <summary>True for the line only the slow rate can hear: Hebrew text at the best tier.</summary>
    public static bool IsSlowPath(ProxyTtsTier tier, string text)
        => tier == ProxyTtsTier.Best && TextScripts.ContainsHebrew(text);

    /// <summary>
    /// Characters per request on the given path.
    /// </summary>
    public static int ChunkChars(bool slowPath) => slowPath ? SlowChunkChars : FastChunkChars;

    /// <summary>
    /// How long one line of this size may take, from its own pace: its budget that grows with its
    /// length under <see cref="TimeoutCeilingSeconds"/>, rather than one flat ceiling.
    /// </summary>
    public static TimeSpan Budget(int chars, bool slowPath)
        => TimeSpan.FromSeconds(Math.Min(UnclippedSeconds(chars, slowPath), TimeoutCeilingSeconds));

    /// <summary>
    /// True while this line's own wait fits inside <see cref="TimeoutCeilingSeconds"/>.
    /// </summary>
    public static bool FitsUnderCeiling(int chars, bool slowPath)
        => UnclippedSeconds(chars, slowPath) < TimeoutCeilingSeconds;

    /// <summary>The whole budget before the ceiling caps it, in seconds.</summary>
    private static double UnclippedSeconds(int chars, bool slowPath)
        => TimeoutBaseSeconds + Math.Max(0, chars) * (slowPath ? SlowSecondsPerChar : FastSecondsPerChar);

    /// <summary>
    /// Whether a failed line is worth asking again: rate limits, timeouts, network errors and
    /// transient proxy failures are; a cancellation or anything else is not.
    /// </summary>
    public static bool IsRetryable(Exception error) => error switch
    {
        OperationCanceledException => false,
        ExportRateLimitedException or TimeoutException or System.Net.Http.HttpRequestException
            or System.Net.WebSockets.WebSocketException => true,
        ProxyException proxy => IsRetryableProxy(proxy),
        _ => false,
    };

    /// <summary>Network and provider errors, and server errors with status 429 or 500 and up.</summary>
    private static bool IsRetryableProxy(ProxyException proxy) => proxy.Kind switch
    {
        ProxyFailure.Network => true,
        ProxyFailure.ProviderError => true,
        ProxyFailure.Server => StatusOf(proxy) is { } code && (code == 429 || code >= 500),
        _ => false,
    };

    /// <summary>
    /// The status a <see cref="ProxyException"/> carries: its own field, else the digits its
    /// message ends with.
    /// </summary>
    public static int? StatusOf(ProxyException error)
    {
        // A status in the HTTP range on the exception itself wins; anything else falls back to
        // parsing the message.
        if (error.StatusCode is >= 100 and < 600) return error.StatusCode;
        string message = error.Message;
        // Walks back over the trailing ASCII digits, so "Server error 503" leaves start at the 5
        // and yields 503.
        int end = message.Length, start = end;
        while (start > 0 && char.IsAsciiDigit(message[start - 1])) start--;
        // A message that does not end in a digit carries no status.
        if (start == end) return null;
        // Digits that are out of range or overflow give null, so a message ending in 42 yields no
        // status.
        return int.TryParse(message.AsSpan(start, end - start), out int code) && code is >= 100 and < 600 ? code : null;
    }

    /// <summary>
    /// How long before the next try: the step's own gap, or the provider's own <c>Retry-After</c>
    /// when it asks for longer.
    /// </summary>
    public static TimeSpan RetryDelay(int failedAttempt, TimeSpan? retryAfter)
    {
        // Failed attempt 1 waits 2 s, attempt 2 waits 6 s, and any later attempt repeats 6 s; the
        // clamp also keeps zero or negative counts at the first step.
        TimeSpan step = Backoff[Math.Clamp(failedAttempt - 1, 0, Backoff.Count - 1)];
        if (retryAfter is not { } hint) return step;
        // The hint is clamped to between 0 and 30 seconds and is used only if it is longer than
        // the step. A 45 s hint on the first retry waits 30 s, while a 1 s hint waits the 2 s
        // step.
        TimeSpan asked = TimeSpan.FromSeconds(Math.Clamp(hint.TotalSeconds, 0, MaxRetryAfterSeconds));
        return asked > step ? asked : step;
    }

    /// <summary>Text with no letter or digit in it says nothing and can be left out of the audio.</summary>
    public static bool IsSpeakable(string text)
    {
        // Null, empty and whitespace-only text is never speakable.
        if (string.IsNullOrWhiteSpace(text)) return false;
        foreach (char character in text)
        {
            // One letter or digit in any script is enough, so "1." counts while "---" does not.
            if (char.IsLetterOrDigit(character)) return true;
        }

        return false;
    }
}
