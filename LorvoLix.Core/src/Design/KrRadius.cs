namespace LorvoLix.Core.Design;

/// <summary>
/// Corner radii.
/// </summary>
public static class KrRadius
{
    /// <summary>The drawn keycap. 4.5 rendered visibly flat, so this is stated as 6.</summary>
    public const double Highlight = 6;

    /// <summary>Buttons, chips, segmented controls.</summary>
    public const double Control = 7;

    /// <summary>Text boxes.</summary>
    public const double Field = 8;

    /// <summary>Nested well cards.</summary>
    public const double Card = 11;

    /// <summary>Top-level panels.</summary>
    public const double Panel = 18;

    /// <summary>The large radius, the same as <see cref="Panel"/>: floating panels.</summary>
    public const double Lg = Panel;

    /// <summary>Full caps: half the height, clamped at zero for negative heights.</summary>
    public static double Pill(double height) => Math.Max(0, height) / 2;
}
