/*
 * Opens the web plans page. OpenUpgrade builds the address from the subscription that
 * CurrentSubscription reports and the plan asked for. Open records the time in UTC, then hands the
 * address and area to Opener.
 */
using System;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Licensing;

namespace LorvoLix.App.UI;

// The destination of every upgrade path the product offers: the site's own plans page,
// carrying the person's current subscription and the plan asked for.
internal static class PlansPage
{
    public static DateTimeOffset? LastOpened { get; private set; }

    // The current person's subscription, wherever the account state is known: the
    // upgrade address then names it. The host supplies it at the wiring.
    public static Func<SubscriptionPlan?> CurrentSubscription { get; set; } = static () => null;

    public static void Open(Uri url, string area = "subscription")
    {
        // The time is set before the opener runs, so it changes even when Opener returns false.
        // Open does not read the returned bool.
        LastOpened = DateTimeOffset.UtcNow;
        Opener(url, area);
    }

    public static void OpenUpgrade(SubscriptionPlan? target = null,
        string area = "subscription")
    {
        Open(CloudConfig.UpgradeUrl(CurrentSubscription(), target), area);
    }

    /// <summary>
    /// Settable, with WebLink.Open as the default.
    /// </summary>
    internal static Func<Uri, string, bool> Opener { get; set; } = WebLink.Open;
}
