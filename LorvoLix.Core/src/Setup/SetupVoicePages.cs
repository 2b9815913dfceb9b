/*
 * Pure helpers for the tour's voice pages. EngineOf and StepFor map the three voice steps to the
 * three online engines in both directions. Visible decides which entries a page shows: a long list
 * is cut to three until the user expands it. The chosen voice is always kept in view by swapping
 * it into the last visible slot.
 */
using LorvoLix.Core.Settings;

namespace LorvoLix.Core.Setup;

/// <summary>
/// Pure rules behind the tour's per-engine voice pages: each engine has its
/// own page, and the page lists only that engine's voices.
/// </summary>
public static class SetupVoicePages
{
    /// <summary>How many voices the collapsed list shows before the expand
    /// link appears.</summary>
    public const int CollapsedCount = 3;

    /// <summary>The engine a per-engine voice step lists, null for any
    /// other step.</summary>
    public static TtsEngineKind? EngineOf(SetupStep step) => step switch
    {
        SetupStep.Voices => TtsEngineKind.Edge,
        SetupStep.VoicesStandard => TtsEngineKind.CloudMedium,
        SetupStep.VoicesPremium => TtsEngineKind.CloudBest,
        _ => null,
    };

    /// <summary>The voice page listing a given engine's voices — the
    /// inverse of <see cref="EngineOf"/>.</summary>
    public static SetupStep? StepFor(TtsEngineKind engine) => engine switch
    {
        TtsEngineKind.Edge => SetupStep.Voices,
        TtsEngineKind.CloudMedium => SetupStep.VoicesStandard,
        TtsEngineKind.CloudBest => SetupStep.VoicesPremium,
        _ => null,
    };

    /// <summary>Only a list longer than <see cref="CollapsedCount"/> has
    /// voices to hide — expanding a three-entry list would change nothing,
    /// so its link never appears.</summary>
    public static bool Folds(int total) => total > CollapsedCount;

    /// <summary>
    /// The voices a page shows: all of them when expanded or when the list
    /// is too short to fold, otherwise the first three — with a chosen voice
    /// standing in for the lowest unless it is already among them, count
    /// unchanged.
    /// </summary>
    public static IReadOnlyList<T> Visible<T>(IReadOnlyList<T> all, Func<T, bool> isChosen, bool expanded)
    {
        ArgumentNullException.ThrowIfNull(all);
        ArgumentNullException.ThrowIfNull(isChosen);
        // Lists of three or fewer entries, or an expanded list, are returned as given without
        // copying.
        if (expanded || !Folds(all.Count)) return all;
        // Copies the first three entries; for example, from A, B, C, D, E this gives A, B, C.
        var visible = all.Take(CollapsedCount).ToList();
        // If the chosen voice is already among the first three, nothing is swapped.
        if (visible.Any(isChosen)) return visible;
        for (var i = CollapsedCount; i < all.Count; i++)
        {
            if (!isChosen(all[i])) continue;
            // The first chosen voice found past the cut replaces the third slot. With D chosen, A,
            // B, C becomes A, B, D, so the count stays three. If nothing is chosen, the first
            // three are returned.
            visible[^1] = all[i];
            break;
        }
        return visible;
    }
}
