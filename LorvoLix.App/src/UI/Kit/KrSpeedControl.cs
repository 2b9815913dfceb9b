/*
 * Builds a playback-speed picker from a slower/faster button pair around a live value text, a row
 * of preset chips and an optional time-left caption. Every change to the speed, whether from a
 * button, a chip, the Value setter or SetRange, is clamped into the current range and ends in
 * Sync. Sync rewrites the text and accessible name, enables each step button and checks the
 * matching chip. Only user picks through Set raise ValueChanged and announce the new value;
 * programmatic changes stay silent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;

namespace LorvoLix.App.UI.Kit;

/// <summary>
/// The single, shared speed grammar: a stepper with a live value, plus named preset chips — one
/// control wherever playback speed can be chosen.
/// </summary>
public class KrSpeedControl : StackPanel
{
    /// <summary>
    /// Counts constructed instances across the process, so each control gets its own radio group
    /// name and chips in two controls never uncheck each other.
    /// </summary>
    private static int _instances;
    private readonly KrGroupPanel _presets;

    private double _minimum;
    private double _maximum;
    private readonly double _step;
    private double _current;
    private readonly TextBlock _value;
    private readonly KrButton _slower;
    private readonly KrButton _faster;
    private readonly TextBlock? _timeLeft;
    private readonly List<(double Value, KrChip Chip)> _chips = [];
    private bool _syncing;

    public KrSpeedControl(
        double value = 1.0,
        double minimum = 0.5,
        double maximum = 3.0,
        double step = 0.1,
        IEnumerable<double>? presets = null,
        TimeSpan? timeRemaining = null)
    {
        // Reversed bounds are swapped rather than rejected: minimum 3 and maximum 0.5 give the
        // range 0.5 to 3.
        _minimum = Math.Min(minimum, maximum);
        _maximum = Math.Max(minimum, maximum);
        _step = step > 0 ? step : 0.1;
        _current = Math.Clamp(value, _minimum, _maximum);
        HorizontalAlignment = HorizontalAlignment.Center;

        _slower = KrButton.Icon("\uE738", Loc.L("Slower"));
        _faster = KrButton.Icon("\uE710", Loc.L("Faster"));
        _slower.MinWidth = _faster.MinWidth = 48;
        // The step buttons move by one _step either way; SpeedSteps.Adjust receives the bounds,
        // and Set clamps its result again.
        _slower.Click += (_, _) => Set(SpeedSteps.Adjust(_current, -_step, _step, _minimum, _maximum));
        _faster.Click += (_, _) => Set(SpeedSteps.Adjust(_current, _step, _step, _minimum, _maximum));

        _value = KrType.Text(string.Empty, KrTextStyle.KeyValue);
        KrType.Tabular(_value);
        _value.TextAlignment = TextAlignment.Center;
        _value.MinWidth = 96;
        _value.VerticalAlignment = VerticalAlignment.Center;
        _value.Margin = KrLayout.Pad(16, 0);
        AutomationProperties.SetLiveSetting(_value, AutomationLiveSetting.Polite);

        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        row.Children.Add(_slower);
        row.Children.Add(_value);
        row.Children.Add(_faster);
        Children.Add(row);

        _presets = new KrGroupPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = KrLayout.Above(12) };
        AutomationProperties.SetName(_presets, Loc.L("Speed presets"));
        // Interlocked keeps the group names distinct even when controls are built on different
        // threads.
        var group = "kr-speed-" + Interlocked.Increment(ref _instances);
        foreach (var preset in SpeedSteps.PresetsWithin(presets ?? SpeedSteps.DefaultPresets, double.MinValue, double.MaxValue))
        {
            var chip = new KrChip(SpeedText.Multiplier(preset), group, SpeedText.Spoken(preset))
            {
                Margin = KrLayout.Pad(4, 0),
            };
            var chosen = preset;
            chip.Checked += (_, _) =>
            {
                // Ignores the Checked events that Sync itself causes when it re-checks chips, so
                // they never loop back into Set.
                if (!_syncing)
                    Set(chosen);
            };
            _chips.Add((preset, chip));
            _presets.Children.Add(chip);
        }
        if (_chips.Count > 0)
            Children.Add(_presets);

        ShowPresetsWithinRange();

        if (timeRemaining is TimeSpan remaining)
        {
            _timeLeft = KrType.Text(SpeedText.TimeLeft(remaining), KrTextStyle.Caption, KrColor.TextSecondary, tabular: true);
            _timeLeft.HorizontalAlignment = HorizontalAlignment.Center;
            _timeLeft.TextAlignment = TextAlignment.Center;
            _timeLeft.Margin = KrLayout.Above(12);
            if (KrTheme.IsHighContrast)
                _timeLeft.Foreground = SystemColors.WindowTextBrush;
            Children.Add(_timeLeft);
        }

        // Fills in the value text, button states and chip checks before first display, without an
        // announcement.
        Sync(announce: false);
    }

    /// <summary>Raised when the user picks a speed (steps or chips).</summary>
    public event EventHandler<double>? ValueChanged;

    public double Value
    {
        get => _current;
        // Programmatic set: clamps silently, raises no ValueChanged and announces nothing.
        set { _current = Math.Clamp(value, _minimum, _maximum); Sync(announce: false); }
    }

    /// <summary>Re-limits the stepper and chips.</summary>
    public void SetRange(double minimum, double maximum)
    {
        _minimum = Math.Min(minimum, maximum);
        _maximum = Math.Max(minimum, maximum);
        // Narrowing the range may move the current speed onto a new bound, and that happens
        // without ValueChanged.
        _current = Math.Clamp(_current, _minimum, _maximum);
        var hiddenChipHadFocus = ShowPresetsWithinRange();
        // Sync runs before focus recovery so that KeepFocusInside sees the step buttons enabled or
        // disabled for the new range.
        Sync(announce: false);
        // A chip hidden while it was focused strands keyboard focus inside a collapsed control.
        if (hiddenChipHadFocus)
            KeepFocusInside();
    }

    public double Minimum => _minimum;

    public double Maximum => _maximum;

    /// <summary>The current speed as written.</summary>
    public string DisplayedValue => _value.Text;

    /// <summary>An estimated time remaining, shown when the control was built with one.</summary>
    public void SetTimeRemaining(TimeSpan remaining)
    {
        // Does nothing when the control was built without a caption.
        if (_timeLeft is not null)
            _timeLeft.Text = SpeedText.TimeLeft(remaining);
    }

    /// <summary>Shows the chips inside the current range, hides the rest.</summary>
    private bool ShowPresetsWithinRange()
    {
        var hiddenChipHadFocus = false;
        var shown = SpeedSteps.PresetsWithin(_chips.Select(c => c.Value), _minimum, _maximum);
        foreach (var (chipValue, chip) in _chips)
        {
            var visible = shown.Contains(chipValue);
            // Records whether a chip about to collapse held keyboard focus, so SetRange can move
            // focus back into the control.
            hiddenChipHadFocus |= !visible && chip.IsKeyboardFocusWithin;
            chip.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }
        _presets.Visibility = shown.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        return hiddenChipHadFocus;
    }

    private void KeepFocusInside()
    {
        // Prefers the slower button, then the faster one, then the first visible chip; if none
        // qualifies, focus stays where it was.
        UIElement? next = _slower.IsEnabled ? _slower
            : _faster.IsEnabled ? _faster
            : _chips.Select(c => c.Chip).FirstOrDefault(chip => chip.Visibility == Visibility.Visible);
        next?.Focus();
    }

    private void Set(double value)
    {
        var clamped = Math.Clamp(value, _minimum, _maximum);
        // Values within 1e-9 count as unchanged, for example clicking the chip for the current
        // speed again: Sync still re-checks the chips, but no event fires and nothing is
        // announced.
        if (Math.Abs(clamped - _current) < 1e-9)
        {
            Sync(announce: false);
            return;
        }
        // The state updates and is announced before handlers run, so a ValueChanged handler
        // reading Value or DisplayedValue sees the new speed.
        _current = clamped;
        Sync(announce: true);
        ValueChanged?.Invoke(this, _current);
    }

    private void Sync(bool announce)
    {
        _value.Text = SpeedText.Multiplier(_current);
        _value.Foreground = KrTheme.IsHighContrast ? SystemColors.WindowTextBrush : KrColors.Brush(KrColor.Accent);
        AutomationProperties.SetName(_value, Loc.L("Speed") + ", " + SpeedText.Spoken(_current));

        _slower.IsEnabled = SpeedSteps.CanSlowDown(_current, _minimum, _step);
        _faster.IsEnabled = SpeedSteps.CanSpeedUp(_current, _maximum, _step);

        _syncing = true;
        try
        {
            foreach (var (value, chip) in _chips)
                chip.IsChecked = SpeedSteps.IsSelected(_current, value, _step);
        }
        finally
        {
            // Clears the flag even if a chip's Checked handler throws, so later user picks still
            // reach Set.
            _syncing = false;
        }

        // Screen readers hear the new speed because it is a live region.
        if (announce)
            KrAnnounce.LiveRegionChanged(_value);
    }
}
