/*
 * Maps each SummaryLength to the name sent to the service and to a localized label and
 * description. It also orders the lengths from shortest to longest so that Moved can step between
 * them. Any value outside the four is treated as Medium.
 */
namespace LorvoLix.Core.Summary;

public static class SummaryLengths
{
    public static string WireName(this SummaryLength length) => length switch
    {
        SummaryLength.Brief => "brief",
        SummaryLength.Short => "short",
        SummaryLength.Full => "full",
        _ => "medium",
    };

    public static string Label(this SummaryLength length) => length switch
    {
        SummaryLength.Brief => Localization.Loc.L("Very short"),
        SummaryLength.Short => Localization.Loc.L("Short"),
        SummaryLength.Full => Localization.Loc.L("General summary"),
        _ => Localization.Loc.L("Medium"),
    };

    public static string Detail(this SummaryLength length) => length switch
    {
        SummaryLength.Brief => Localization.Loc.L("One or two sentences: the gist."),
        SummaryLength.Short => Localization.Loc.L("The main points only."),
        SummaryLength.Full => Localization.Loc.L("Every main idea, about a third of the text."),
        _ => Localization.Loc.L("The main points and their key details."),
    };

    public const SummaryLength Default = SummaryLength.Medium;

    public static IReadOnlyList<SummaryLength> All { get; } = [SummaryLength.Brief, SummaryLength.Short, SummaryLength.Medium, SummaryLength.Full];

    /// <summary>Steps towards shorter (negative) or longer (positive), clamped to the range.</summary>
    public static SummaryLength Moved(this SummaryLength length, int steps)
    {
        var index = System.Math.Max(0, IndexOf(length));
        // Example: Medium moved by +2 reaches index 4, which is clamped to 3, giving Full.
        return All[System.Math.Clamp(index + steps, 0, All.Count - 1)];
    }

    public static int IndexOf(SummaryLength length)
    {
        for (var i = 0; i < All.Count; i++) if (All[i] == length) return i;
        // A value not in All counts as Default, which is in All, so the recursion ends after one
        // call.
        return IndexOf(Default);
    }
}
