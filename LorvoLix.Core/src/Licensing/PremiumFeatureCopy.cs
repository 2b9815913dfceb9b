/*
 * Names each premium feature in the reader's words, finds the lowest plan that includes it, and
 * builds the one-line message a locked control shows: the feature and the plan it comes with, or,
 * for a feature no plan lists, that it needs a subscription.
 */
using LorvoLix.Core.Localization;

namespace LorvoLix.Core.Licensing;

public static class PremiumFeatureCopy
{
    public static string DisplayName(PremiumFeature feature) => feature switch
    {
        PremiumFeature.CloudTts => Loc.L("The cloud voices"),
        PremiumFeature.Translation => Loc.L("Translation"),
        PremiumFeature.PremiumVoices => Loc.L("Premium Hebrew voices"),
        PremiumFeature.DyslexiaPane => Loc.L("The dyslexia reading pane"),
        PremiumFeature.CloudOcr => Loc.L("Premium text recognition"),
        PremiumFeature.OfflineFirst => Loc.L("The automatic offline fallback"),
        PremiumFeature.Nikud => Loc.L("Automatic nikud"),
        PremiumFeature.DocumentImport => Loc.L("Opening documents (PDF, EPUB, DOCX)"),
        PremiumFeature.SaveToAudio => Loc.L("Saving a reading as audio"),
        PremiumFeature.Summary => Loc.L("Summary"),
        PremiumFeature.Proofread => Loc.L("Proofreading"),
        PremiumFeature.DictationCleanup => Loc.L("Dictation cleanup"),
        PremiumFeature.VideoGeneration => Loc.L("Video generation"),
        PremiumFeature.VideoDubbing => Loc.L("Video dubbing"),
        PremiumFeature.VisualDesign => Loc.L("Visual design"),
        _ => Loc.L("This needs an active subscription"),
    };

    /// <summary>The lowest plan that includes the feature; null when no plan lists it.</summary>
    public static SubscriptionPlan? RequiredPlan(PremiumFeature feature) =>
        SubscriptionPlans.All.Where(plan => plan.Features().Contains(feature)).Select(plan => (SubscriptionPlan?)plan).FirstOrDefault();

    /// <summary>"Proofreading. Included in the Extended plan and above."</summary>
    public static string LockedMessage(PremiumFeature feature) => RequiredPlan(feature) is { } plan
        ? Loc.L("{0}. Included in the {1} plan and above.", DisplayName(feature), plan.DisplayName())
        : Loc.L("{0}. This needs an active LorvoLix subscription.", DisplayName(feature));
}
