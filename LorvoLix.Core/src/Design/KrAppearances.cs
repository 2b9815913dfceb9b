/*
 * Lists the four appearances in the order the contrast audit walks them, and says which of them
 * draw on a dark ground. The kit asks IsDark wherever light and dark take different tokens.
 */
namespace LorvoLix.Core.Design;

/// <summary>The appearances as a set.</summary>
public static class KrAppearances
{
    /// <summary>Every appearance: light, dark, and each with increased contrast.</summary>
    public static readonly KrAppearance[] All =
    [
        KrAppearance.Light,
        KrAppearance.Dark,
        KrAppearance.LightIncreasedContrast,
        KrAppearance.DarkIncreasedContrast,
    ];

    /// <summary>True for Dark and DarkIncreasedContrast.</summary>
    public static bool IsDark(KrAppearance appearance) =>
        appearance is KrAppearance.Dark or KrAppearance.DarkIncreasedContrast;
}
