/*
 * Derives a tray menu's colours for one appearance. The panel background is the opaque Surface,
 * and every other token is composited onto it with KrContrast.Flattened, so each result is an
 * opaque colour. The badge reuses the hover wash, and its text is flattened onto that wash
 * instead. TextPairs then lists each ink with the ground it sits on, so the menu's own contrast
 * can be checked.
 */
namespace LorvoLix.Core.Design;

/// <summary>
/// A tray menu's panel colours, derived rather than enumerated.
///
/// Every colour is a token of the palette flattened onto the opaque Surface of the given
/// appearance, so the menu follows the palette instead of the system's menu colours.
///
/// Applies to the tray menu only.
/// </summary>
public sealed record KrMenuColors(
    KrRgba Background,
    KrRgba Border,
    KrRgba Hover,
    KrRgba Text,
    KrRgba TextSecondary,
    KrRgba TextDisabled,
    KrRgba Separator,
    KrRgba Badge,
    KrRgba BadgeText)
{
    /// <param name="appearance">A mode from <see cref="KrAppearances.All"/>.</param>
    public static KrMenuColors For(KrAppearance appearance)
    {
        // The background must be opaque first, because every On call composites against it.
        var background = KrPalette.Opaque(KrColor.Surface, appearance);

        // A token's alpha is composited onto the panel's own opaque ground.
        KrRgba On(KrColor token) =>
            KrContrast.Flattened(KrPalette.Value(token, appearance), background);

        // Hover is computed once: it is both a ground for text and the badge's fill, and BadgeText
        // is flattened onto it.
        var hover = On(KrColor.SurfaceSunk);

        return new KrMenuColors(
            Background: background,
            Border: On(KrColor.Separator),
            Hover: hover,
            Text: On(KrColor.Ink),
            TextSecondary: On(KrColor.InkSecondary),
            TextDisabled: On(KrColor.InkTertiary),
            Separator: On(KrColor.Separator),
            // The badge draws on the same wash as a highlighted row.
            Badge: hover,
            // Ink composited onto the badge's wash.
            BadgeText: KrContrast.Flattened(KrPalette.Value(KrColor.Ink, appearance), hover));
    }

    /// <summary>
    /// Each ink against the grounds it is drawn on: text and secondary text on the panel and
    /// on hover, disabled text on the panel, and the badge's text on its own wash.
    /// </summary>
    public IEnumerable<(string What, KrRgba Ink, KrRgba Ground)> TextPairs()
    {
        // This yields six pairs in a fixed order: text and secondary each on menu then on hover,
        // then disabled on menu only, then the badge. Disabled text is never paired with hover.
        foreach (var (name, ink) in new[] { ("text", Text), ("secondary", TextSecondary) })
        {
            yield return ($"{name} on menu", ink, Background);
            yield return ($"{name} on hover", ink, Hover);
        }
        yield return ("disabled on menu", TextDisabled, Background);
        yield return ("badge", BadgeText, Badge);
    }
}
