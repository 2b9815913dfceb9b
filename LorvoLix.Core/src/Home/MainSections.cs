namespace LorvoLix.Core.Home;

/// <summary>Which main sections exist and which one a window opens on.</summary>
public static class MainSections
{
    /// <summary>Whether a section is a primary tab rather than reached by a control.</summary>
    public static bool IsPrimary(this MainSection section) => section is
        MainSection.Home or MainSection.Read or MainSection.Library or MainSection.Settings;

    /// <summary>The sections available here, in visible order. Account only when there is one to show.</summary>
    public static IReadOnlyList<MainSection> Available(bool hasAccount) =>
        [.. Enum.GetValues<MainSection>().Distinct().Where(s => s != MainSection.Account || hasAccount)];

    /// <summary>What a window opens on: the last section it had, when that section still exists here,
    /// otherwise Start.</summary>
    public static MainSection Restore(MainSection saved, bool hasAccount)
        => Enum.IsDefined(saved) && Available(hasAccount).Contains(saved)
            ? saved
            : MainSection.Home;
}
