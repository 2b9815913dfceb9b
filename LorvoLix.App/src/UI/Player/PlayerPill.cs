/*
 * Builds a two-row floating reader surface in code: reading buttons, option chips and close on
 * top, and a progress line with an optional credit caption below. The buttons do no work
 * themselves; each click raises an event for the host, and a press on the bare surface raises
 * DragRequested so the host can move it. The host pushes state back through the Set methods, which
 * update glyphs, labels, enabled states and screen-reader values. PlayerProgressLine turns a
 * progress fraction and a preparing flag into a fill or a looping sweep, and reports the fraction
 * to screen readers as a read-only range.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Player;

namespace LorvoLix.App.UI.Player;

/// <summary>
/// The floating reader. It carries the reading buttons, the reading speed and the voice, the menu and the
/// close, with the reading progress and the credit along the bottom.
/// </summary>
public sealed class PlayerPill : Border
{
    private readonly Border _grip;
    private readonly KrButton _restart, _back, _play, _forward, _speed, _voice, _more, _close;
    private readonly TextBlock _speedText;
    private readonly KrWordBoundaryText _voiceName;
    private readonly PlayerProgressLine _progress;
    private readonly TextBlock _balance;

    /// <summary>
    /// These three flags are only written together, in SetState, and PlayPauseLabel and IsPlaying
    /// derive everything from them.
    /// </summary>
    private bool _isReading, _isPaused, _isPreparing;
    /// <summary>
    /// Holds the last multiplier passed to SetSpeed, so Speed can hand back exactly what was set
    /// rather than parsing the chip text.
    /// </summary>
    private double _multiplier = 1;

    /// <summary>The design's metrics, which the tests hold the pill to.</summary>
    public static class Metrics
    {
        /// <summary>The reading-speed chip never narrows below this.</summary>
        public const double SpeedChipMinWidth = 52;

        /// <summary>The voice name is cut off past this, so a long one cannot widen the pill.</summary>
        public const double VoiceNameMaxWidth = 120;

        /// <summary>The grip that moves the pill, in device-independent pixels.</summary>
        public const double GripWidth = 16;

        /// <summary>The rule between the buttons and the options.</summary>
        public const double DividerHeight = 20;

        /// <summary>The height of the reading-progress line.</summary>
        public const double ProgressHeight = 4;

        /// <summary>The size of an icon in the pill.</summary>
        public const double GlyphSize = 12;
    }

    public PlayerPill()
    {
        KrFloatingSurface.ApplySurface(this, 18, KrLayout.Edges(12, 8, 12, 10));
        // Forced left-to-right so the button order never mirrors in a right-to-left interface; the
        // voice name and credit set their own direction later.
        FlowDirection = FlowDirection.LeftToRight;
        AutomationProperties.SetName(this, Loc.L("Player"));

        // The grip that moves the pill: a transparent hit area holding the grip glyph.
        _grip = new Border { Width = 16, Background = Brushes.Transparent, Cursor = Cursors.SizeAll, ToolTip = Loc.L("Drag to move · Ctrl+scroll to resize"), Child = new KrGlyph("\uE76F", 12, InkFor(KrColor.Stroke1)) };

        _restart = Icon("\uE72C", Loc.L("Restart"), KrButtonSize.Small, () => Replay?.Invoke());
        _back = Icon("\uE892", Loc.L("Previous sentence"), KrButtonSize.Regular, () => SkipBackward?.Invoke());

        // Play / Pause. Built from KrButton so its disabled state, focus ring and pressed motion are the shared ones.
        _play = KrButton.Icon("\uE768", Loc.L("Read full screen"), KrButtonKind.Primary, KrButtonSize.Large);
        _play.Click += (_, _) => PlayPause?.Invoke();

        _forward = Icon("\uE893", Loc.L("Next sentence"), KrButtonSize.Regular, () => SkipForward?.Invoke());

        _speedText = KrType.Text(string.Empty, KrTextStyle.Small, KrColor.Ink2);
        _speedText.FontWeight = FontWeights.SemiBold; KrType.Tabular(_speedText);
        // Removing the local foreground lets the text inherit its colour from the button it sits
        // in, instead of keeping the fixed Ink2 colour.
        _speedText.ClearValue(TextBlock.ForegroundProperty);
        _speed = KrButton.WithContent(_speedText, Loc.L("Reading speed"), KrButtonKind.Secondary, KrButtonSize.Small);
        _speed.MinWidth = Metrics.SpeedChipMinWidth;
        _speed.ToolTip = Loc.L("Reading speed");
        _speed.Click += (_, _) => ChipInvoked?.Invoke(PlayerChip.Speed);

        _voiceName = new KrWordBoundaryText(string.Empty, KrTextStyle.Small, maxLines: 1, ink: KrColor.Ink2)
        {
            MaxWidth = Metrics.VoiceNameMaxWidth,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = KrLayout.Pad(4, 0)
        };
        // Same as the speed text: the voice name drops its own foreground and inherits the
        // button's.
        _voiceName.TextBlock.ClearValue(TextBlock.ForegroundProperty);

        var voiceContent = new StackPanel { Orientation = Orientation.Horizontal };
        voiceContent.Children.Add(new KrGlyph("\uE767", Metrics.GlyphSize));
        voiceContent.Children.Add(_voiceName);
        voiceContent.Children.Add(new KrGlyph("\uE70D", 10));
        _voice = KrButton.WithContent(voiceContent, Loc.L("Reading voice"), KrButtonKind.Secondary, KrButtonSize.Small);
        _voice.ToolTip = Loc.L("Choose a voice");
        AutomationProperties.SetHelpText(_voice, Loc.L("Choose a voice"));
        _voice.Click += (_, _) => ChipInvoked?.Invoke(PlayerChip.Voice);

        _more = Icon("\uE712", Loc.L("More options"), KrButtonSize.Small, () => ChipInvoked?.Invoke(PlayerChip.More));
        _close = Icon("\uE711", Loc.L("Stop and close"), KrButtonSize.Small, () => Close?.Invoke());

        _progress = new PlayerProgressLine(Metrics.ProgressHeight) { VerticalAlignment = VerticalAlignment.Center };
        _balance = KrType.Text(string.Empty, KrTextStyle.Caption, KrColor.Ink3);
        KrType.Tabular(_balance);
        _balance.Visibility = Visibility.Collapsed;
        _balance.Margin = KrLayout.Before(8);
        _balance.VerticalAlignment = VerticalAlignment.Center;
        _balance.IsHitTestVisible = false;
        if (KrTheme.IsHighContrast) _balance.Foreground = SystemColors.WindowTextBrush;

        // Compose runs only after every element field is built, because it places those fields
        // into the layout.
        Child = Compose();

        // A press on the surface that isn't a control moves the pill. The host does the moving.
        MouseLeftButtonDown += (_, e) => DragRequested?.Invoke(this, e);

        // Puts the pill in its idle state, so the play button shows its read label and the
        // restart, back and forward buttons start disabled; SetSpeed(1) fills the speed chip text
        // and its spoken value, which the field default alone leaves empty.
        SetState(false, false, false);
        SetSpeed(1);
    }

    /// <summary>Play, pause, and resume.</summary>
    public event Action? PlayPause;

    public event Action? SkipBackward, SkipForward, Replay, Close;
    public event Action<PlayerChip>? ChipInvoked;
    public event EventHandler<MouseButtonEventArgs>? DragRequested;

    /// <summary>The Play/Pause button.</summary>
    public KrButton PlayPauseButton => _play;

    /// <summary>Where a chip opens its panel.</summary>
    public FrameworkElement ChipElement(PlayerChip chip) => chip switch
    {
        PlayerChip.Speed => _speed,
        PlayerChip.Voice => _voice,
        _ => _more
    };

    // ---- Composition ---------------------------------------------------------

    /// <summary>The pill is two rows — the buttons, the options and the close, with the progress line and the
    /// credit along the bottom.</summary>
    private Grid Compose()
    {
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        buttons.Children.Add(_grip);
        var transport = new StackPanel { Orientation = Orientation.Horizontal, Margin = KrLayout.Before(4) };
        // The four reading buttons share an inner panel, so its leading margin separates them from
        // the grip as one group.
        foreach (var button in new[] { _restart, _back, _play, _forward })
        {
            button.Margin = KrLayout.Pad(1, 0);
            transport.Children.Add(button);
        }
        buttons.Children.Add(transport);
        buttons.Children.Add(Divider());
        foreach (var button in new[] { _speed, _voice })
        {
            button.Margin = KrLayout.Pad(2, 0);
            buttons.Children.Add(button);
        }
        _more.Margin = KrLayout.Before(4);
        _close.Margin = KrLayout.Before(2);
        buttons.Children.Add(_more);
        buttons.Children.Add(_close);

        var status = new DockPanel { LastChildFill = true, Margin = KrLayout.Edges(20, 8, 4, 0), IsHitTestVisible = false };
        // The credit is docked right and added before the progress line, so with LastChildFill the
        // progress line takes whatever width the credit leaves.
        DockPanel.SetDock(_balance, Dock.Right);
        status.Children.Add(_balance);
        status.Children.Add(_progress);

        var outer = new Grid();
        outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(status, 1);
        // The button row has no row set, so it stays in row 0 above the status row.
        outer.Children.Add(buttons);
        outer.Children.Add(status);
        return outer;
    }

    /// <summary>The rule between the reading buttons and the options.</summary>
    private static Border Divider()
    {
        var rule = new Border { Width = 1, Height = Metrics.DividerHeight, Margin = KrLayout.Pad(8, 0) };
        // In high contrast the rule uses the system window text colour, so it stays visible
        // against the system background.
        rule.Background = KrTheme.IsHighContrast ? SystemColors.WindowTextBrush : KrColors.Brush(KrColor.Stroke2);
        rule.IsHitTestVisible = false;
        rule.VerticalAlignment = VerticalAlignment.Center;
        return rule;
    }

    /// <summary>A pill's own button, which runs its command when clicked.</summary>
    private static KrButton Icon(string glyph, string name, KrButtonSize size, Action click)
    {
        // Every pill-built icon uses the Subtle kind; only play is built separately, as Primary.
        var button = KrButton.Icon(glyph, name, KrButtonKind.Subtle, size);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>A pill icon's ink, or the window text colour in the high-contrast theme.</summary>
    private static Brush InkFor(KrColor token) => KrTheme.IsHighContrast ? SystemColors.WindowTextBrush : KrColors.Brush(token);

    /// <summary>The pill's name in the tree, over its buttons.</summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new KrGroupPeer(this);

    // ---- State ---------------------------------------------------------------

    /// <summary>Whether the engine is speaking.</summary>
    public bool IsPlaying => _isReading && !_isPaused;

    /// <summary>The label the Play/Pause button speaks and shows as its tooltip.</summary>
    public string PlayPauseLabel => _isPreparing ? Loc.L("Preparing the read…")
        : IsPlaying ? Loc.L("Pause")
        : _isReading ? Loc.L("Resume")
        : Loc.L("Read full screen");

    /// <summary>Whether the engine is reading, paused, and whether a voice is being prepared.</summary>
    public void SetState(bool isReading, bool isPaused, bool isPreparing)
    {
        _isReading = isReading;
        _isPaused = isPaused;
        _isPreparing = isPreparing;
        // The glyph switches only on IsPlaying, so a paused read shows the same glyph as an idle
        // one while the label tells them apart.
        _play.SetGlyph(IsPlaying ? "\uE769" : "\uE768");
        var label = PlayPauseLabel;
        _play.ToolTip = label;
        AutomationProperties.SetName(_play, label);
        // Play is disabled while a voice is being prepared, so a second start cannot be requested
        // during preparation.
        _play.IsEnabled = !isPreparing;
        // Restart, back and forward need an active read that is not preparing; a paused read still
        // allows them.
        var canMove = isReading && !isPreparing;
        _restart.IsEnabled = canMove; _back.IsEnabled = canMove; _forward.IsEnabled = canMove;
        // Passes the line's own current progress back in, so only the preparing flag changes and
        // the fill is kept.
        _progress.Set(_progress.Progress, isPreparing);
    }

    /// <summary>Progress through the book, from 0 to 1. Nothing before the first read.</summary>
    public void SetProgress(double? fraction) => _progress.Set(fraction, _isPreparing);

    /// <summary>The multiplier lives here too, so the pill reads back what it set.</summary>
    public void SetSpeed(double multiplier)
    {
        _multiplier = multiplier;
        // The visible text and the spoken value are both derived from the same multiplier, so the
        // chip and screen readers never disagree.
        _speedText.Text = SpeedText.Multiplier(multiplier);
        _speed.AutomationValue = SpeedText.Spoken(multiplier);
    }

    /// <summary>The reading speed, for restoring it.</summary>
    public double Speed => _multiplier;

    /// <summary>The voice's name on its chip, or nothing when there is no voice.</summary>
    public void SetVoiceName(string? name)
    {
        var any = !string.IsNullOrWhiteSpace(name);
        // A null, empty or whitespace name hides the whole voice chip; the early return leaves the
        // old name in place but hidden.
        _voice.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        if (!any) return;
        _voiceName.Text = name!;
        // The chip text's direction follows the name's own first characters, independent of the
        // pill's forced left-to-right layout.
        _voiceName.FlowDirection = PlayerText.StartsRightToLeft(name!) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        _voice.AutomationValue = name!;
        _voice.ToolTip = $"{Loc.L("Choose a voice")}: {name}";
    }

    /// <summary>
    /// The reading credit across the bottom of the pill. Blank means nothing to show; the rest of the pill is unchanged.
    /// </summary>
    public void SetBalance(string? text)
    {
        var any = !string.IsNullOrWhiteSpace(text);
        // Whitespace text is still written but the caption is collapsed, so Balance reports null
        // for it.
        _balance.Text = text ?? string.Empty;
        _balance.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        // Unlike the voice name, the credit follows the interface direction rather than its own
        // text.
        _balance.FlowDirection = InterfaceDirection.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // The spoken name joins a fixed label with the text, so screen readers hear what the
        // number is; blank clears the name.
        AutomationProperties.SetName(_balance, any ? $"{Loc.L("Reading credit left")}, {text}" : string.Empty);
        _balance.ToolTip = any ? Loc.L("Reading credit left") : null;
    }

    /// <summary>The credit currently shown, for the tests.</summary>
    public string? Balance => _balance.Visibility == Visibility.Visible ? _balance.Text : null;

    /// <summary>Lights the reading-speed chip.</summary>
    public void SetSpeedLit(bool lit) => _speed.IsLit = lit;

    /// <summary>A pill in each state it can be in, for the catalogue and a test to see.</summary>
    public static PlayerPill Preview(bool isReading = true, bool isPaused = false, bool isPreparing = false,
        double? progress = 0.4, double speed = 1.2, string? voiceName = "Carmit", string? balance = null, bool speedLit = false)
    {
        // Each setter runs on a fresh pill in the same order a host would use, with state first so
        // progress is laid out with the right preparing flag.
        var pill = new PlayerPill();
        pill.SetState(isReading, isPaused, isPreparing);
        pill.SetProgress(progress);
        pill.SetSpeed(speed);
        pill.SetVoiceName(voiceName);
        pill.SetBalance(balance);
        pill.SetSpeedLit(speedLit);
        return pill;
    }
}

/// <summary>A line of reading progress, with a sweep while a voice is being prepared.</summary>
public sealed class PlayerProgressLine : Grid
{
    private readonly Border _track;
    private readonly Border _fill;
    private readonly Border _sweep;
    private readonly TranslateTransform _sweepOffset = new();

    public PlayerProgressLine(double height)
    {
        Height = height;
        // With the pill's height of 4 the line never narrows below 32 pixels.
        MinWidth = height * 8;
        IsHitTestVisible = false;
        // Clipping hides the sweep as it enters past the left edge and leaves past the right.
        ClipToBounds = true;
        var corner = KrLayout.Pill(height);
        _track = new Border { CornerRadius = corner };
        _fill = new Border { CornerRadius = corner, HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
        _sweep = new Border { CornerRadius = corner, HorizontalAlignment = HorizontalAlignment.Left, RenderTransform = _sweepOffset, Visibility = Visibility.Collapsed };
        // Added in this order so the fill draws over the track and the sweep over both.
        Children.Add(_track);
        Children.Add(_fill);
        Children.Add(_sweep);
        AutomationProperties.SetName(this, Loc.L("Reading progress"));
        // Fill and sweep widths are fractions of ActualWidth, so every resize lays them out again.
        SizeChanged += (_, _) => Layout();
        // The sweep repeats forever, so it is stopped when the line leaves the tree.
        Unloaded += (_, _) => StopSweep();
        Paint();
    }

    /// <summary>The reading progress, from 0 to 1, or nothing before the first read.</summary>
    public double? Progress { get; private set; }

    public bool IsPreparing { get; private set; }

    public void Set(double? progress, bool isPreparing)
    {
        // Compared before IsPreparing is overwritten; only a change of the flag repaints, since
        // Paint's brushes depend on it.
        var paintChanged = isPreparing != IsPreparing;
        // Out-of-range values are clamped, for example 1.5 becomes 1 and -0.2 becomes 0; null
        // stays null.
        Progress = progress is { } value ? Math.Clamp(value, 0, 1) : null;
        IsPreparing = isPreparing;
        AutomationProperties.SetItemStatus(this, isPreparing ? Loc.L("Preparing…") : string.Empty);
        if (paintChanged) Paint();
        Layout();
    }

    public void Paint()
    {
        var highContrast = KrTheme.IsHighContrast;
        _track.Background = highContrast ? Brushes.Transparent : KrColors.Tint(KrColor.Ink2, 0.12);
        _track.BorderBrush = highContrast ? SystemColors.WindowTextBrush : Brushes.Transparent;
        _track.BorderThickness = new Thickness(highContrast ? 1 : 0);
        _fill.Background = highContrast ? SystemColors.HighlightBrush : KrColors.Brush(KrColor.Accent);
        // The sweep is stronger when it moves and fainter when animations are off, since it then
        // fills the whole track.
        _sweep.Background = highContrast ? SystemColors.HighlightBrush
            : KrMotion.AnimationsEnabled ? KrColors.Tint(KrColor.Accent, 0.8) : KrColors.Tint(KrColor.Accent, 0.35);
    }

    private void Layout()
    {
        var width = ActualWidth;
        // Before the first measure there is no width to scale by; the SizeChanged handler lays out
        // again once there is.
        if (width <= 0) return;
        if (IsPreparing)
        {
            _fill.Width = 0;
            _sweep.Visibility = Visibility.Visible;
            // Animated, the sweep is a band 30% wide that travels across; otherwise it stands
            // still across the full width.
            if (KrMotion.AnimationsEnabled) { _sweep.Width = width * 0.3; StartSweep(width); }
            else { StopSweep(); _sweep.Width = width; }
            return;
        }
        StopSweep();
        _sweep.Visibility = Visibility.Collapsed;
        // A fraction below a round cap's width is raised to the line height: with height 4 and
        // width 200, progress 0.01 gives 2 and is shown as 4, and even 0 shows 4; null gives 0.
        var target = Progress is { } progress ? Math.Max(Height, width * progress) : 0;
        // Only grows or shrinks an already visible fill; a first fill or an emptying fill is set
        // at once.
        if (KrMotion.AnimationsEnabled && _fill.ActualWidth > 0 && target > 0)
            KrMotion.Animate(_fill, WidthProperty, target, KrMotionCurve.Move);
        else { _fill.BeginAnimation(WidthProperty, null); _fill.Width = target; }
    }

    private void StartSweep(double width)
    {
        // The band starts fully off the left edge and ends fully off the right: at width 200 it is
        // 60 wide and moves from -60 to 200 every 1.6 seconds.
        var animation = new System.Windows.Media.Animation.DoubleAnimation(-(width * 0.3), width, new Duration(TimeSpan.FromSeconds(1.6)))
        {
            RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
        };
        _sweepOffset.BeginAnimation(TranslateTransform.XProperty, animation);
    }

    private void StopSweep() => _sweepOffset.BeginAnimation(TranslateTransform.XProperty, null);

    protected override AutomationPeer OnCreateAutomationPeer() => new ProgressPeer(this);

    private sealed class ProgressPeer(PlayerProgressLine owner) : FrameworkElementAutomationPeer(owner), IRangeValueProvider
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.ProgressBar;
        protected override string GetClassNameCore() => nameof(PlayerProgressLine);
        protected override bool IsControlElementCore() => true;
        protected override bool IsContentElementCore() => true;
        /// <summary>
        /// No children, so the track, fill and sweep borders stay hidden from the tree and the line
        /// reads as a single progress bar.
        /// </summary>
        protected override List<AutomationPeer>? GetChildrenCore() => null;
        public override object? GetPattern(PatternInterface patternInterface) => patternInterface == PatternInterface.RangeValue ? this : base.GetPattern(patternInterface);
        /// <summary>
        /// Reports a whole percentage, for example 0.437 becomes 44; before the first read the
        /// value is 0.
        /// </summary>
        public double Value => Math.Round((owner.Progress ?? 0) * 100);
        public bool IsReadOnly => true; public double Maximum => 100; public double Minimum => 0; public double LargeChange => 10; public double SmallChange => 1;
        public void SetValue(double value) => throw new InvalidOperationException("The reading position is read-only.");
    }
}
