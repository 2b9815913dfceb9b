/*
 * Turns an audiobook player state into a position slider with chapter ticks and two clock labels,
 * and turns the user's moves of that slider into seek calls. The owner pushes state through
 * Update, which sets the range and value under the _refreshing flag so that OnValueChanged ignores
 * those changes. Keyboard steps and track clicks seek at once through OnValueChanged, while a
 * thumb drag only updates the times and commits a single seek when the drag completes. The text
 * read aloud is cached in _spoken and handed to the slider through its SpokenValue callback, and
 * the ticks are redrawn when the track resizes or the chapters or duration change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Library;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Settings;

namespace LorvoLix.App.UI;

/// <summary>
/// Audiobook playback position scrubber.
///
/// Chapter starts are marked beneath the track, and the elapsed and remaining times sit below it.
/// Its spoken value is the playback position in words.
/// </summary>
internal sealed class AudiobookScrubber : StackPanel
{
    private readonly KrSlider _slider;
    private readonly Canvas _ticks;
    private readonly TextBlock _elapsed;
    private readonly TextBlock _remaining;
    /// <summary>
    /// Receives the target position in the same units as the state's Duration and ChapterStarts.
    /// </summary>
    private readonly Action<double> _seek;
    /// <summary>
    /// The chapter starts and duration from the last Update, kept so the next state can be compared
    /// against them and so ticks and times can be drawn between updates.
    /// </summary>
    private IReadOnlyList<double> _starts = Array.Empty<double>();
    private double _duration;

    /// <summary>Set while <see cref="Update"/> refreshes the ranges.</summary>
    private bool _refreshing;
    /// <summary>
    /// True between the thumb's DragStarted and DragCompleted; while set, Update leaves the value
    /// alone and value changes issue no seek.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// Stays empty until the first Speak, which Update makes happen so the slider has something to
    /// announce before any user move.
    /// </summary>
    private string _spoken = string.Empty;

    public AudiobookScrubber(Action<double> seek)
    {
        _seek = seek;

        // The track runs under every glyph beside it, so it stays oriented with the rest of the
        // transport regardless of the reading direction around it.
        FlowDirection = FlowDirection.LeftToRight;

        // Starts on a range of 0 to 1 until Update sets the real maximum; small and large steps
        // both move the 15 seconds the skip buttons move.
        _slider = new KrSlider(Loc.L("Playback position"), 0, 1, 0)
        {
            SmallChange = AudiobookTransport.SkipSeconds,
            LargeChange = AudiobookTransport.SkipSeconds,
            SpokenValue = _ => _spoken,
        };
        _slider.ValueChanged += (_, e) => OnValueChanged(e.NewValue);
        // Passing true also receives drag events the slider has already marked handled, so the
        // flag is always set and cleared.
        _slider.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, _) => _dragging = true), true);
        // On release the spoken text is refreshed and the whole drag becomes one seek to the final
        // value; intermediate values only moved the times.
        _slider.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) =>
        {
            _dragging = false;
            Speak(_slider.Value);
            _seek(_slider.Value);
        }), true);

        // Refreshes the spoken text on focus so it matches wherever the thumb now stands.
        _slider.GotKeyboardFocus += (_, _) => Speak(_slider.Value);

        // The chapter ticks are drawn only; they take no input.
        _ticks = new Canvas { IsHitTestVisible = false, ClipToBounds = false };

        // Slider and tick canvas share one grid cell, so the canvas overlays the track at the same
        // size; DrawTicks reads that size, hence the redraw on resize.
        Grid track = new();
        track.Children.Add(_slider);
        track.Children.Add(_ticks);
        track.SizeChanged += (_, _) => DrawTicks();
        Children.Add(track);

        Brush frame = KrTheme.IsHighContrast ? SystemColors.WindowTextBrush : KrColors.Brush(KrColor.LabelTertiary);
        _elapsed = KrType.Text("00:00", tabular: true);
        _remaining = KrType.Text("00:00", tabular: true);
        _elapsed.Foreground = _remaining.Foreground = frame;
        _remaining.HorizontalAlignment = HorizontalAlignment.Right;

        LibraryDecor times = new() { Margin = KrLayout.Above(4) };
        times.Children.Add(_elapsed);
        times.Children.Add(_remaining);
        Children.Add(times);
    }

    public KrSlider Slider => _slider;

    /// <summary>Re-reads whether audio is loaded, and where playback stands.</summary>
    public void Update(AudiobookPlayerState state)
    {
        _refreshing = true;
        try
        {
            // Compared before the fields are overwritten: unchanged starts and duration give
            // false, so ordinary position updates skip the tick redraw.
            bool range = !_starts.SequenceEqual(state.ChapterStarts) || _duration != state.Duration;
            _starts = state.ChapterStarts;
            _duration = state.Duration;

            // The floor of 0.01 keeps a valid range when the duration is zero or negative; the
            // slider is disabled in that case just below.
            _slider.Maximum = Math.Max(state.Duration, 0.01);
            if (!_dragging)
            {
                // E.g. position 130 with a duration of 120 shows 120, and a negative position
                // shows 0; skipped while dragging so playback does not pull the thumb away from
                // the pointer.
                _slider.Value = Math.Clamp(state.Position, 0, _slider.Maximum);
            }
            _slider.IsEnabled = state.IsAvailable && state.Duration > 0;
            // Each Update refreshes the spoken text to the current position and duration, except
            // mid-drag once it is filled; Speak also runs on user moves and focus.
            if (!_dragging || string.IsNullOrEmpty(_spoken))
            {
                Speak(_slider.Value);
            }

            // While dragging, the times follow the thumb rather than the playback.
            if (!_dragging)
            {
                ShowTimes(_slider.Value);
            }
            if (range)
            {
                DrawTicks();
            }
        }
        finally
        {
            _refreshing = false;
        }
    }

    private void OnValueChanged(double value)
    {
        if (_refreshing)
        {
            return; // a change of ranges, not a move of the playhead
        }
        ShowTimes(value);
        if (_dragging)
        {
            return; // let go to commit
        }
        Speak(value);
        _seek(value);
    }

    private void ShowTimes(double position)
    {
        _elapsed.Text = AudiobookTransport.Clock(position);
        _remaining.Text = AudiobookTransport.Remaining(position, _duration);
    }

    private void Speak(double position)
    {
        _spoken = AudiobookTransport.SpokenPosition(position, _duration);
    }

    /// <summary>
    /// The first start is skipped and never gets a tick; with a track 20 wide or less there is no
    /// room left after the 10-unit inset on each side.
    /// </summary>
    private void DrawTicks()
    {
        _ticks.Children.Clear();
        double width = _ticks.ActualWidth;
        double height = _ticks.ActualHeight;
        if (width <= 20 || _duration <= 0)
        {
            return;
        }

        Brush mark = KrTheme.IsHighContrast ? SystemColors.WindowTextBrush : KrColors.Brush(KrColor.SeparatorNonOpaque);
        foreach (double start in _starts.Skip(1))
        {
            // Inset the way the slider thumb is, so a tick at either end never hangs outside
            // the control it belongs to.
            double x = 10 + (width - 20) * AudiobookTransport.Fraction(start, _duration);
            System.Windows.Shapes.Rectangle tick = new() { Width = 1.5, Height = 8, Fill = mark };
            Canvas.SetLeft(tick, x - 0.75);
            // Centres the 8-high tick vertically in the canvas.
            Canvas.SetTop(tick, (height - tick.Height) / 2);
            _ticks.Children.Add(tick);
        }
    }
}
