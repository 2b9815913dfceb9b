/*
 * Lists the free service's Hebrew and English voices as fixed records, and each record's menu row
 * comes from VoiceRows.ForEdge. All builds a new Hebrew-then-English list on every access, and
 * IsKnown scans that list for an exact, case-sensitive id match. DefaultFor lowercases only the
 * first two characters, so "HE-il" or "heb" gives the Hebrew default, while "en" or "h" gives
 * English.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorvoLix.Core.Tts.Edge;

/// <summary>One voice the free Edge/Azure read-aloud service offers.</summary>
public sealed record EdgeVoice(string Id, string ProviderName, string Language)
{
    /// <summary>The voice's language tag.</summary>
    public string Language { get; init; } = Language;

    /// <summary>The menu row for this voice.</summary>
    public string Label => VoiceRows.ForEdge(this).OneLine;
}

/// <summary>What is speakable.</summary>
public static class EdgeVoiceCatalog
{

    /// <summary>Hebrew voices. The first is the default.</summary>
    public static readonly IReadOnlyList<EdgeVoice> Hebrew =
    [
        new("he-IL-AvriNeural", "Avri (male)", "he-IL"),
        new("he-IL-HilaNeural", "Hila (female)", "he-IL"),
    ];

    /// <summary>English voices.</summary>
    public static readonly IReadOnlyList<EdgeVoice> English =
    [
        new("en-US-AriaNeural", "Aria (US, female)", "en-US"),
        new("en-US-GuyNeural", "Guy (US, male)", "en-US"),
        new("en-GB-SoniaNeural", "Sonia (UK, female)", "en-GB"),
        new("en-GB-RyanNeural", "Ryan (UK, male)", "en-GB"),
    ];

    /// <summary>
    /// These defaults are separate literals rather than being read from the lists, so reordering a
    /// list does not change which voice DefaultFor returns.
    /// </summary>
    public const string DefaultHebrew = "he-IL-AvriNeural";
    public const string DefaultEnglish = "en-US-AriaNeural";

    /// <summary>Every voice across both languages, Hebrew first.</summary>
    public static IReadOnlyList<EdgeVoice> All => [.. Hebrew, .. English];

    /// <summary>The default voice for a language prefix — Hebrew's for <c>he*</c>, else the English default.</summary>
    public static string DefaultFor(string languagePrefix)
        => (languagePrefix.Length >= 2 ? languagePrefix[..2] : languagePrefix).ToLowerInvariant() == "he"
            ? DefaultHebrew
            : DefaultEnglish;

    /// <summary>Whether a voice id is in the catalogue.</summary>
    public static bool IsKnown(string voiceId) => All.Any(v => v.Id == voiceId);
}
