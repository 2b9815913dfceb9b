/*
 * Maps the premium path's normalized speed setting to a playback multiplier by passing
 * MaxMultiplier, which is 2, to the shared ReadingSpeed.Multiplier as its cap.
 */
namespace LorvoLix.Core.Tts.Cloud;

/// <summary>
/// The premium reading path's speed control, mapped to a playback multiplier.
/// </summary>
public static class CloudPlaybackRate
{
    public const float NormalRate = 0.5f;
    public const float MinMultiplier = 0.5f;
    public const float MaxMultiplier = 2f;

    /// <summary>Normalized rate to multiplier (half speed…double). Delegates to the shared
    /// <c>ReadingSpeed</c> ladder.</summary>
    public static float Multiplier(float normalizedRate)
        => ReadingSpeed.Multiplier(normalizedRate, MaxMultiplier);
}
