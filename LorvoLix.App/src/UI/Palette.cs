/*
 * Supplies the shared text brushes. Each public property returns a fixed frozen brush, or a system
 * brush when high contrast is in force. HighContrastOverride decides this first, and the system
 * setting decides it only when the override is null.
 */
using System.Windows;
using System.Windows.Media;

namespace LorvoLix.App.UI;

// Quieter tones shared across the screens: defined once, so every screen keeps them
// inside one family and a colour change reaches all of them.
internal static class Palette
{
    public const double HintFontSize = 13;

    // An override of the system's high-contrast setting; null follows the system.
    internal static bool? HighContrastOverride { get; set; }

    /// <summary>
    /// Read on every property access, so a change to the override or to the system setting reaches
    /// the next brush asked for. Brushes already handed out keep their colour.
    /// </summary>
    private static bool HighContrast => HighContrastOverride ?? SystemParameters.HighContrast;

    /// <summary>
    /// A frozen brush cannot be changed and may be used from any thread, so one shared instance
    /// serves every screen.
    /// </summary>
    private static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    // A warm tone for explanations and warnings.
    private static readonly SolidColorBrush WarningInk = Frozen(168, 84, 0);
    // The quieter grey tier for hints.
    private static readonly SolidColorBrush HintInk = Frozen(89, 89, 89);
    // Heading dark blue.
    private static readonly SolidColorBrush SectionInk = Frozen(26, 37, 81);

    // Warning text. In high contrast it is part of the coloured vocabulary a high
    // contrast theme retires, painted on the inherited window text colour.
    public static Brush WarningText => HighContrast
        ? SystemColors.WindowTextBrush : WarningInk;

    // Hint text. In high contrast it is part of the coloured vocabulary a high contrast
    // theme retires, painted on the inherited window text colour.
    public static Brush HintText => HighContrast
        ? SystemColors.WindowTextBrush : HintInk;

    // The named sections of the settings pane. In high contrast it is part of the
    // coloured vocabulary a high contrast theme retires, painted on the inherited window
    // text colour.
    public static Brush SectionTitleText => HighContrast
        ? SystemColors.WindowTextBrush : SectionInk;

    // A quiet green for status text; the mark beside the text keeps the state readable
    // without the ink.
    private static readonly SolidColorBrush SuccessInk = Frozen(27, 94, 32);
    public static Brush SuccessText => HighContrast
        ? SystemColors.WindowTextBrush : SuccessInk;

    // Links that leave this program for the browser; in high contrast they take the
    // system's hyperlink colour.
    private static readonly SolidColorBrush LinkInk = Frozen(31, 79, 181);
    /// <summary>
    /// Unlike the other tones, links use the system's hyperlink brush rather than the window text
    /// brush.
    /// </summary>
    public static Brush LinkText => HighContrast
        ? SystemColors.HotTrackBrush : LinkInk;

    // Whether the high-contrast rules are in force, for callers that make their own
    // render choices.
    public static bool IsHighContrast => HighContrast;
}
