using LorvoLix.Core.Dictation;
using LorvoLix.Core.Summary;

namespace LorvoLix.Core.Telemetry;

/// Property dictionaries for the feature funnel events. Feature, scope, and locale values
/// are shared-vocabulary tokens; character counts are bucketed because a feature-use event
/// should say how large the action was, never what it contained.
public static class FeatureTelemetry
{
    public static Dictionary<string, string> Summary(SummaryLength length, int characters, bool practice) =>
        new(StringComparer.Ordinal)
        {
            ["length"] = SummaryLengths.WireName(length),
            ["chars"] = TelemetryBucket.Characters(characters),
            ["practice"] = Flag(practice),
        };

    public static Dictionary<string, string> Proofread(int characters, bool practice) =>
        new(StringComparer.Ordinal)
        {
            ["chars"] = TelemetryBucket.Characters(characters),
            ["practice"] = Flag(practice),
        };

    public static Dictionary<string, string> Dictation(DictationTier tier, bool practice) =>
        new(StringComparer.Ordinal)
        {
            ["tier"] = DictationTiers.Name(tier),
            ["practice"] = Flag(practice),
        };

    private static string Flag(bool value) => value ? "true" : "false";
}
