/*
 * Names every service address the app talks to in one place: the sign-in service, the control
 * plane with its website pages, and the proxy in front of the voices, OCR and AI. Each base
 * address is settable, so a test or a setting can point it at this machine before the clients
 * that read it are built. AllowedProxyUrl checks an address against the proxy's host, and
 * SubscribedPlan and UpgradeUrl build the plans page address from what the account holds.
 */
using LorvoLix.Core.Licensing;

namespace LorvoLix.Core.Cloud;

/// <summary>
/// The service addresses. Every base address ends in a slash, so relative paths such as
/// <c>api/activate</c> resolve beneath it.
/// </summary>
public static class CloudConfig
{
    /// <summary>The proxy address the app ships with; the allow-list is its host.</summary>
    public static readonly Uri DefaultProxyUrl = new("https://proxy.lorvolix.invalid/");

    /// <summary>The Supabase project that signs users in.</summary>
    public static Uri SupabaseUrl { get; set; } = new("https://auth.lorvolix.invalid/");

    /// <summary>The control plane: activation, subscription, trial offer and telemetry, under <c>api/</c>.</summary>
    public static Uri ControlPlaneUrl { get; set; } = new("https://lorvolix.invalid/");

    /// <summary>The public website that holds the sign-in, legal and pricing pages.</summary>
    public static Uri WebsiteUrl { get; set; } = new("https://lorvolix.invalid/");

    /// <summary>The proxy in front of the premium voices, cloud OCR and the AI tasks.</summary>
    public static Uri ProxyUrl { get; set; } = DefaultProxyUrl;

    /// <summary>The plans page.</summary>
    public static Uri PricingUrl => new(WebsiteUrl, "pricing");

    /// <summary>The plans page, opened once the free trial has ended.</summary>
    public static Uri TrialEndedPricingUrl => new(WebsiteUrl, "pricing?from=trial-ended");

    /// <summary>
    /// The proxy address a raw setting names, when it passes <see cref="AllowedProxyUrl"/>;
    /// otherwise, blank or refused, <see cref="ProxyUrl"/>.
    /// </summary>
    public static Uri ProxyUrlFrom(string? raw) =>
        string.IsNullOrWhiteSpace(raw) ? ProxyUrl : AllowedProxyUrl(raw) ?? ProxyUrl;

    /// <summary>
    /// <paramref name="raw"/> as a base address when it is https on the proxy's own host (or one
    /// beneath it), or, with <paramref name="allowLocal"/>, http on this machine; null otherwise.
    /// </summary>
    public static Uri? AllowedProxyUrl(string? raw, bool allowLocal = false)
    {
        if (!Uri.TryCreate(raw?.Trim(), UriKind.Absolute, out var url)) return null;
        var host = DefaultProxyUrl.Host;
        var ours = url.Scheme == Uri.UriSchemeHttps
            && (url.Host.Equals(host, StringComparison.OrdinalIgnoreCase)
                || url.Host.EndsWith("." + host, StringComparison.OrdinalIgnoreCase));
        var local = allowLocal && url.Scheme == Uri.UriSchemeHttp && url.IsLoopback;
        if (!ours && !local) return null;
        // A base without its closing slash would drop its last segment when paths resolve.
        return url.AbsolutePath.EndsWith('/') ? url : new Uri(url.GetLeftPart(UriPartial.Path) + "/");
    }

    /// <summary>
    /// The plan this person is subscribed to, for the plans page: the licensed plan on a Pro
    /// licence, the account's plan when signed in outside a trial, and none otherwise — a trial
    /// opens the features but is no subscription.
    /// </summary>
    public static SubscriptionPlan? SubscribedPlan(bool signedIn, bool isPro, bool trialActive, string? plan) =>
        isPro || (signedIn && !trialActive) ? SubscriptionPlans.Tier(plan) : null;

    /// <summary>
    /// The plans page naming the current subscription and the plan asked for, each by its wire
    /// name and left out when unknown.
    /// </summary>
    public static Uri UpgradeUrl(SubscriptionPlan? current, SubscriptionPlan? target)
    {
        var query = new List<string>();
        if (current is { } from) query.Add("current=" + from.WireName());
        if (target is { } to) query.Add("plan=" + to.WireName());
        return query.Count == 0 ? PricingUrl : new Uri(PricingUrl + "?" + string.Join("&", query));
    }
}
