/*
 * The error a request through Quavolio's proxy ends in. It carries the ProxyFailure kind, the HTTP
 * status when the proxy answered with one, whether the request timed out, and the Retry-After the
 * proxy asked for, so callers can sort a failure without reading its message.
 */
namespace LorvoLix.Core.Cloud;

/// <summary>
/// A request through the proxy that gave no answer, with why.
/// </summary>
public sealed class ProxyException : Exception
{
    /// <param name="kind">Why the request gave no answer.</param>
    /// <param name="message">Details, such as the proxy's error code; the kind's name when none.</param>
    /// <param name="statusCode">The HTTP status the proxy answered with, if it answered.</param>
    /// <param name="isTimeout">Whether the request ran out of time rather than being refused.</param>
    /// <param name="retryAfter">How long the proxy asked to be left alone, if it said.</param>
    /// <param name="innerException">The failure behind this one.</param>
    public ProxyException(ProxyFailure kind, string? message = null, int? statusCode = null,
        bool isTimeout = false, TimeSpan? retryAfter = null, Exception? innerException = null)
        : base(message ?? kind.ToString(), innerException)
    {
        Kind = kind;
        StatusCode = statusCode;
        TimedOut = isTimeout;
        RetryAfter = retryAfter;
    }

    /// <summary>Why the request gave no answer.</summary>
    public ProxyFailure Kind { get; }

    /// <summary>The HTTP status the proxy answered with; null when no answer came.</summary>
    public int? StatusCode { get; }

    /// <summary>Whether the request ran out of time.</summary>
    public bool TimedOut { get; }

    /// <summary>The proxy's Retry-After, when it sent one.</summary>
    public TimeSpan? RetryAfter { get; }
}
