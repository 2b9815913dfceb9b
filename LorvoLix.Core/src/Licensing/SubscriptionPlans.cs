/*
 * Defines the three subscription tiers, their fixed wire and display names, and the feature set
 * each one grants. Each tier's set starts as a copy of the tier below and adds its own features,
 * so Plus holds Basic's four plus three more and Extended holds all ten. WireName and Named map
 * between plan and wire name in both directions, and Tier also accepts the name without its "pro-"
 * prefix.
 */
using LorvoLix.Core.Localization;

namespace LorvoLix.Core.Licensing;

/// <summary>
/// The whole subscription catalogue in one place. Each tier is the one below plus what is named
/// on it — nothing taken away — so the app never encodes "tier N includes X"; it asks which
/// tiers include X.
/// </summary>
public static class SubscriptionPlans
{
    /// <summary>Ascending — also the order the Plan section and the upgrade copy name them.</summary>
    public static readonly IReadOnlyList<SubscriptionPlan> All =
        [SubscriptionPlan.Basic, SubscriptionPlan.Plus, SubscriptionPlan.Extended];

    /// <summary>The bearer and worker contract name. Never localized, never shown.</summary>
    public static string WireName(this SubscriptionPlan plan) => plan switch
    {
        SubscriptionPlan.Basic => "pro-tier1",
        SubscriptionPlan.Plus => "pro-tier2",
        SubscriptionPlan.Extended => "pro-tier3",
        _ => throw new ArgumentOutOfRangeException(nameof(plan)),
    };

    /// <summary>
    /// Exact, case-sensitive match on the full wire name, with null for anything else. Tier
    /// therefore retries a bare "tier2" as "pro-tier2", which yields Plus, while "TIER2" still
    /// gives null.
    /// </summary>
    public static SubscriptionPlan? Named(string wireName) => wireName switch
    {
        "pro-tier1" => SubscriptionPlan.Basic,
        "pro-tier2" => SubscriptionPlan.Plus,
        "pro-tier3" => SubscriptionPlan.Extended,
        _ => null,
    };

    /// <summary>By wire name (<c>pro-tier1</c>..) or by rank name (<c>tier1</c>..).</summary>
    public static SubscriptionPlan? Tier(string? tier) =>
        tier is null ? null : Named(tier) ?? Named("pro-" + tier);

    /// <summary>For the native Plan section. Never a price: what a plan is worth belongs to the Shop, and a price written here would compile in for good.</summary>
    public static string DisplayName(this SubscriptionPlan plan) => plan switch
    {
        SubscriptionPlan.Basic => Loc.L("Basic"),
        SubscriptionPlan.Plus => Loc.L("Plus"),
        SubscriptionPlan.Extended => Loc.L("Extended"),
        _ => throw new ArgumentOutOfRangeException(nameof(plan)),
    };

    /// <summary>
    /// Returns the same shared set on every call; a value outside the three plans throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static IReadOnlySet<PremiumFeature> Features(this SubscriptionPlan plan) => plan switch
    {
        SubscriptionPlan.Basic => BasicFeatures,
        SubscriptionPlan.Plus => PlusFeatures,
        SubscriptionPlan.Extended => ExtendedFeatures,
        _ => throw new ArgumentOutOfRangeException(nameof(plan)),
    };

    private static readonly IReadOnlySet<PremiumFeature> BasicFeatures = new HashSet<PremiumFeature>
    {
        PremiumFeature.PremiumVoices, PremiumFeature.Nikud, PremiumFeature.DyslexiaPane, PremiumFeature.OfflineFirst,
    };

    /// <summary>
    /// Copies BasicFeatures, so it must stay declared after it. Static fields initialize in text
    /// order, and a null source here would throw during type initialization.
    /// </summary>
    private static readonly IReadOnlySet<PremiumFeature> PlusFeatures = new HashSet<PremiumFeature>(BasicFeatures)
    {
        PremiumFeature.CloudOcr, PremiumFeature.DocumentImport, PremiumFeature.DictationCleanup,
    };

    private static readonly IReadOnlySet<PremiumFeature> ExtendedFeatures = new HashSet<PremiumFeature>(PlusFeatures)
    {
        PremiumFeature.SaveToAudio, PremiumFeature.Summary, PremiumFeature.Proofread,
    };
}
