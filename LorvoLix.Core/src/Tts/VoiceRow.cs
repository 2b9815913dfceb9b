using System.Collections.Generic;
using LorvoLix.Core.Models;

namespace LorvoLix.Core.Tts;

/// <summary>
/// One voice, ready to show: the name the person gave it, what it is good at, the language, and any
/// badge worth naming. Built by <see cref="VoiceRows.ForEdge"/>, <see cref="VoiceRows.ForPremium"/>
/// and <see cref="VoiceRows.ForInstalled"/>, which is the only place the three vocabularies (an Edge
/// short name, a proxy catalog id, an installed voice) are translated into a person's words.
/// Nothing else composes "name + language + badges".
/// </summary>
public sealed record VoiceRow(
  string Id,
  string Title,
  string Description,
  IReadOnlyList<VoiceBadge> Badges,
  string LanguageName,
  SpeakerGender Gender,
  bool IsCurated)
{
  /// <summary>The one-line meaning the screen joins after the title; "Title · Description".</summary>
  public string OneLine => Description.Length == 0
    ? Title
    : Title + " \u00B7 " + Description;

  /// <summary>The line a screen reader reads: the name, then what it is, as one comma-separated unit.</summary>
  public string AccessibleName => Description.Length == 0
    ? Title
    : Title + ", " + Description;
}
