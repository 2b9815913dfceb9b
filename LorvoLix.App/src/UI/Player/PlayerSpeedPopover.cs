/*
 * Builds the reading-speed popover as a vertical stack: a header row with the title and the engine
 * badge, a host holding the speed slider, and a wrapping note. Slider moves become Picked events
 * tagged with the current engine. The owner pushes player changes back through Sync, which raises
 * a guard flag so that its own writes to the slider are not reported again through Picked. Both
 * the constructor and Sync end in SetNote, which shows, hides and announces the note.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Player;
using LorvoLix.Core.Settings;

namespace LorvoLix.App.UI.Player;

/// <summary>
/// The player's speed control in its transport menu: a title with the
/// engine's badge, the slider, and a conversion note beneath.
/// </summary>
public sealed class PlayerSpeedPopover : StackPanel
{
    /// <summary>
    /// Kept as a field so Sync can swap in a new badge without rebuilding the header row.
    /// </summary>
    private readonly ContentControl _badgeHost;
    private readonly ContentControl _controlHost;
    private readonly TextBlock _note;
    private readonly KrSpeedControl _control;
    /// <summary>
    /// The engine whose range the slider currently has. Picked reports it with each value, and Sync
    /// compares against it to decide whether to re-range the slider.
    /// </summary>
    private TtsEngineKind _engine;
    /// <summary>
    /// True only while Sync runs. The ValueChanged handler checks it, so values written by Sync are
    /// not passed on through Picked.
    /// </summary>
    private bool _syncing;

    /// <summary>
    /// Builds the popover for the given speed, engine and note; the slider's
    /// range is the engine's.
    /// </summary>
    public PlayerSpeedPopover(double multiplier, TtsEngineKind engine, string note)
    {
        _badgeHost = new ContentControl { Focusable = false, IsTabStop = false, VerticalAlignment = VerticalAlignment.Top };
        _controlHost = new ContentControl { Focusable = false, IsTabStop = false };

        // A title with the engine's badge, the control below, the note
        // beneath that.
        MinWidth = 320;
        _engine = engine;
        AutomationProperties.SetName(this, Loc.L("Reading speed"));

        var title = KrType.Text(Loc.L("Reading speed"), KrTextStyle.Title, KrColor.Ink);
        title.VerticalAlignment = VerticalAlignment.Top;
        _badgeHost.Content = new KrBadge(PlayerInfo.EngineLabel(engine), KrBadgeTone.Neutral);
        var header = KrLayout.Row(title, _badgeHost, stretch: 1);
        header.Margin = KrLayout.Below();
        Children.Add(header);
        Children.Add(_controlHost);

        // The note is always present and shows once there is text for it.
        // It announces itself as it appears or changes.
        _note = KrType.Text(string.Empty, KrTextStyle.Meta, KrColor.InkSecondary, wrap: true);
        _note.Margin = KrLayout.Above();
        _note.MaxWidth = 360; // wraps rather than widening the popover
        // The theme is read once here, so the note keeps whatever foreground it got at
        // construction.
        if (KrTheme.IsHighContrast)
        {
            _note.Foreground = SystemColors.WindowTextBrush;
        }
        AutomationProperties.SetLiveSetting(_note, AutomationLiveSetting.Polite);
        Children.Add(_note);

        var range = PlayerSpeed.Range(engine);
        _control = new KrSpeedControl(multiplier, range.Minimum, range.Maximum);
        // The handler is attached only after the control is built with the starting multiplier, so
        // the initial value is never reported as a pick.
        _control.ValueChanged += (_, value) =>
        {
            if (!_syncing)
            {
                Picked?.Invoke(value, _engine);
            }
        };
        _controlHost.Content = _control;

        SetNote(note);
    }

    /// <summary>
    /// The speed picked on the control, with the engine it was picked against.
    /// </summary>
    public event Action<double, TtsEngineKind>? Picked;

    /// <summary>The speed slider.</summary>
    public KrSpeedControl Control => _control;

    /// <summary>The engine the popover is currently shown for.</summary>
    public TtsEngineKind Engine => _engine;

    /// <summary>
    /// Re-seeds the popover for a player change under the handler guard: the
    /// change is an echo of what <see cref="Picked"/> reported, and must not
    /// be reported again. An engine change re-ranges the slider first.
    /// </summary>
    public void Sync(double multiplier, TtsEngineKind engine, string note)
    {
        _syncing = true;
        try
        {
            if (engine != _engine)
            {
                _engine = engine;
                _badgeHost.Content = new KrBadge(PlayerInfo.EngineLabel(engine), KrBadgeTone.Neutral);
                var range = PlayerSpeed.Range(engine);
                // The new range is set before the value, so the multiplier lands against the new
                // engine's bounds rather than the old engine's.
                _control.SetRange(range.Minimum, range.Maximum);
                _control.Value = multiplier;
            }
            else if (PlayerSpeed.ShouldSync(_control.Value, multiplier))
            {
                // With the engine unchanged, the slider is rewritten only when
                // PlayerSpeed.ShouldSync accepts the current and incoming values.
                _control.Value = multiplier;
            }

            SetNote(note);
        }
        finally
        {
            // Cleared in finally so that an exception inside Sync cannot leave the guard raised
            // and silence every later pick.
            _syncing = false;
        }
    }

    private void SetNote(string note)
    {
        // Skips only when the note is non-empty, visible, and its text matches ordinally. A null or
        // empty note always goes on to clear and collapse.
        if (!string.IsNullOrEmpty(note) && _note.Visibility == Visibility.Visible && string.Equals(_note.Text, note, StringComparison.Ordinal))
        {
            return;
        }

        _note.Text = note ?? string.Empty;
        // Null is stored as empty text. An empty or null note collapses, so it takes no room under
        // the slider.
        _note.Visibility = string.IsNullOrEmpty(note) ? Visibility.Collapsed : Visibility.Visible;

        // Only an appearance or a change is announced: an identical note
        // already showing is not read again.
        if (!string.IsNullOrEmpty(note))
        {
            KrAnnounce.LiveRegionChanged(_note);
        }
    }
}
