/*
 * Caches the proxy's answer to a feature probe and decides when a new probe is due. A caller
 * claims the single probe with TryBeginProbe, runs it, then reports RecordAnswer, RecordFailure or
 * EndProbe, each of which releases the claim. FeaturesOf and Advertises turn a response body into
 * the yes-or-no answer. Every mutable field is read and written under _gate, and time comes from
 * the injected clock, which defaults to UTC now.
 */
using System.Text.Json;

namespace LorvoLix.Core.Tts.Cloud;

/// <summary>What a claimed proxy answers about what it can do. The device cuts its utterances from the answer
/// rather than from a client copy of how the server stages work. Unknown is a state: no answer yet, the
/// previous answer timed out, or the answer is too old to mean anything.</summary>
public sealed class ProxyCapabilities
{
    /// <summary>How long a probe may take before it is considered unanswered.</summary>
    public static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(5);

    /// <summary>An answer is a claim the proxy should be allowed to change. Long enough that a reading run
    /// does not re-ask between opening and closing, short enough that an upgraded server is believed within
    /// the session it appeared in.</summary>
    public static readonly TimeSpan AnswerLifetime = TimeSpan.FromMinutes(10);

    /// <summary>A failure is not an answer: a later release must be able to learn the server changed, so
    /// failed probes retry at a bounded cadence rather than never.</summary>
    public static readonly TimeSpan RetryAfterFailure = TimeSpan.FromSeconds(30);

    /// <summary>A server that cannot answer with these features cannot do what the device would ask of it.</summary>
    public static readonly IReadOnlyList<string> RequiredFeatures = ["segments", "stream"];

    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Failures do not touch this value: RecordFailure leaves the last answer readable while
    /// retries happen.
    /// </summary>
    private bool? _supports;
    private DateTimeOffset? _answeredAt;
    private DateTimeOffset? _failedAt;
    /// <summary>
    /// Set while a probe is claimed; a claim older than twice ProbeTimeout (10 seconds) counts as
    /// abandoned.
    /// </summary>
    private DateTimeOffset? _probeStartedAt;
    private readonly object _gate = new();

    public ProxyCapabilities(Func<DateTimeOffset>? now = null) => _now = now ?? (() => DateTimeOffset.UtcNow);

    /// <summary>The last recorded answer, or null when none has been recorded.</summary>
    public bool? SupportsStreamingSegments
    {
        get { lock (_gate) return _supports; }
    }

    /// <summary>Whether a live probe should happen. The caller still decides.</summary>
    public bool IsStale
    {
        get { lock (_gate) return IsStaleLocked(_now()); }
    }

    /// <summary>Claims the single in-flight probe. Only the caller that gets true may issue one; every other
    /// caller reads the cached state. A read in flight when its probe completes keeps the state it started
    /// with — the next one reads the new answer.</summary>
    /// <remarks>An unanswered probe is abandoned after twice <see cref="ProbeTimeout"/> so a stuck probe cannot
    /// disable the answer's refresh for good.</remarks>
    public bool TryBeginProbe(bool force)
    {
        lock (_gate)
        {
            var now = _now();
            // A claim younger than 10 seconds blocks even a forced probe; force only skips the
            // staleness test.
            if (_probeStartedAt is { } started && now - started < ProbeTimeout * 2) return false;
            if (!force && !IsStaleLocked(now)) return false;
            _probeStartedAt = now;
            return true;
        }
    }

    public void RecordAnswer(IEnumerable<string> features)
    {
        // Computed before taking the lock since it reads only the argument.
        var advertised = Advertises(features);
        lock (_gate)
        {
            _supports = advertised;
            _answeredAt = _now();
            // A fresh answer clears the failure backoff and releases the claim.
            _failedAt = null;
            _probeStartedAt = null;
        }
    }

    public void RecordFailure()
    {
        lock (_gate)
        {
            // Starts the 30-second backoff without touching _answeredAt, so an answer older than
            // 10 minutes becomes stale again once the backoff ends.
            _failedAt = _now();
            _probeStartedAt = null;
        }
    }

    /// <summary>Releases the claim without recording an answer: the device left the proxy backend, so the
    /// result has no subject and the next read may ask again.</summary>
    public void EndProbe()
    {
        lock (_gate) _probeStartedAt = null;
    }

    /// <summary>An answer is trusted on the features it names, not the version it reports. A server that
    /// omits a required one cannot do what the device would ask of it.</summary>
    public static bool Advertises(IEnumerable<string>? features)
        => features is not null && RequiredFeatures.All(features.ToHashSet(StringComparer.Ordinal).Contains);

    /// <summary>null when the body is not a manifest answer. Not a manifest answer means no features, so the
    /// streaming cut is off and a genuinely sick proxy still reaches its retry and its local fallback.</summary>
    public static IReadOnlyList<string>? FeaturesOf(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            // Only an object root with a features array counts; non-string items are dropped, so
            // an empty or all-non-string array gives an empty list, which Advertises treats as
            // unsupported.
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("features", out var features)
                && features.ValueKind == JsonValueKind.Array)
                return features.EnumerateArray()
                    .Where(f => f.ValueKind == JsonValueKind.String)
                    .Select(f => f.GetString()!).ToList();
            return null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Whether the body is a JSON object; false for anything that is not.</summary>
    public static bool IsHealthBody(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Not stale while a probe is claimed (under 10 s) or within 30 s of a failure; otherwise stale
    /// when nothing was ever answered or the answer is at least 10 minutes old. Example: answered
    /// at 0, failed at 11 min, stale again from 11.5 min.
    /// </summary>
    private bool IsStaleLocked(DateTimeOffset now)
    {
        if (_probeStartedAt is { } started && now - started < ProbeTimeout * 2) return false;
        if (_failedAt is { } failed && now - failed < RetryAfterFailure) return false;
        return _answeredAt is not { } answered || now - answered >= AnswerLifetime;
    }
}
