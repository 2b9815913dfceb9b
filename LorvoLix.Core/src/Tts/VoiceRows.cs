/*
 * Turns each kind of voice into one VoiceRow and names the voice an engine will read with. ForEdge
 * and ForPremium go through Network, which prefers a VoicePersonas card and otherwise keeps the
 * provider's name. ForInstalled tries a persona, then a fallback title, then the stored name.
 * ReadingVoiceName picks the setting for the engine and interface language, finds that voice in
 * the matching catalog and reuses these factories, so its title matches the row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Models;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Tts.Cloud;
using LorvoLix.Core.Tts.Edge;

namespace LorvoLix.Core.Tts;

/// <summary>
/// The three factories that turn a voice, whatever its form (an Edge short name, a proxy catalog id,
/// an installed <see cref="Models.VoiceId"/>), into the one <see cref="VoiceRow"/> every surface
/// renders.
/// </summary>
public static class VoiceRows
{
  /// <summary>One Edge voice, shown under its persona's name when it has one.</summary>
  public static VoiceRow ForEdge(EdgeVoice voice) => Network(
    voice.Id,
    voice.ProviderName,
    LanguageNameOf(voice.Language),
    [VoiceBadge.OnDevice],
    SpeakerGender.Unspecified);

  /// <summary>One QuavolioServer catalog voice.</summary>
  public static VoiceRow ForPremium(PremiumVoiceCatalog.Voice voice)
  {
    // The Best tier is labelled as speaking both Hebrew and English and gets Premium besides
    // Cloud; any other tier takes its language from the id's prefix.
    bool best = voice.Tier == ProxyTtsTier.Best;
    string language = best ? Loc.L("Hebrew and English") : LanguageNameOf(voice.Id);
    return Network(
      voice.Id,
      voice.Name,
      language,
      best ? [VoiceBadge.Cloud, VoiceBadge.Premium] : [VoiceBadge.Cloud],
      voice.IsFemale ? SpeakerGender.Female : SpeakerGender.Male);
  }

  /// <summary>One installed voice: its persona's card, else the fallback title, else the stored name.</summary>
  public static VoiceRow ForInstalled(VoiceInfo voice)
  {
    string language = LanguageNameOf(voice.Language);
    // A tag starting with neither "he" nor "en" keeps the language name the voice was stored with,
    // so a "fr-FR" voice still shows a label.
    if (language.Length == 0) language = voice.LanguageName;

    VoicePersona persona = VoicePersonas.ForInstalledVoice(voice.Id.Identifier, voice.Language);
    if (persona is not null)
      return new VoiceRow(
        voice.Id.Identifier,
        persona.Name,
        persona.About,
        [VoiceBadge.OnDevice],
        language,
        persona.Gender,
        true);

    // With no persona, the title comes from language and gender, and the voice's own name moves
    // into the description, marked as an effects voice when VoicePersonas hides it.
    string fallbackTitle = VoicePersonas.FallbackTitle(voice.LanguageName, voice.SpeakerGender);
    string description = VoicePersonas.IsHidden(voice.Id.Identifier)
      ? Loc.L("Effects voice, {0}", voice.Name)
      : voice.Name;
    // An empty fallback title leaves the stored name as the title with no description, so OneLine
    // shows the title alone.
    return fallbackTitle.Length != 0
      ? new VoiceRow(
          voice.Id.Identifier,
          fallbackTitle,
          description,
          [VoiceBadge.OnDevice],
          language,
          voice.SpeakerGender,
          false)
      : new VoiceRow(voice.Id.Identifier, voice.Name, string.Empty, [VoiceBadge.OnDevice], language, voice.SpeakerGender, false);
  }

  /// <summary>
  /// A network voice: its persona's card when this app names one, else the provider's name with no description.
  /// </summary>
  private static VoiceRow Network(string id, string providerName, string language, IReadOnlyList<VoiceBadge> badges,
    SpeakerGender gender = SpeakerGender.Unspecified)
  {
    // IsCurated is true only on the persona path; an unknown voice keeps the caller's gender,
    // which ForEdge leaves unspecified.
    VoicePersona persona = VoicePersonas.ForNetworkVoice(id);
    if (persona is not null)
      return new VoiceRow(id, persona.Name, persona.About, badges, language, persona.Gender, true);

    return new VoiceRow(id, providerName, string.Empty, badges, language, gender, false);
  }

  /// <summary>The name a person reads for this language.</summary>
  private static string LanguageNameOf(string tagOrId)
  {
    // Case-insensitive prefix match: "he-IL" and "HE" read as Hebrew, "en-GB" as English, anything
    // else as empty.
    if (tagOrId.StartsWith("he", StringComparison.OrdinalIgnoreCase))
      return Loc.L("Hebrew");
    if (tagOrId.StartsWith("en", StringComparison.OrdinalIgnoreCase))
      return Loc.L("English");
    return string.Empty;
  }

  /// <summary>
  /// The name of the voice with this identifier for a surface that only has the identifier, such as the toolbar's
  /// voice button. Resolves to what that surface reads: the persona's title, else the provider voice's, else the
  /// engine's name.
  /// </summary>
  /// <param name="installed"><c>null</c> in a context with no installed voices.</param>
  /// <returns>An identifier this engine does not know reads as the engine's own name.</returns>
  public static string ReadingVoiceName(TtsEngineKind engine, AppSettings settings, IVoiceCatalog installed = null)
  {
    bool he = Loc.Language == AppLanguage.Hebrew;

    if (engine == TtsEngineKind.Edge)
    {
      string edgeVoiceId = he ? settings.EdgeHebrewVoiceId : settings.EdgeEnglishVoiceId;
      if (string.IsNullOrEmpty(edgeVoiceId)) edgeVoiceId = EdgeVoiceCatalog.DefaultFor(he ? "he" : "en");
      EdgeVoice edge = EdgeVoiceCatalog.All.FirstOrDefault(v => v.Id == edgeVoiceId);
      if (edge is not null) return ForEdge(edge).Title;
    }
    else if (engine is TtsEngineKind.CloudBest or TtsEngineKind.CloudMedium)
    {
      ProxyTtsTier tier = engine == TtsEngineKind.CloudBest ? ProxyTtsTier.Best : ProxyTtsTier.Medium;
      string storedVoiceId = tier == ProxyTtsTier.Best ? settings.CloudBestVoiceId : settings.CloudMediumVoiceId;
      // A null setting is passed as empty, and Resolve maps it to an id in that tier's catalog
      // before the lookup.
      string resolvedVoiceId = PremiumVoiceCatalog.Resolve(storedVoiceId ?? string.Empty, tier);
      PremiumVoiceCatalog.Voice premiumVoice = PremiumVoiceCatalog.Voices(tier).FirstOrDefault(v => v.Id == resolvedVoiceId);
      if (premiumVoice is not null) return ForPremium(premiumVoice).Title;
    }
    else
    {
      // ?? binds tighter than ?:, so with bilingual reading off this is SingleVoice, or
      // EnglishVoice when SingleVoice is null.
      VoiceId? voiceId = settings.BilingualEnabled
        ? (he ? settings.HebrewVoice : settings.EnglishVoice)
        : settings.SingleVoice ?? settings.EnglishVoice;
      // An empty VoiceId or a null catalog yields null without searching, which falls through to
      // the engine name.
      VoiceInfo installedVoice = voiceId is { IsEmpty: false } chosen && installed is not null
        ? installed.AllVoices().FirstOrDefault(v => v.Id == chosen)
        : null;
      if (installedVoice is not null) return ForInstalled(installedVoice).Title;
    }

    // Reached whenever a lookup above found nothing, including an id the catalog no longer lists.
    return TtsEngineChoices.DisplayName(engine);
  }
}
