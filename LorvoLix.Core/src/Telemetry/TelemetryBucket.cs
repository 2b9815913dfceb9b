/*
 * Maps numbers to coarse range labels from ascending edge arrays, so only the range is sent and
 * never the exact value. Also maps the disclosure and enabled flags to a consent state.
 */
using System.Globalization;

namespace LorvoLix.Core.Telemetry;

/// <summary>
/// Coarse, unique-free buckets so the server can count without the app ever sending a
/// fingerprintable number, length, or list entry. Boundaries are lower-inclusive and
/// ascending.
/// </summary>
public static class TelemetryBucket {
    /// <summary>Boundaries for text length in characters: 0, 1-99, 100-499, 500-999, ...</summary>
    public static readonly int[] CharacterEdges = [1, 100, 500, 1000, 5000, 20000, 100000];

    /// <summary>Boundaries for plain counts: 0, 1, 2-3, 4-7, 8-15, 16-31, ...</summary>
    public static readonly int[] CountEdges = [1, 2, 4, 8, 16, 32, 64, 128, 256];

    public static string Characters(int value) => Label(value, CharacterEdges);

    public static string Count(int value) => Label(value, CountEdges);

    /// <summary>
    /// "0" below the first edge, then "edge-(next-1)" ... and an open-ended "top+" past the
    /// last one. Labels are ASCII so they compare and sort the same in every store.
    /// </summary>
    public static string Label(int value, IReadOnlyList<int> edges) {
        // Zero, negative values and an empty edge list all give "0".
        if (value <= 0 || edges.Count == 0) {
            return "0";
        }

        int lower = edges[0];
        if (value < lower) {
            return "0";
        }

        // Walks the edges pairwise. Characters(250) gives "100-499", Count(3) gives "2-3",
        // Count(1) gives "1-1", and Count(300) passes every edge and gives "256+".
        for (int i = 1; i < edges.Count; i++) {
            int upper = edges[i];
            if (value < upper) {
                return string.Create(CultureInfo.InvariantCulture, $"{lower}-{upper - 1}");
            }
            lower = upper;
        }
        return string.Create(CultureInfo.InvariantCulture, $"{lower}+");
    }
}

/// <summary>How the shown state maps to consent.</summary>
public static class TelemetryConsentState {
    /// <summary>
    /// Collection may start only once the user could have seen the disclosure and turned it on.
    /// A turn-on without the disclosure having been shown is pending.
    /// </summary>
    public static TelemetryConsent From(bool disclosureShown, bool enabled) {
        // Enabled and shown gives Granted, and enabled but not shown gives Undecided. Not enabled
        // gives Declined whether or not the disclosure was shown.
        return enabled
            ? disclosureShown ? TelemetryConsent.Granted : TelemetryConsent.Undecided
            : TelemetryConsent.Declined;
    }
}
