/*
 * Carries why an AI request (proofread, summary) gave no answer: the AiFailure kind decided where
 * the request was made, the service's own error code, the plan refusal of a 403 plan_required,
 * whether the client's timeout ended it, whether the service still charged for it, and how long a
 * rate limit asks to wait.
 */
using LorvoLix.Core.Cloud;

namespace LorvoLix.Core.Ai;

public sealed class AiException(
    AiFailure kind,
    string? message = null,
    string? serverCode = null,
    PlanRequired? refusal = null,
    bool timedOut = false,
    bool charged = false,
    Exception? inner = null,
    TimeSpan? retryAfter = null)
    : Exception(message ?? kind.ToString(), inner)
{
    public AiFailure Kind { get; } = kind;

    /// <summary>The reply's <c>error</c> code, when its body carried one.</summary>
    public string? ServerCode { get; } = serverCode;

    /// <summary>The refusal behind <see cref="AiFailure.PlanRequired"/>, with its trial counter.</summary>
    public PlanRequired? Refusal { get; } = refusal;

    /// <summary>True when the HttpClient timeout ended the request, not the caller.</summary>
    public bool TimedOut { get; } = timedOut;

    /// <summary>True when the failed reply still reports a charge.</summary>
    public bool Charged { get; } = charged;

    /// <summary>How long the service asked to wait before the next request.</summary>
    public TimeSpan? RetryAfter { get; } = retryAfter;
}
