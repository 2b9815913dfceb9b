namespace LorvoLix.Core.Tts;

using LorvoLix.Core.Localization;
using LorvoLix.Core.Models;
using LorvoLix.Core.Settings;

/// <summary>
/// Which engines can be <i>set</i> as the ordinary one.
///
/// <para><c>OnDevice</c> is deliberately absent: it cannot be chosen as the permanent engine.</para>
/// </summary>
public static class TtsEngineChoices
{
    /// <summary>The engines a user may have as their ordinary one, in the order the ComboBox lists them.</summary>
    public static IReadOnlyList<TtsEngineKind> Selectable { get; } =
        new[] { TtsEngineKind.Edge, TtsEngineKind.CloudMedium, TtsEngineKind.CloudBest };

    /// <summary>The engine used in place of a choice that is not selectable.</summary>
    public static TtsEngineKind Fallback => TtsEngineKind.Edge;

    /// <summary>The user-visible, localized name of an engine kind.</summary>
    public static string DisplayName(TtsEngineKind kind) => kind switch
    {
        TtsEngineKind.Edge       => Loc.L("Basic voice, free"),
        TtsEngineKind.CloudMedium => Loc.L("Standard voice, cloud, metered"),
        TtsEngineKind.CloudBest  => Loc.L("Premium voice, cloud, metered (best Hebrew)"),
        _                        => Loc.L("On-device, private, offline"),
    };

    /// <summary>Whether <paramref name="kind"/> is one the ComboBox offers.</summary>
    public static bool IsSelectable(TtsEngineKind kind) => Selectable.Contains(kind);
}
