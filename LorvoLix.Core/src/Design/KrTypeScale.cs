namespace LorvoLix.Core.Design;

/// <summary>The base type-scale sizes, scaled from the designed fourteen-point base.</summary>
public static class KrTypeScale
{
    /// The nominal base-size scale, one unless the host applies a user factor.
    public static double Scale { get; set; } = 1.0;

    /// The base size a role is designed at, before the global factor.
    public static double BaseSize(KrTextStyle style) => style switch
    {
        KrTextStyle.Display => 28,
        KrTextStyle.Title => 20,
        KrTextStyle.Headline => 16,
        KrTextStyle.Body => 14,
        KrTextStyle.Callout => 13,
        KrTextStyle.Caption => 12,
        KrTextStyle.Mono => 13,
        _ => 14
    };

    /// The size a role reads at, in device-independent units — the base size times the nominal factor.
    public static double Size(KrTextStyle style) => Math.Round(BaseSize(style) * (Scale > 0 ? Scale : 1.0), MidpointRounding.AwayFromZero);

    /// The designed weight: six hundred for the interface roles, four hundred for the rest.
    public static int Weight(KrTextStyle style) => style <= KrTextStyle.Headline ? 600 : 400;

    /// Mono reads in tabular digits, so columns of numbers hold still when their value changes.
    public static bool UsesTabularDigits(KrTextStyle style) => style == KrTextStyle.Mono;

    /// Display and Title set the interface's display optical size; every other role leaves the axis unset.
    public static bool UsesDisplayOpticalSize(KrTextStyle style) => style <= KrTextStyle.Title;

    /// Every role, in the order the scale is given.
    public static readonly KrTextStyle[] All =
    [
        KrTextStyle.Display, KrTextStyle.Title, KrTextStyle.Headline, KrTextStyle.Body,
        KrTextStyle.Callout, KrTextStyle.Caption, KrTextStyle.Mono
    ];
}
