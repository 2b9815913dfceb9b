/*
 * One crash report as it is spooled and sent: a random id, when it happened, its kind, the
 * exception's type, the frames of LorvoLix's own code it passed through, and a signature that
 * names the same fault the same way each time. No message and no file path is kept.
 * CrashReportFactory builds one from an exception.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LorvoLix.Core.Settings;

namespace LorvoLix.Core.Telemetry;

/// <summary>One recorded crash.</summary>
/// <param name="Signature">The same for the same fault: type and frames hashed, so a repeat in one
/// session is recognised.</param>
/// <param name="Type">The exception's type name.</param>
/// <param name="Frames">The methods of LorvoLix's own code the exception passed through, innermost
/// first, as <c>Namespace.Type.Method</c>.</param>
/// <param name="Owner">The signed-in account it was recorded under; null when none was. Never sent.</param>
public sealed record TelemetryCrash(
    string Id,
    DateTimeOffset Timestamp,
    TelemetryCrashKind Kind,
    string Signature,
    string Type,
    List<string> Frames,
    string? Owner = null)
{
    /// <summary>The crash as it is sent.</summary>
    public Dictionary<string, object?> Wire() => new(StringComparer.Ordinal)
    {
        ["id"] = Id,
        ["timestamp"] = Timestamp.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
        ["kind"] = JsonNamingPolicy.CamelCase.ConvertName(TolerantEnumConverter<TelemetryCrashKind>.DeclaredName(Kind)),
        ["signature"] = Signature,
        ["type"] = Type,
        ["frames"] = Frames ?? [],
    };
}

/// <summary>Turns an exception into a <see cref="TelemetryCrash"/> that carries no content.</summary>
public static class CrashReportFactory
{
    /// <summary>The most frames a report keeps.</summary>
    public const int MaxFrames = 20;

    /// <summary>Only frames in this namespace are kept: where in LorvoLix's own code it happened.</summary>
    private const string OwnNamespace = "LorvoLix.";

    /// <summary>
    /// The report for <paramref name="error"/>, or null for a cancellation, which is how work is
    /// stopped rather than a fault. An aggregate of one exception is reported as that exception.
    /// </summary>
    public static TelemetryCrash? FromException(
        Exception error, TelemetryCrashKind kind, DateTimeOffset timestamp, string? owner = null)
    {
        while (error is AggregateException { InnerExceptions.Count: 1 } single)
            error = single.InnerExceptions[0];
        if (error is OperationCanceledException) return null;

        var type = error.GetType().FullName ?? error.GetType().Name;
        var frames = new List<string>();
        foreach (var frame in new StackTrace(error, false).GetFrames())
        {
            if (frame.GetMethod() is not { DeclaringType: { } declaring } method) continue;
            var name = declaring.FullName ?? declaring.Name;
            if (!name.StartsWith(OwnNamespace, StringComparison.Ordinal)) continue;
            frames.Add(name + "." + method.Name);
            if (frames.Count == MaxFrames) break;
        }

        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(type + "\n" + string.Join("\n", frames)));
        return new TelemetryCrash(Guid.NewGuid().ToString("N"), timestamp, kind,
            Convert.ToHexString(digest, 0, 16).ToLowerInvariant(), type, frames, owner);
    }
}
