/*
 * Holds the fixed voice list for each premium tier and picks the id to speak with. Voices and
 * DefaultVoiceId special-case only Best and treat every other tier value as Medium. Resolve falls
 * back to the tier default when the stored id is empty or not offered on that tier. VoiceIdFor
 * builds on Resolve and, on non-Best tiers, overrides Latin-script runs with a fixed English id.
 */
using LorvoLix.Core.Models;
using System.Collections.Generic;
using System.Linq;

namespace LorvoLix.Core.Tts.Cloud;

/// <summary>
/// The hosted voices offered on each premium tier.
/// </summary>
public static class PremiumVoiceCatalog
{
    /// <summary>One premium voice, and which tier serves it.</summary>
    public sealed record Voice(string Id, ProxyTtsTier Tier, string Name, bool IsFemale)
    {
        /// <summary>The menu row for this voice.</summary>
        public string DisplayName => VoiceRows.ForPremium(this).OneLine;
    }

    /// <summary>
    /// DefaultVoiceId returns this list's second id as a literal, so that voice must stay here or
    /// Resolve would return an id Voices does not offer.
    /// </summary>
    static readonly Voice[] Best =
    [
        new("bIHbv24MWmeRgasZH58o", ProxyTtsTier.Best, "Will", false),
        new("onwK4e9ZLuTAKqWW03F9", ProxyTtsTier.Best, "Daniel", false),
        new("ErXwobaYiN019PkySvjV", ProxyTtsTier.Best, "Antoni", false),
        new("21m00Tcm4TlvDq8ikWAM", ProxyTtsTier.Best, "Rachel", true),
        new("XB0fDUnXU5powFXDhCwa", ProxyTtsTier.Best, "Charlotte", true),
        new("pFZP5JQG7iQjIQuC4Bku", ProxyTtsTier.Best, "Lily", true),
        new("EXAVITQu4vr4xnSDxMaL", ProxyTtsTier.Best, "Sarah", true),
        new("Xb7hH8MSUJpSbSDYk0k2", ProxyTtsTier.Best, "Alice", true),
    ];

    /// <summary>
    /// The ids match the Hebrew Edge catalogue, yet this tier defaults to Hila, whereas
    /// EdgeVoiceCatalog defaults to Avri.
    /// </summary>
    static readonly Voice[] Medium =
    [
        new("he-IL-AvriNeural", ProxyTtsTier.Medium, "Avri", false),
        new("he-IL-HilaNeural", ProxyTtsTier.Medium, "Hila", true),
    ];

    /// <summary>
    /// This id is absent from Medium, so Resolve never yields it; only VoiceIdFor does.
    /// </summary>
    const string AzureEnglishVoiceId = "en-US-JennyNeural";

    /// <summary>The voices offered on a tier.</summary>
    public static IReadOnlyList<Voice> Voices(ProxyTtsTier tier) => tier == ProxyTtsTier.Best ? Best : Medium;

    /// <summary>The default voice for a tier.</summary>
    public static string DefaultVoiceId(ProxyTtsTier tier) => tier == ProxyTtsTier.Best ? "onwK4e9ZLuTAKqWW03F9" : "he-IL-HilaNeural";

    /// <summary>
    /// The voice to speak with. A stored choice this tier does not offer resolves to the tier
    /// default.
    /// </summary>
    public static string Resolve(string? stored, ProxyTtsTier tier)
    {
        // A Best-tier id stored while on Medium fails the exact match and becomes Hila.
        if (!string.IsNullOrEmpty(stored) && Voices(tier).Any(v => v.Id == stored)) return stored!;
        return DefaultVoiceId(tier);
    }

    /// <summary>
    /// The voice to speak each run with. On the medium tier a Latin-script run is spoken by the
    /// English voice; everything else goes through the voice the listener has selected.
    /// </summary>
    public static string VoiceIdFor(string? chosen, ProxyTtsTier tier, TextScript script)
    {
        string resolved = Resolve(chosen, tier);
        if (tier == ProxyTtsTier.Best) return resolved;
        // On Medium, a chosen Avri gives Jenny for a Latin run and Avri for a Hebrew one; on Best,
        // the script is ignored.
        return script == TextScript.Latin ? AzureEnglishVoiceId : resolved;
    }
}
