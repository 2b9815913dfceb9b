/*
 * Maps a PlaybackControlsMode to when the player overlay shows and hides. It also converts between
 * the stored mode and the settings screen's picker with its separate hide-after-read toggle.
 * AlwaysUntilClosed never appears in the picker. PickerChoice folds it into Always, and FromPicker
 * rebuilds it from the current mode's toggle state, so the picker and toggle together round-trip
 * all modes.
 */
namespace LorvoLix.Core.Settings;

public static class PlaybackControlsModes
{
    public static readonly TimeSpan HideDelay = TimeSpan.FromSeconds(5);

    /// <summary>The overlay and its file tools show between reads.</summary>
    public static bool ShowsBetweenReads(PlaybackControlsMode mode) =>
        mode is PlaybackControlsMode.Always or PlaybackControlsMode.AlwaysUntilClosed;

    public static bool ShowsAtAll(PlaybackControlsMode mode) =>
        mode != PlaybackControlsMode.Off;

    /// <summary>
    /// Only Always hides after a read; AlwaysUntilClosed keeps the overlay until the user closes
    /// it.
    /// </summary>
    public static bool HidesAfterRead(PlaybackControlsMode mode) =>
        mode == PlaybackControlsMode.Always;

    /// <summary>A recognition is a read started another way. Nothing is showing then, and the settings still read "Always".</summary>
    public static bool HideAfterReadApplies(PlaybackControlsMode mode) => ShowsBetweenReads(mode);

    /// <summary>The toggle belongs to the "always visible" choice; the remember-position choice does not talk about reads at all.</summary>
    public static bool HideAfterReadToggle(PlaybackControlsMode mode) =>
        mode != PlaybackControlsMode.AlwaysUntilClosed;

    /// <summary>
    /// Only Always and AlwaysUntilClosed are swapped. For example, (Always, false) gives
    /// AlwaysUntilClosed, while (Off, true) returns Off unchanged.
    /// </summary>
    public static PlaybackControlsMode WithHideAfterRead(PlaybackControlsMode mode, bool hide) =>
        (mode, hide) switch
        {
            (PlaybackControlsMode.Always, false) => PlaybackControlsMode.AlwaysUntilClosed,
            (PlaybackControlsMode.AlwaysUntilClosed, true) => PlaybackControlsMode.Always,
            _ => mode
        };

    /// <summary>What the picker shows: a toggle carries its choice separately.</summary>
    public static PlaybackControlsMode PickerChoice(PlaybackControlsMode mode) =>
        mode == PlaybackControlsMode.AlwaysUntilClosed ? PlaybackControlsMode.Always : mode;

    /// <summary>
    /// Picking Always keeps the current hide choice. When current is AlwaysUntilClosed,
    /// HideAfterReadToggle is false, so the result stays AlwaysUntilClosed; any other current mode
    /// yields Always.
    /// </summary>
    public static PlaybackControlsMode FromPicker(PlaybackControlsMode choice, PlaybackControlsMode current) =>
        choice == PlaybackControlsMode.Always
            ? WithHideAfterRead(PlaybackControlsMode.Always, HideAfterReadToggle(current))
            : choice;
}
