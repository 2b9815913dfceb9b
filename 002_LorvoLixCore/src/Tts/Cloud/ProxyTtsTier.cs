/*
 * Names the two cloud voice tiers the proxy synthesizes.
 */
namespace LorvoLix.Core.Tts.Cloud;

/// <summary>
/// The two cloud voice tiers, synthesized through the proxy.
/// </summary>
public enum ProxyTtsTier
{
    Medium,
    Best,
}
