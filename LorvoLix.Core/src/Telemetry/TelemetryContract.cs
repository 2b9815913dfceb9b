/*
 * The rules every telemetry row must meet before it is spooled or sent: how a version string is
 * written on the wire, what an install identifier looks like, how old a row may grow before it is
 * dropped, and which property values are plain tokens. The queue, the batch, the service and the
 * pricing bridge all judge rows by these same rules.
 */
using System.Text;

namespace LorvoLix.Core.Telemetry;

/// <summary>The wire contract's small rules, shared by everything that builds or keeps a row.</summary>
public static class TelemetryContract
{
    /// <summary>A row older than this is no longer sent: the server counts recent use only.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(30);

    /// <summary>How far ahead of the clock a row may be stamped, for a clock corrected after it.</summary>
    public static readonly TimeSpan MaxSkew = TimeSpan.FromMinutes(10);

    /// <summary>The longest version string and payload value sent.</summary>
    public const int MaxLength = 64;

    /// <summary>
    /// A version as it travels: trimmed, only letters, digits, spaces and <c>. - _ + ( )</c>, at
    /// most <see cref="MaxLength"/> characters. "Windows 10.0.22631" stays as it is; an empty result
    /// reads "unknown".
    /// </summary>
    public static string Version(string? version)
    {
        var kept = new StringBuilder();
        foreach (var c in (version ?? string.Empty).Trim())
        {
            if (kept.Length == MaxLength) break;
            if (char.IsAsciiLetterOrDigit(c) || c is ' ' or '.' or '-' or '_' or '+' or '(' or ')')
                kept.Append(c);
        }
        var text = kept.ToString().Trim();
        return text.Length == 0 ? "unknown" : text;
    }

    /// <summary>A new random install identifier: a GUID in its lower-case hyphenated form.</summary>
    public static string NewIdentifier() => Guid.NewGuid().ToString("D");

    /// <summary>True for a non-empty GUID in the hyphenated form <see cref="NewIdentifier"/> writes.</summary>
    public static bool IsIdentifier(string? value) =>
        Guid.TryParseExact(value, "D", out var id) && id != Guid.Empty;

    /// <summary>
    /// True while a row stamped at <paramref name="timestamp"/> may still be sent at
    /// <paramref name="now"/>: no older than <see cref="MaxAge"/> and no further ahead than
    /// <see cref="MaxSkew"/>.
    /// </summary>
    public static bool IsFreshTimestamp(DateTimeOffset timestamp, DateTimeOffset now) =>
        timestamp >= now - MaxAge && timestamp <= now + MaxSkew;

    /// <summary>
    /// True for a plain token a property may carry: 1 to <see cref="MaxLength"/> ASCII letters,
    /// digits and <c>_ - . +</c>, so free text, paths and addresses never reach the wire.
    /// </summary>
    public static bool IsPayloadValue(string? value) =>
        value is { Length: > 0 and <= MaxLength }
        && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-' or '.' or '+');
}
