// Turns the stated rules about contrast into a mechanical check: every time the
// interface paints one token on another, in every visual mode, the pair must clear
// the ratio contrast.md commits to. Part of the shared core so every consumer of the
// check judges the same pairings.

namespace LorvoLix.Core.Design;

/// <summary>
/// The text and UI pairings the app actually paints, and their required ratios.
/// Keep this table in step with design/contrast.md: a pairing that is banked there but
/// missing here goes unchecked, which is worse than not having the rule at all.
/// </summary>
public static class KrContrastAudit
{
    /// <summary>Every pairing the interface draws, with the ratio it must keep.</summary>
    public static readonly IReadOnlyList<Pair> Pairs =
    [
        // ---- Text on the grounds it sits on. The 7:1 band is contrast.md's own.
        new(KrColor.Ink, KrColor.Canvas, 7.0, "primary text"),
        new(KrColor.Ink, KrColor.Surface, 7.0, "text in groups"),
        new(KrColor.Ink, KrColor.SurfaceSunk, 7.0, "secondary button label, keycap"),
        new(KrColor.Ink, KrColor.Paper, 7.0, "reading on paper"),
        new(KrColor.Ink, KrColor.MarkSoft, 7.0, "text in sentence tint"),
        // A filled selected row carries the same label colour as an unselected one.
        new(KrColor.Ink, KrColor.AccentSoft, 7.0, "text in a selected row"),

        new(KrColor.InkSecondary, KrColor.Canvas, 4.5, "secondary text"),
        new(KrColor.InkSecondary, KrColor.Surface, 4.5, "secondary text in groups"),
        new(KrColor.InkSecondary, KrColor.SurfaceSunk, 4.5, "neutral badge"),
        // Second (language) label of a filled selected row.
        new(KrColor.InkSecondary, KrColor.AccentSoft, 4.5, "secondary text, selected row"),

        new(KrColor.InkTertiary, KrColor.Canvas, 4.5, "captions"),
        new(KrColor.InkTertiary, KrColor.Surface, 4.5, "captions in groups"),
        new(KrColor.InkTertiary, KrColor.SurfaceSunk, 4.5, "captions in wells"),

        new(KrColor.MarkInk, KrColor.Mark, 4.5, "text on the highlighter"),

        new(KrColor.OnAccent, KrColor.Accent, 4.5, "primary button, selection"),

        // ---- Controls and graphics.
        new(KrColor.Accent, KrColor.Canvas, 3.0, "switch, focus ring"),
        new(KrColor.Accent, KrColor.Surface, 3.0, "switch in a group, selected speed chip, slider thumb"),
        new(KrColor.Accent, KrColor.SurfaceSunk, 3.0, "selected speed chip among filled chips",
            Only: [KrAppearance.Light, KrAppearance.LightIncreasedContrast]),

        // ---- Text-grade accent and the statuses.
        new(KrColor.Link, KrColor.Canvas, 4.5, "links"),
        new(KrColor.Link, KrColor.Surface, 4.5, "links in groups"),
        new(KrColor.Link, KrColor.AccentSoft, 4.5, "accent text, selected chip"),
        new(KrColor.Link, KrColor.SurfaceSunk, 4.5, "plain button, pressed"),

        new(KrColor.Success, KrColor.Canvas, 4.5, "success text"),
        new(KrColor.Success, KrColor.Surface, 4.5, "success in groups"),
        new(KrColor.Warning, KrColor.Canvas, 4.5, "warning text"),
        new(KrColor.Warning, KrColor.Surface, 4.5, "warning in groups"),
        new(KrColor.Danger, KrColor.Canvas, 4.5, "error text"),
        new(KrColor.Danger, KrColor.Surface, 4.5, "error in groups"),
        new(KrColor.Danger, KrColor.SurfaceSunk, 4.5, "destructive button"),
        new(KrColor.Canvas, KrColor.Success, 4.5, "success badge"),
        new(KrColor.Canvas, KrColor.Warning, 4.5, "warning badge"),
        new(KrColor.Canvas, KrColor.Danger, 4.5, "error badge"),
    ];

    /// <summary>Every pairing in every visual mode, judged as it is drawn.</summary>
    public static IReadOnlyList<Result> Run()
    {
        // Capacity is an upper bound of every pairing times every mode. Pairings limited by Only
        // produce no result in the other modes, so the list can come out shorter. The outer loop
        // runs per appearance, so results arrive grouped by mode.
        var results = new List<Result>(Pairs.Count * KrAppearances.All.Length);
        foreach (var appearance in KrAppearances.All)
        {
            foreach (var pair in Pairs)
            {
                // The skip happens before any colour is resolved. For example, Accent on
                // SurfaceSunk is judged only in Light and LightIncreasedContrast; every other mode
                // gets no Result for it at all, rather than a failing one.
                if (!pair.AppliesTo(appearance))
                {
                    continue;
                }
                // The ratio is taken on the colours KrPalette.AsDrawn returns for this appearance,
                // not on the tokens themselves, so each mode is judged by what it actually paints.
                var (foreground, background) = KrPalette.AsDrawn(pair.Foreground, pair.Background, appearance);
                results.Add(new Result(pair, appearance, KrContrast.Ratio(foreground, background)));
            }
        }
        // Failures are returned alongside passes; nothing here throws or stops early, so a caller
        // decides what to do by filtering on Result.Passed.
        return results;
    }

    /// <param name="Only">Restrict the pairing to these appearances; null is every mode.</param>
    public sealed record Pair(KrColor Foreground, KrColor Background, double Minimum, string Use,
        KrAppearance[]? Only = null)
    {
        /// <summary>
        /// Null means every appearance. An empty array matches no appearance, so that pairing would
        /// never be judged.
        /// </summary>
        public bool AppliesTo(KrAppearance appearance) => Only is null || Array.IndexOf(Only, appearance) >= 0;
    }

    public sealed record Result(Pair Pair, KrAppearance Appearance, double Ratio)
    {
        /// <summary>
        /// The comparison is inclusive: a ratio of exactly 4.5 against a minimum of 4.5 passes. The
        /// printed ratio is rounded to two places, so 4.497 shows as 4.50 but is still marked FAIL.
        /// </summary>
        public bool Passed => Ratio >= Pair.Minimum;
        /// <summary>
        /// "ok  " is padded to four characters to match "FAIL", so the lines stay aligned. An
        /// example line is "FAIL Dark: InkTertiary/Canvas 4.12 (&gt;= 4.5, captions)".
        /// </summary>
        public override string ToString() => $"{(Passed ? "ok  " : "FAIL")} {Appearance}: "
            + $"{Pair.Foreground}/{Pair.Background} {Ratio:0.00} (>= {Pair.Minimum:0.0}, {Pair.Use})";
    }
}
