/*
 * Carries one refused or failed activation: its ActivationFailure kind, the HTTP status when a
 * reply came back, whether the client's own timeout ended it, and, for the no-subscription answer,
 * the server's code, the trial refusal it named and the server's clock.
 */
namespace LorvoLix.Core.Cloud;

/// <summary>
/// Thrown by <see cref="CloudActivationClient.ActivateAsync"/> on every failure.
/// </summary>
public sealed class ActivationException(
    ActivationFailure kind, string? message = null, int? status = null, bool wasProgrammedTimeout = false)
    : Exception(message ?? kind.ToString())
{
    public ActivationFailure Kind { get; } = kind;

    /// <summary>The reply's HTTP status; null when no reply arrived.</summary>
    public int? StatusCode { get; } = status;

    /// <summary>True when the HttpClient timeout ended the request, not the caller.</summary>
    public bool TimedOut { get; } = wasProgrammedTimeout;

    /// <summary>The reply's <c>error</c> code, when its body carried one.</summary>
    public string? ServerCode { get; init; }

    /// <summary>Why a trial was not given, on the no-subscription answer.</summary>
    public TrialRefusal? TrialRefusal { get; init; }

    /// <summary>The server's Date header on the no-subscription answer.</summary>
    public DateTimeOffset? ServerDate { get; init; }
}
