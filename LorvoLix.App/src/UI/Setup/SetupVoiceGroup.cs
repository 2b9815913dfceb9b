/*
 * Builds the voice groups the setup voice screen shows for an engine choice. Local gets two
 * captioned groups, Hebrew and English, taken from EdgeVoiceCatalog and shown with badges.
 * Standard and Premium each get one uncaptioned group from PremiumVoiceCatalog, for the Medium or
 * Top tier. Every group pairs ChosenIn, which reads the current choice from AppSettings, with
 * Choose, which writes a picked id back into that group's own setting. Any other engine kind
 * throws. ToKit maps OnDevice and Premium badges to the kit's matching values and turns every
 * other badge into Cloud.
 */
#nullable enable

using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Tts;
using LorvoLix.Core.Tts.Cloud;
using LorvoLix.Core.Tts.Edge;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorvoLix.App.UI.Setup;

/// <summary>
/// One line of the voice screen - either the whole screen (a single language), or one language of a catalogue in
/// more than one.
/// </summary>
/// <param name="Key">Names the group.</param>
/// <param name="Caption">Null when the screen has one line and a heading above it.</param>
/// <param name="Voices">One row per voice, in the order they are shown.</param>
/// <param name="ShowsBadges">Whether each row shows a badge for where its voice comes from.</param>
internal sealed record SetupVoiceGroup(
    string Key,
    string? Caption,
    IReadOnlyList<VoiceRow> Voices,
    Func<AppSettings, string> ChosenIn,
    Action<AppSettings, string> Choose,
    bool ShowsBadges)
{
    /// <summary>What to show for one engine.</summary>
    public static IReadOnlyList<SetupVoiceGroup> For(TtsEngineKind engine)
    {
        // The Local groups pass their stored id through Known. A null id, or one that no voice in
        // that language's catalogue has, gives the fallback string, while an id found in the list
        // is returned unchanged. The premium groups leave that check to
        // PremiumVoiceCatalog.Resolve for their tier.
        return engine switch
        {
            TtsEngineKind.Local => new SetupVoiceGroup[]
            {
                new("setup-basic-hebrew", Loc.L("Hebrew"),
                    EdgeVoiceCatalog.Hebrew.Select(VoiceRows.ForEdge).ToList(),
                    s => Known(s.EdgeHebrewVoiceId, EdgeVoiceCatalog.Hebrew, "he-IL-AvriNeural"),
                    (s, id) => s.EdgeHebrewVoiceId = id, ShowsBadges: true),
                new("setup-basic-english", Loc.L("English"),
                    EdgeVoiceCatalog.English.Select(VoiceRows.ForEdge).ToList(),
                    s => Known(s.EdgeEnglishVoiceId, EdgeVoiceCatalog.English, "en-US-AriaNeural"),
                    (s, id) => s.EdgeEnglishVoiceId = id, ShowsBadges: true),
            },

            TtsEngineKind.Standard => new[]
            {
                new SetupVoiceGroup("setup-standard", null,
                    PremiumVoiceCatalog.Voices(ProxyTtsTier.Medium).Select(VoiceRows.ForPremium).ToList(),
                    s => PremiumVoiceCatalog.Resolve(s.CloudMediumVoiceId, ProxyTtsTier.Medium),
                    (s, id) => s.CloudMediumVoiceId = id, ShowsBadges: false),
            },

            TtsEngineKind.Premium => new[]
            {
                new SetupVoiceGroup("setup-premium", null,
                    PremiumVoiceCatalog.Voices(ProxyTtsTier.Top).Select(VoiceRows.ForPremium).ToList(),
                    s => PremiumVoiceCatalog.Resolve(s.CloudBestVoiceId, ProxyTtsTier.Top),
                    (s, id) => s.CloudBestVoiceId = id, ShowsBadges: false),
            },

            _ => throw new ArgumentOutOfRangeException(nameof(engine), engine, "no setup screen"),
        };
    }

    /// <summary>Maps a voice's badge to the badge the kit shows.</summary>
    public static KrVoiceBadge ToKit(VoiceBadge badge) => badge switch
    {
        VoiceBadge.OnDevice => KrVoiceBadge.OnDevice,
        VoiceBadge.Premium => KrVoiceBadge.Premium,
        _ => KrVoiceBadge.Cloud,
    };

    // An id missing from the catalogue falls back to the default voice.
    private static string Known(string? stored, IReadOnlyList<EdgeVoice> list, string fallback)
        => stored is not null && list.Any(v => v.Id == stored) ? stored : fallback;
}
