/*
 * Holds the reading pane's decisions as plain functions, so they can run without a window. It
 * covers the paragraph margin for a face size, whether a click starts reading, which characters
 * take the Hebrew face, and the clamped band around the spoken line. ReadingPaneDismissal tracks
 * whether the control is hidden. Dismiss hides it, BeginRead shows it again, and SettingChanged
 * shows it again only when the setting goes from off to on.
 */
using System.Windows;
using System.Windows.Input;
using LorvoLix.Core.Models;

namespace LorvoLix.App.UI;

/// <summary>
/// The reading pane's behavioural rules — the decisions the pane makes to a gesture — kept away
/// from the control so they hold without a window.
/// </summary>
internal static class ReadingPaneRules
{
    /// <summary>
    /// How much an acquired paragraph leaves below it, in ems of the reading face.
    /// </summary>
    public const double ParagraphSpacingFactor = 0.6;

    /// <summary>The measure an acquired paragraph's bottom margin is set to for a deck's face size.</summary>
    public static Thickness ParagraphMargin(double fontSize)
        => new(0, 0, 0, fontSize * ParagraphSpacingFactor);

    /// <summary>
    /// Whether a click is a play gesture rather than a drag made to select: a single unmodified
    /// click that travelled within the drag threshold, with no selection in place.
    /// </summary>
    public static bool IsReadClick(
        int clickCount, ModifierKeys modifiers, Vector travel, Size dragThreshold, bool selectionIsEmpty)
        => clickCount == 1 && modifiers == ModifierKeys.None
            && System.Math.Abs(travel.X) <= dragThreshold.Width
            && System.Math.Abs(travel.Y) <= dragThreshold.Height
            && selectionIsEmpty;

    /// <summary>
    /// Whether a glyph reads in the Hebrew face the page carries. A space is transparent to a run
    /// of letters in either face and so takes whichever the run does.
    /// </summary>
    public static bool DrawsInHebrewFace(char c)
        => char.IsWhiteSpace(c) || TextScripts.Of(c) is TextScript.Hebrew;

    /// <summary>
    /// The band around the reading line, clamped to the viewport, as its top, its bottom and the
    /// height left below it.
    /// </summary>
    public static (double Top, double Bottom, double BelowHeight) LineFocusBand(double lineTop, double lineBottom, double viewportHeight)
    {
        // A negative viewport height counts as zero, so both clamps below get a minimum no greater
        // than their maximum, which Math.Clamp requires.
        double height = System.Math.Max(0, viewportHeight);
        // The line is padded by 2 on each side and clamped. Bottom is clamped from top upward, so
        // the band never inverts. A line from 10 to 30 in a 100-high viewport gives (8, 32, 68). A
        // line from -5 to 5 gives (0, 7, 93).
        double top = System.Math.Clamp(lineTop - 2d, 0, height);
        double bottom = System.Math.Clamp(lineBottom + 2d, top, height);
        return (top, bottom, height - bottom);
    }
}

/// <summary>
/// The control's dismissal state, as the decision rather than as the flag it holds.
/// </summary>
/// <remarks>
/// Switching the setting back on re-arms the control.
/// </remarks>
internal sealed class ReadingPaneDismissal(bool enabled)
{
    /// <summary>
    /// The last setting is kept so that an off-to-on change can be told apart from a repeated on.
    /// </summary>
    private bool _enabled = enabled;

    /// <summary>
    /// Starts out not dismissed whatever the initial setting is.
    /// </summary>
    public bool IsDismissed { get; private set; }

    /// <summary>A click away from the control.</summary>
    public void Dismiss() => IsDismissed = true;

    /// <summary>The next read begins a new passage, so it shows again.</summary>
    public void BeginRead() => IsDismissed = false;

    /// <summary>The user switched the toggle; turning it on re-shows the control.</summary>
    public void SettingChanged(bool enabled)
    {
        // Only turning the setting from off to on clears a dismissal. Turning it off, or reporting
        // on again, leaves IsDismissed as it is.
        if (enabled && !_enabled) IsDismissed = false;
        _enabled = enabled;
    }
}
