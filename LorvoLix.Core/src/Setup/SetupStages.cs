/*
 * Gives each setup stage its localized title and its 1-based place among the four stages, both
 * taken from the one ordered All list.
 */
using LorvoLix.Core.Localization;

namespace LorvoLix.Core.Setup;

/// <summary>The drop-downs of setup — in place of twenty-six goals.</summary>
public static class SetupStages
{
    /// <summary>
    /// An unknown stage value throws, which stops a blank heading from appearing.
    /// </summary>
    public static string Title(this SetupStage stage) => stage switch
    {
        SetupStage.Intro => Loc.L("Introduction"),
        SetupStage.Voices => Loc.L("Voices"),
        SetupStage.Reading => Loc.L("Reading"),
        SetupStage.Finish => Loc.L("Finish"),
        _ => throw new ArgumentOutOfRangeException(nameof(stage)),
    };

    /// <summary>
    /// The titles come out in the order of All.
    /// </summary>
    public static IReadOnlyList<string> Titles() => All.Select(Title).ToList();

    /// <summary>The stage's position among all — what NVDA says as "2 of 4".</summary>
    public static int Position(this SetupStage stage) => All.ToList().IndexOf(stage) + 1;

    /// <summary>
    /// This order defines Position, so Voices comes out as 2 of 4.
    /// </summary>
    public static IReadOnlyList<SetupStage> All { get; } =
        new[] { SetupStage.Intro, SetupStage.Voices, SetupStage.Reading, SetupStage.Finish };
}
