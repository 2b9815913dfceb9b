/*
 * Puts the plan this installation believes it holds on every outgoing pro request, and reads the
 * worker's answer headers to decide whether the app should refresh its entitlement early. Install
 * sets the plan, the refresh callback and the thread hop, and must run first: before it, NotePlan
 * is ignored and Observe never hands anything on. Observe makes its decision and records the time
 * under the lock, then calls the refresh through the post delegate once the lock is released.
 * Across every user of Shared there is therefore at most one hand-on per HandOnInterval.
 */
using System.Net.Http;

namespace LorvoLix.Core.Licensing;

/// <summary>
/// The vendor worker's word on how current this installation's entitlement is, and how late a
/// refresh may come. Every pro call carries the plan the app last resolved; a response saying
/// that plan is stale hands the reader's refresh path a way to be checked before its lease
/// expires — at most one per interval, so a transient disagreement cannot turn into a burst of
/// pro calls.
/// </summary>
public sealed class PlanSignal
{
    /// <summary>App to worker (request): the lowercase wire plan name, or "none" when unresolved.</summary>
    public const string PlanHeader = "x-quavolio-plan";
    /// <summary>Worker to app (response): the higher of the claimed plan and the stored one.</summary>
    public const string TierHeader = "x-quavolio-tier";
    /// <summary>Worker to app (response): "refresh" when the claim is missing, expired, or on a vanished entitlement.</summary>
    public const string EntitlementHeader = "x-quavolio-entitlement";
    public const string RefreshValue = "refresh";
    public const string NoPlan = "none";

    // Stamping and observing happen on the transport's own thread; the answer is handed back on
    // the thread the reader always refreshes on — there is no second refresh path.
    private readonly object _lock = new();
    private string _plan = NoPlan;
    private Action? _onRefresh;
    private DateTimeOffset? _lastHandedOn;
    private Action<Action> _post = action => action();

    /// <summary>The refresh path is set once the player exists and the reader is loaded.</summary>
    /// <param name="post">Carries a task to the reader's own thread. Without one the task runs
    /// wherever the observing thread is — never silence, because dropping the answer would spend
    /// the hand-on interval without the reader ever hearing she is out of date.</param>
    public void Install(string plan, Action onRefresh, Action<Action>? post = null)
    {
        lock (_lock)
        {
            // A null plan is stored as "none", so CurrentPlan never returns null.
            _plan = plan ?? NoPlan;
            _onRefresh = onRefresh;
            _post = post ?? (action => action());
        }
    }

    /// <summary>
    /// Updates the claimed plan from any exchange with the worker once the refresh path is
    /// installed; ignored before then. Not counted as handed-on.
    /// </summary>
    public void NotePlan(string plan)
    {
        lock (_lock)
        {
            if (_onRefresh is null) return;
            _plan = plan ?? NoPlan;
        }
    }

    public string CurrentPlan
    {
        get { lock (_lock) return _plan; }
    }

    /// <summary>Sets the claim on an outgoing pro request; leaves it off while nothing is known.</summary>
    public void Stamp(HttpRequestMessage request)
    {
        var plan = CurrentPlan;
        if (plan is null) return;
        // Removing first leaves exactly one claim even when a request is reused or was already
        // stamped; TryAddWithoutValidation skips the header parser's format checks.
        request.Headers.Remove(PlanHeader);
        request.Headers.TryAddWithoutValidation(PlanHeader, plan);
    }

    /// <summary>
    /// Reads an answer. When it asks for a refresh and the last hand-on is at least the minimum
    /// interval behind, one is handed back; otherwise it is noted and waits for the reader's own
    /// cadence — which this interval can only shorten, never lengthen.
    /// </summary>
    public void Observe(HttpResponseMessage? response, DateTimeOffset? now = null)
    {
        if (response is null) return;
        var entitlement = First(response, EntitlementHeader);
        var tier = First(response, TierHeader);
        // A response carrying neither header says nothing about the plan and is dropped without
        // taking the lock.
        if (entitlement is null && tier is null) return;

        Action? handed;
        Action<Action> post;
        lock (_lock)
        {
            if (_onRefresh is null || !AsksRefresh(entitlement, tier, _plan)) return;
            var clock = now ?? DateTimeOffset.UtcNow;
            if (_lastHandedOn is { } previous)
            {
                var gap = clock - previous;
                // Inside the interval the request is dropped, not queued; a negative gap, from a
                // clock set back, does not block and lets the hand-on through.
                if (gap >= TimeSpan.Zero && gap < HandOnInterval) return;
            }
            // Recorded before posting, so the interval is spent even if the post or the refresh
            // then throws.
            _lastHandedOn = clock;
            handed = _onRefresh;
            post = _post;
        }
        try
        {
            // Called after the lock is released, so refresh code never runs while the lock is
            // held.
            post(handed);
        }
        catch (Exception)
        {
            // The refresh surface going away must not surface as a failed request.
        }
    }

    /// <summary>
    /// The single decision "should this entitlement be checked again before the lease says so".
    /// </summary>
    public static bool AsksRefresh(string? entitlement, string? tier, string? localPlan)
    {
        // An explicit refresh wins whatever the plan; it is matched after trimming and ignoring
        // case, so " Refresh " counts.
        if (string.Equals(entitlement?.Trim(), RefreshValue, StringComparison.OrdinalIgnoreCase)) return true;
        var remote = TierOf(tier);
        var local = TierOf(localPlan);
        // Otherwise only a mismatch between two known ranks asks for a refresh. Tier "tier2"
        // against local "pro-tier3" compares tier2 with tier3 and asks; "tier3" against
        // "pro-tier3" does not; "none" against "tier1" asks; an unrecognised value on either side
        // gives null and asks nothing.
        return remote is not null && local is not null && remote != local;
    }

    /// <summary>
    /// A wire plan name as one comparable rank name. Accepts the bare and prefixed spellings,
    /// because the rank header carries the former and the claim the latter; null for anything
    /// that is not a plan, which makes the pair incomparable rather than guessable — a header we
    /// do not understand asks nothing of us.
    /// </summary>
    public static string? TierOf(string? value)
    {
        var trimmed = (value ?? string.Empty).Trim().ToLowerInvariant();
        if (trimmed == NoPlan) return NoPlan;
        var bare = trimmed.StartsWith("pro-", StringComparison.Ordinal) ? trimmed["pro-".Length..] : trimmed;
        // " PRO-Tier2 " becomes "tier2"; "pro-none" strips to "none" but is not in the list and
        // gives null; null or empty input gives null.
        return bare is "tier1" or "tier2" or "tier3" ? bare : null;
    }

    private static string? First(HttpResponseMessage response, string name) =>
        response.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null;

    /// <summary>
    /// Shared by every consumer that talks to the worker — one dispatcher, not one per consumer,
    /// so the hand-on interval holds across all of them.
    /// </summary>
    public static PlanSignal Shared { get; } = new();

    /// <summary>The floor between hand-ons.</summary>
    public static readonly TimeSpan HandOnInterval = EntitlementRefreshPolicy.PlanChangeMinimumInterval;
}
