namespace LorvoLix.Core.Design;

/// <summary>
/// How a scrub bar and a slider indicate progress, per appearance.
/// </summary>
public static class KrIndicator
{
    /// <summary>The track's alpha fill in light.</summary>
    public const double StepTrackAlpha = 0.12;

    /// <summary>The thumb edge's alpha.</summary>
    public const double ThumbEdgeAlpha = 0.65;

    /// <summary>
    /// The completed part of a scrub bar, and of a slider thumb.
    ///
    /// Light uses Accent; dark uses Link.
    /// </summary>
    public static KrColor BarFill(KrAppearance appearance) =>
        KrAppearances.IsDark(appearance) ? KrColor.Link : KrColor.Accent;

    /// <summary>
    /// The ring drawn around a selected speed chip, or null where the name carries it.
    ///
    /// A ring is drawn only in the dark appearances; in light the chip's own fill and label
    /// already say which one is taken.
    /// </summary>
    public static KrColor? SelectedEdge(KrAppearance appearance) =>
        KrAppearances.IsDark(appearance) ? KrColor.Link : null;

    /// <summary>
    /// The slider's track alpha, graded per appearance.
    ///
    /// The lighter grounds keep 25%; the darks drop to 18% so the track does not read
    /// louder than the accent fill on top of it.
    /// </summary>
    public static double SliderTrackAlpha(KrAppearance appearance) =>
        KrAppearances.IsDark(appearance) ? 0.18 : 0.25;
}
