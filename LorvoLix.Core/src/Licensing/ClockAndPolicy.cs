/*
 * Supplies the system clock and decides when to recheck a paid subscription with the server, and
 * whether the locked-feature wall should wait for that check. Decide takes the licence status,
 * connectivity, sign-in state and the time of the last attempt. It applies a minimum interval
 * between attempts and refreshes routinely only near the paid-through date; a plan-change reason
 * uses a shorter interval and skips the date check.
 */
using System.Text.Json.Serialization;
using LorvoLix.Core.Cloud;

namespace LorvoLix.Core.Licensing;

public sealed class SystemClock : IClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}

public static class EntitlementRefreshPolicy
{
    public static readonly TimeSpan StaleWindow = TimeSpan.FromDays(3);
    public static readonly TimeSpan MinimumInterval = TimeSpan.FromMinutes(15);

    public static readonly TimeSpan PlanChangeMinimumInterval = TimeSpan.FromMinutes(2);

    public static readonly TimeSpan CheckoutReturnWindow = TimeSpan.FromHours(2);

    public static bool AwaitsCheckoutReturn(
        DateTimeOffset? openedAt,
        DateTimeOffset now
    ) => openedAt is { } t && now - t < CheckoutReturnWindow;

    public enum Reason
    {
        Routine,

        PlanMayHaveChanged,

        // The moments the app rechecks, named by where they come from. A wake, a return to the
        // app and the paid-through time coming are routine; a plan change and a return from the
        // checkout may have changed the plan.
        Wake = Routine,
        Activated = Routine,
        LifecycleChange = Routine,
        PlanChanged = PlanMayHaveChanged,
        CheckoutReturn = PlanMayHaveChanged,
    }

    public readonly record struct Decision(bool ShouldRefresh, bool DefersWall);

    public static readonly Decision Stand = new(false, false);

    public static Decision Decide(
        LicenseStatus status,
        DateTimeOffset now,
        bool isOnline,
        bool isSignedIn,
        DateTimeOffset? lastAttempt,
        bool isRefreshing,
        Reason reason = Reason.Routine,
        DateTimeOffset? pricingOpenedAt = default
    )
    {
        // A free status, or one without a paid-through date, never triggers a refresh.
        if (status.State == LicenseState.Free || status.PaidThroughUtc is not { } paidThrough)
            return Stand;
        bool gracePeriod = status.IsPro;
        // DefersWall is true only when the status is not Pro, so an expired user's wall waits for
        // the result.
        if (isRefreshing)
            return new(false, !gracePeriod);
        if (!isOnline || !isSignedIn)
            return Stand;
        TimeSpan floor =
            reason == Reason.PlanMayHaveChanged ? PlanChangeMinimumInterval : MinimumInterval;
        bool reacted = reason == Reason.PlanMayHaveChanged && pricingOpenedAt.HasValue;
        // An attempt recorded before pricing opened doesn't count against the interval. For
        // example, with an attempt at 10:00, pricing opened at 10:05 and a call at 10:06, the
        // check refreshes despite the 2-minute floor.
        bool awaitsCheckout =
            reacted && lastAttempt is { } recorded && recorded < pricingOpenedAt!.Value;
        if (lastAttempt is { } since && !awaitsCheckout)
        {
            TimeSpan elapsed = now - since;
            // A negative elapsed time, from a clock set backwards, skips the interval check.
            if (elapsed >= TimeSpan.Zero && elapsed < floor)
                return Stand;
        }
        bool relives = reason == Reason.PlanMayHaveChanged;
        // A routine refresh waits until three days before paid-through, so a plan paid through day
        // 10 is first checked on day 7.
        if (!relives && now < paidThrough - StaleWindow)
            return Stand;
        return new(true, !gracePeriod);
    }
}
