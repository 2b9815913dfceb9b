using LorvoLix.Core.Localization;

namespace LorvoLix.Core.Design;

/// <summary>Which state each step of a guided flow is in.</summary>
public static class KrStepProgressRules
{
    /// The state of the step with the given number, against the current one.
    public static KrStepState StateOf(int step, int current) => step < current
        ? KrStepState.Done
        : step == current ? KrStepState.Current : KrStepState.Upcoming;

    /// The short verbal position of the current step among the total.
    public static string Caption(int current, int total) =>
        Loc.L("Step {0} of {1}", Math.Clamp(current, 1, Math.Max(total, 1)), Math.Max(total, 1));
}
