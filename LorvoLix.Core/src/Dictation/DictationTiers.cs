/*
 * What each dictation tier is called in logs and telemetry, and which model it runs. The two
 * middle tiers share one model; the cloud tier has none on the device.
 */
namespace LorvoLix.Core.Dictation;

/// <summary>The tiers' names and models.</summary>
public static class DictationTiers
{
    /// <summary>A short token for the tier: "light", "middle", "middle_gpu", "large" or "cloud".</summary>
    public static string Name(DictationTier tier) => tier switch
    {
        DictationTier.Zipformer => "light",
        DictationTier.WhisperCpu => "middle",
        DictationTier.WhisperCuda => "middle_gpu",
        DictationTier.WhisperLarge => "large",
        _ => "cloud",
    };

    /// <summary>The model the tier runs on this device, or null for the cloud.</summary>
    public static DictationModel? Model(DictationTier tier) => tier switch
    {
        DictationTier.Zipformer => DictationModel.Zipformer,
        DictationTier.WhisperCpu or DictationTier.WhisperCuda => DictationModel.WhisperMiddle,
        DictationTier.WhisperLarge => DictationModel.WhisperLarge,
        _ => null,
    };
}
