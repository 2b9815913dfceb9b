/*
 * The voice and model a premium audiobook is made with through the proxy, so a whole book is read
 * by one voice on one model whatever the reading voice was.
 */
namespace LorvoLix.Core.Tts.Cloud;

/// <summary>
/// The premium audiobook's fixed voice and model.
/// </summary>
public static class ProxyTtsRig
{
    /// <summary>The model the best tier makes audiobooks with.</summary>
    public const string VoiceModel = "eleven_v3";

    /// <summary>
    /// The voice an audiobook is read in: the chosen one when the best tier offers it, else that
    /// tier's default.
    /// </summary>
    public static string ExportVoice(string? chosen) => PremiumVoiceCatalog.Resolve(chosen, ProxyTtsTier.Best);
}
