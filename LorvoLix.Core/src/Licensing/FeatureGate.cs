/*
 * Chooses the card a premium feature shows when it is not unlocked: none, no trials, tries left,
 * or used up. Decide checks entitlement first, then whether trials are supported, then the trial
 * record. When trials are unavailable, features that were not locked before stay open. Features
 * that spend a try up front lock when there is no trial record.
 */
using LorvoLix.Core.Cloud;

namespace LorvoLix.Core.Licensing;

public static class FeatureGate
{
    public static bool WasLockedBefore(PremiumFeature feature) => feature switch
    {
        PremiumFeature.VideoGeneration or PremiumFeature.VideoDubbing or PremiumFeature.VisualDesign => false,
        _ => true,
    };

    public static bool SpendsTryUpFront(PremiumFeature feature) => feature is
        PremiumFeature.VideoGeneration or PremiumFeature.VisualDesign;

    public static int? FreeTries(PremiumFeature feature) => feature switch
    {
        PremiumFeature.Summary or PremiumFeature.Proofread
            or PremiumFeature.DictationCleanup => 10,
        PremiumFeature.DocumentImport => 3,
        PremiumFeature.SaveToAudio => 1,
        _ => null,
    };

    /// <summary>
    /// True when the server's tier includes a feature the token does not grant, meaning the local
    /// token lags the plan.
    /// </summary>
    public static bool TokenLagsPlan(SubscriptionPlan? serverTier, Func<PremiumFeature, bool> isEntitled) =>
        serverTier is { } tier && SubscriptionPlans.Features(tier).Any(feature => !isEntitled(feature));

    public static LockCardState? Decide(
        PremiumFeature feature,
        bool entitled,
        bool? supportsTrials,
        FeatureTrial? trial)
    {
        if (entitled)
            return null;
        // A null supportsTrials is handled the same as false.
        if (supportsTrials != true)
            return WasLockedBefore(feature) ? LockCardState.NoTrials : null;
        if (trial is null)
            return SpendsTryUpFront(feature) ? LockCardState.NoTrials : null;
        if (trial.Included)
            return null;
        // With a cap of 10, 0 remaining gives UsedUp(10) and 3 remaining gives TriesLeft(3, 10).
        return trial.Remaining <= 0
            ? LockCardState.UsedUp(trial.Cap)
            : LockCardState.TriesLeft(trial.Remaining, trial.Cap);
    }
}

public abstract record LockCardState
{
    public static readonly LockCardState NoTrials = new NoTrialsState();

    /// <summary>
    /// The private constructor limits the cases to the nested records.
    /// </summary>
    private LockCardState() { }

    public static LockCardState TriesLeft(int remaining, int cap) => new TriesLeftState(remaining, cap);

    public static LockCardState UsedUp(int cap) => new UsedUpState(cap);

    /// <summary>
    /// A refusal that carries no trial data gives a cap of 0.
    /// </summary>
    public static LockCardState From(PlanRequired refusal) => UsedUp(refusal.Trial?.Cap ?? 0);

    public bool CanTry => this is TriesLeftState;

    public sealed record TriesLeftState(int Remaining, int Cap) : LockCardState;

    public sealed record UsedUpState(int Cap) : LockCardState;

    public sealed record NoTrialsState : LockCardState;
}
