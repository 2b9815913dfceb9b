/*
 * Picks a start buffer in seconds from tier and model, then multiplies it by the playback speed,
 * treating zero or negative speed as 1; a premium eleven_v3 model at speed 2 gives 2 seconds.
 */
namespace LorvoLix.Core.Tts.Cloud;

/// <summary>How much audio the proxy accumulates before handing narration to the device, sized per tier and
/// model rather than to a single premium-model estimate. <see cref="ResumeFactor"/> sizes the threshold for
/// resume.</summary>
public static class ProxyStartBuffer
{
    /// <summary>The standard tier's buffer.</summary>
    public const double Standard = 0.35;

    /// <summary>The premium buffer for models other than Eleven v3.</summary>
    public const double PremiumV4 = 0.5;

    /// <summary>Eleven v3, and the premium buffer when no model is known.</summary>
    public const double PremiumV3 = 1.0;

    /// <summary>The factor applied when resuming.</summary>
    public const double ResumeFactor = 1.5;

    /// <summary>
    /// The standard tier ignores the model; every other tier goes through the premium model lookup.
    /// </summary>
    public static double AtNormalSpeed(ProxyTtsTier tier, string? model)
        => tier switch
        {
            ProxyTtsTier.Standard => Standard,
            _ => ForPremiumModel(model)
        };

    /// <summary>
    /// A known model id not starting with eleven_v3 gets 0.5; a null model or an eleven_v3 id gets
    /// 1.0.
    /// </summary>
    public static double ForPremiumModel(string? model) => model switch
    {
        not null when !model.StartsWith("eleven_v3", StringComparison.Ordinal) => PremiumV4,
        _ => PremiumV3
    };

    /// <summary>Proxy speed scales only the device's own timers.</summary>
    public static double Seconds(ProxyTtsTier tier, string? model, double speed)
        => AtNormalSpeed(tier, model) * (speed > 0 ? speed : 1);
}
