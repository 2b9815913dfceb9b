/*
 * Lists the subscription plans and every premium feature a license can entitle, which are the
 * values IsEntitled is asked about.
 */
namespace LorvoLix.Core.Licensing;

public enum SubscriptionPlan
{
    Basic,
    Plus,
    Extended,
}

/// <summary>A feature a license can entitle.</summary>
public enum PremiumFeature
{
    CloudTts,
    Translation,
    PremiumVoices,
    DyslexiaPane,
    CloudOcr,
    OfflineFirst,
    Nikud,
    DocumentImport,
    SaveToAudio,
    Summary,
    Proofread,
    DictationCleanup,
    // Features newer than the trial counters: open until a plan names them (FeatureGate.WasLockedBefore).
    VideoGeneration,
    VideoDubbing,
    VisualDesign,
}
