/*
 * Plays one converted audiobook in a small window of its own: the cover and title, the chapter
 * the playhead is in, the position scrubber, and a row of transport buttons (previous chapter,
 * back, play or pause, forward, next chapter). Playback runs through WPF's MediaPlayer,
 * starting at the position the library remembered. A timer moves the scrubber while playing, and
 * the position is handed back through OnPositionChanged when playback pauses, seeks, ends or the
 * window closes, and every few seconds while it plays, so a crash loses little of the place.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;

namespace LorvoLix.App.UI;

/// <summary>The audiobook player: one window for each book being listened to.</summary>
internal sealed class AudiobookPlayerWindow : Window
{
    /// <summary>While playing, the place is handed back this often.</summary>
    private static readonly TimeSpan SaveEvery = TimeSpan.FromSeconds(10);

    private readonly MediaPlayer _player = new();
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly AudiobookScrubber _scrubber;
    private readonly AudiobookTransportButton _play;
    private readonly TextBlock _chapter;
    private readonly TextBlock _status;
    private readonly IReadOnlyList<double> _chapterStarts;
    private readonly double _startPosition;
    private bool _available;
    private bool _playing;
    private DateTime _lastSaved = DateTime.UtcNow;
    /// <summary>The last place handed back, so an unchanged one is not reported again.</summary>
    private double? _savedPosition;

    /// <summary>Receives the place reached, in seconds.</summary>
    public Action<double>? OnPositionChanged { get; init; }

    public AudiobookPlayerWindow(string title, ImageSource cover, string mediaPath, double startPosition)
    {
        _startPosition = Math.Max(0, startPosition);
        _chapterStarts = AudiobookChapters.Read(mediaPath).Select(c => c.StartSeconds).ToArray();

        Title = title;
        Width = 380;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.CanMinimize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = true;
        Background = KrColors.Brush(KrColor.Surface);
        FlowDirection = InterfaceDirection.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        var body = new StackPanel { Margin = KrLayout.All(24) };
        body.Children.Add(new Border
        {
            Child = new Image { Source = cover, Stretch = Stretch.Uniform },
            Height = 220,
            HorizontalAlignment = HorizontalAlignment.Center,
            CornerRadius = KrLayout.Round(6),
            ClipToBounds = true,
        });
        var heading = KrType.Text(title, KrTextStyle.BodyStrong);
        heading.TextAlignment = TextAlignment.Center;
        heading.Margin = KrLayout.Above(16);
        body.Children.Add(heading);
        _chapter = KrType.Text(string.Empty, KrTextStyle.Footnote, KrColor.LabelSecondary);
        _chapter.TextAlignment = TextAlignment.Center;
        body.Children.Add(_chapter);

        _scrubber = new AudiobookScrubber(Seek) { Margin = KrLayout.Above(16) };
        body.Children.Add(_scrubber);
        _status = KrType.Text(string.Empty, KrTextStyle.Footnote, KrColor.LabelSecondary);
        _status.TextAlignment = TextAlignment.Center;
        _status.Visibility = Visibility.Collapsed;
        body.Children.Add(_status);

        var skip = ((int)AudiobookTransport.SkipSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture);
        var previous = new AudiobookTransportButton(AudiobookTransportButton.Kind.Small, "\uE892", Loc.L("Previous chapter"), mirrored: InterfaceDirection.IsRightToLeft);
        var back = new AudiobookTransportButton(AudiobookTransportButton.Kind.Medium, "\uE7A7", Loc.L("Back {0} seconds", skip), caption: skip);
        _play = new AudiobookTransportButton(AudiobookTransportButton.Kind.Play, "\uE768", Loc.L("Play audiobook"));
        var forward = new AudiobookTransportButton(AudiobookTransportButton.Kind.Medium, "\uE7A6", Loc.L("Forward {0} seconds", skip), caption: skip);
        var next = new AudiobookTransportButton(AudiobookTransportButton.Kind.Small, "\uE893", Loc.L("Next chapter"), mirrored: InterfaceDirection.IsRightToLeft);
        previous.Click += (_, _) => Seek(AudiobookTransport.PreviousChapterStart(_chapterStarts, Position));
        back.Click += (_, _) => Seek(Position - AudiobookTransport.SkipSeconds);
        _play.Click += (_, _) => TogglePlay();
        forward.Click += (_, _) => Seek(Position + AudiobookTransport.SkipSeconds);
        next.Click += (_, _) =>
        {
            if (AudiobookTransport.NextChapterStart(_chapterStarts, Position) is { } start) Seek(start);
        };
        // Chapter buttons mean nothing in a book without chapters.
        if (_chapterStarts.Count < 2) previous.Visibility = next.Visibility = Visibility.Collapsed;

        var transport = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = KrLayout.Above(12),
        };
        foreach (var button in new[] { previous, back, _play, forward, next })
        {
            button.Margin = new Thickness(4, 0, 4, 0);
            button.VerticalAlignment = VerticalAlignment.Center;
            transport.Children.Add(button);
        }
        body.Children.Add(transport);
        Content = body;
        AutomationProperties.SetName(this, title);

        _player.MediaOpened += (_, _) => OnOpened();
        _player.MediaFailed += (_, e) => OnFailed(e.ErrorException);
        _player.MediaEnded += (_, _) =>
        {
            SetPlaying(false);
            Report(Duration);
        };
        _tick.Tick += (_, _) => Refresh();
        PreviewKeyDown += OnKey;
        Closed += (_, _) =>
        {
            FlushPosition();
            _tick.Stop();
            _player.Close();
        };
        Refresh();
        _player.Open(new Uri(Path.GetFullPath(mediaPath)));
    }

    /// <summary>Shows the window, or brings it forward when it is already open.</summary>
    public void Present()
    {
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>Hands back the place reached now, as when the program is about to quit.</summary>
    public void FlushPosition()
    {
        if (_available) Report(Position);
    }

    private double Position => _player.Position.TotalSeconds;

    private double Duration => _player.NaturalDuration.HasTimeSpan ? _player.NaturalDuration.TimeSpan.TotalSeconds : 0;

    private void OnOpened()
    {
        _available = true;
        // A remembered place at or past the end starts the book again.
        _player.Position = TimeSpan.FromSeconds(_startPosition < Duration ? _startPosition : 0);
        SetPlaying(true);
    }

    private void OnFailed(Exception? error)
    {
        Diagnostics.Log("[library] an audiobook could not be played: " + error?.Message);
        _available = false;
        SetPlaying(false);
        _status.Text = Loc.L("Couldn't open this audiobook.");
        _status.Visibility = Visibility.Visible;
        _play.IsEnabled = false;
        Refresh();
    }

    private void TogglePlay()
    {
        if (!_available) return;
        // Play at the very end starts the book over.
        if (!_playing && Position >= Duration - 0.5) _player.Position = TimeSpan.Zero;
        SetPlaying(!_playing);
        if (!_playing) Report(Position);
    }

    private void SetPlaying(bool playing)
    {
        _playing = playing && _available;
        if (_playing)
        {
            _player.Play();
            _tick.Start();
        }
        else
        {
            _player.Pause();
            _tick.Stop();
        }
        _play.SetGlyph(_playing ? "\uE769" : "\uE768");
        _play.SetName(_playing ? Loc.L("Pause audiobook") : Loc.L("Play audiobook"));
        Refresh();
    }

    private void Seek(double seconds)
    {
        if (!_available) return;
        var target = Math.Clamp(seconds, 0, Duration);
        _player.Position = TimeSpan.FromSeconds(target);
        Refresh(target);
        Report(target);
    }

    /// <summary>Brings the scrubber and the chapter line up to where playback stands.</summary>
    private void Refresh(double? at = null)
    {
        var position = at ?? Position;
        _scrubber.Update(new AudiobookPlayerState(_available, Duration, position, _chapterStarts));
        _chapter.Text = _chapterStarts.Count > 1
            ? Loc.L("Chapter {0} of {1}", AudiobookTransport.ChapterAt(_chapterStarts, position) + 1, _chapterStarts.Count)
            : string.Empty;
        if (_playing && DateTime.UtcNow - _lastSaved >= SaveEvery) Report(position);
    }

    private void Report(double position)
    {
        _lastSaved = DateTime.UtcNow;
        if (_savedPosition == position) return;
        _savedPosition = position;
        OnPositionChanged?.Invoke(position);
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        // The slider handles its own arrows; elsewhere they skip, with the reading direction.
        if (e.OriginalSource is Slider || Keyboard.Modifiers != ModifierKeys.None) return;
        var rtl = FlowDirection == FlowDirection.RightToLeft;
        switch (e.Key)
        {
            case Key.Space:
                TogglePlay();
                break;
            case Key.Left:
                Seek(Position + (rtl ? 1 : -1) * AudiobookTransport.SkipSeconds);
                break;
            case Key.Right:
                Seek(Position + (rtl ? -1 : 1) * AudiobookTransport.SkipSeconds);
                break;
            default:
                return;
        }
        e.Handled = true;
    }
}
