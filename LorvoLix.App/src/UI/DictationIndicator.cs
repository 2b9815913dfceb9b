/*
 * Shows a floating toast for each dictation phase, then dismisses it on demand or after a short
 * linger. Show is the entry point: it cancels any pending dismissal and records the phase. It then
 * rebuilds the whole content through Build, Describe, DiscBrush and Symbol, and presents it in one
 * reused toast host. While the phase is Listening, Build keeps the ring and its fill in fields, so
 * SetLevel can rescale them through ApplyLevel without rebuilding. Done and Failed schedule their
 * own dismissal through HideAfter, whose timer is the only deferred state, and Phase returns to
 * null once the toast fades.
 */
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Media = System.Windows.Media;
using Path = System.Windows.Shapes.Path;

namespace LorvoLix.App.UI
{
    /// <summary>
    /// On-screen confirmation of voice dictation: the listening cue with the input level, and the
    /// phases that follow while speech is turned into text, shown in a toast window.
    /// </summary>
    public sealed class DictationIndicator
    {
        /// <summary>
        /// Diameter of the coloured disc and of the level ring at rest; the ring scales up from
        /// this size.
        /// </summary>
        public const double Disc = 112;
        /// <summary>
        /// Largest extra scale of the ring at full input: level 1 gives 1.42 × 112 ≈ 159 px, which
        /// still fits inside the 168 px surface Build lays out.
        /// </summary>
        private const double MaxGrowth = 0.42;

        /// <summary>
        /// How long the finished and failed states stay up before fading; any Show or Hide before
        /// then cancels the wait.
        /// </summary>
        private static readonly TimeSpan DoneLinger = TimeSpan.FromSeconds(0.7);
        private static readonly TimeSpan FailedLinger = TimeSpan.FromSeconds(2.8);

        /// <summary>
        /// Supplies the area the toast host positions itself in; passed on unchanged when the host
        /// is first created.
        /// </summary>
        private readonly Func<System.Drawing.Rectangle?> _workArea;
        /// <summary>
        /// Created on the first Show and reused for every later phase, so each phase replaces the
        /// content in the same window.
        /// </summary>
        private ToastWindowHost _host;
        /// <summary>
        /// Pending delayed dismissal, or null; at most one is pending, because every Show and
        /// HideAfter stops the previous one first.
        /// </summary>
        private DispatcherTimer _hideTimer;

        /// <summary>What the indicator is currently saying; null once dismissed.</summary>
        public DictationPhase Phase { get; private set; }

        /// <summary>
        /// Last level drawn, reset to 0 at the start of each Listening phase, and the baseline
        /// SetLevel compares against.
        /// </summary>
        private double _level;
        /// <summary>
        /// The ring elements of the current Listening content; null for every other phase, which
        /// makes ApplyLevel do nothing.
        /// </summary>
        private Grid _ring;
        private Ellipse _ringFill;

        /// <summary>The presented surface, or null while nothing is shown.</summary>
        public Window Surface => _host?.Window;

        public DictationIndicator(Func<System.Drawing.Rectangle?> workArea)
        {
            _workArea = workArea;
        }

        /// <summary>Present the indicator, or move it on to its next phase.</summary>
        public void Show(DictationPhase phase)
        {
            // Stopping the timer first means a new phase arriving during the Done or Failed linger
            // keeps the toast up instead of being faded out underneath it.
            _hideTimer?.Stop();
            _hideTimer = null;

            Phase = phase;
            if (phase is DictationPhase.Listening)
            {
                // Reset before Build so the new ring starts at rest rather than at the previous
                // session's level.
                _level = 0;
            }

            // The host is created once and kept, so later phases only swap its content.
            var host = _host ??= new ToastWindowHost(Loc.L("Dictation"), topmost: true,
                                                     margin: 48, area: _workArea);
            var content = Build(phase);
            host.Present(KrFloatingSurface.Wrap(content, corner: 18, padding: KrLayout.All(24)));

            // The screen-reader announcement routes through the view-layer convention.
            KrAnnounce.LiveRegionChanged(content);

            // Only the terminal phases dismiss themselves; Listening, Writing and Tidying stay
            // until the next Show or Hide.
            switch (phase)
            {
                case DictationPhase.Done:
                    HideAfter(DoneLinger);
                    break;
                case DictationPhase.Failed:
                    HideAfter(FailedLinger);
                    break;
            }
        }

        /// <summary>
        /// Input level, 0 to 1, shown as the swelling ring. Only while listening; redraws only
        /// when the level moves enough to see.
        /// </summary>
        public void SetLevel(double level)
        {
            // The 0.03 threshold skips tiny changes: from 0.50, a reading of 0.52 is ignored and
            // 0.54 is drawn. Levels arriving in other phases are dropped.
            if (Phase is DictationPhase.Listening && Math.Abs(level - _level) > 0.03)
            {
                _level = level;
                ApplyLevel();
            }
        }

        /// <summary>Dismiss now, from any phase.</summary>
        public void Hide() => HideAfter(TimeSpan.Zero);

        /// <summary>
        /// A zero or negative delay dismisses at once; otherwise a one-shot timer does the same
        /// work on the dispatcher when it fires. Stopping the previous timer keeps only the latest
        /// delay in force.
        /// </summary>
        private void HideAfter(TimeSpan delay)
        {
            _hideTimer?.Stop();
            if (delay <= TimeSpan.Zero)
            {
                Phase = null;
                _host?.FadeOut();
                return;
            }
            _hideTimer = new DispatcherTimer { Interval = delay };
            _hideTimer.Tick += delegate
            {
                // Stops itself so the tick fires once, and clears the field so a later Show finds
                // nothing to cancel.
                _hideTimer?.Stop();
                _hideTimer = null;
                Phase = null;
                _host?.FadeOut();
            };
            _hideTimer.Start();
        }

        // ----- drawing -------------------------------------------------------

        private FrameworkElement Build(DictationPhase phase)
        {
            var (glyph, disc, caption, detail) = Describe(phase);

            var surface = new Grid { Width = 168, Height = 168, HorizontalAlignment = HorizontalAlignment.Center };

            // Cleared first so ApplyLevel never reaches rings left over from an earlier phase's
            // content.
            _ring = null;
            _ringFill = null;
            // The ring is added before the disc, so it is drawn behind it and only shows where
            // scaling pushes it past the disc's edge.
            if (phase is DictationPhase.Listening)
            {
                _ringFill = new Ellipse { Fill = KrColors.Brush(KrColor.Accent) };
                var stroke = new Ellipse
                {
                    Stroke         = KrColors.Brush(KrColor.Accent),
                    StrokeThickness = 3,
                    Opacity         = 0.55,
                };
                _ring = new Grid
                {
                    Width                  = Disc,
                    Height                 = Disc,
                    RenderTransformOrigin  = new Point(0.5, 0.5),
                    RenderTransform        = new ScaleTransform(1, 1),
                    IsHitTestVisible       = false,
                };
                _ring.Children.Add(_ringFill);
                _ring.Children.Add(stroke);
                surface.Children.Add(_ring);
                // Draws the starting state, which with _level just reset is scale 1 and a fill
                // opacity of 0.14.
                ApplyLevel();
            }
            surface.Children.Add(new Ellipse { Width = Disc, Height = Disc, Fill = DiscBrush(disc) });
            surface.Children.Add(Symbol(glyph));

            var body = new StackPanel { Width = 252 };
            body.Children.Add(surface);

            var title = KrType.Text(caption, KrTextStyle.Callout, KrColor.Label, bold: true);
            title.HorizontalAlignment = HorizontalAlignment.Center;
            title.TextAlignment = TextAlignment.Center;
            title.Margin = new Thickness(0, 16, 0, 0);
            body.Children.Add(title);

            if (detail != null)
            {
                var text = KrType.Text(detail, KrTextStyle.Footnote, KrColor.SecondaryLabel, bold: true);
                text.HorizontalAlignment = HorizontalAlignment.Center;
                text.TextAlignment = TextAlignment.Center;
                text.TextWrapping = TextWrapping.Wrap;
                text.Margin = new Thickness(0, 4, 0, 0);
                body.Children.Add(text);
            }

            // The accessible name joins caption and detail, e.g. "Dictation stopped. " followed by
            // the failure message; the assertive live setting asks screen readers to speak it
            // without waiting.
            AutomationProperties.SetName(body, detail == null ? caption : caption + ". " + detail);
            AutomationProperties.SetLiveSetting(body, AutomationLiveSetting.Assertive);
            return body;
        }

        /// <summary>Swell the ring with the input level and fade its fill up with it.</summary>
        private void ApplyLevel()
        {
            // Only Listening content has rings.
            if (_ring == null || _ringFill == null)
            {
                return;
            }
            // With animations off the ring stays at a fixed 1.18 scale and the level shows through
            // its opacity instead: level 0.5 gives opacity 0.75. With animations on, level 0.5
            // gives scale 1 + 0.42 × 0.5 = 1.21 at full opacity.
            var still = !KrMotion.AnimationsEnabled;
            var growth = still ? 1.18 : 1 + MaxGrowth * _level;
            if (_ring.RenderTransform is ScaleTransform scale)
            {
                scale.ScaleX = growth;
                scale.ScaleY = growth;
            }
            // Fill opacity runs from 0.14 at silence to 0.30 at full level in both modes.
            _ringFill.Opacity = 0.14 + 0.16 * _level;
            _ring.Opacity = still ? 0.5 + 0.5 * _level : 1;
        }

        /// <summary>
        /// Maps a phase to its glyph, disc colour, caption and optional detail. Only Failed carries
        /// per-instance data, its Message, and any other phase falls back to a generic microphone
        /// caption.
        /// </summary>
        private static (Glyph, KrColor disc, string caption, string detail) Describe(DictationPhase phase)
            => phase switch
            {
                DictationPhase.Listening => (Glyph.Microphone, KrColor.Accent,
                    Loc.L("Listening…"), Loc.L("Release the key when you finish.")),
                DictationPhase.Writing => (Glyph.TextCursor, KrColor.Accent,
                    Loc.L("Writing…"), null),
                DictationPhase.Tidying => (Glyph.Sparkles, KrColor.Accent,
                    Loc.L("Tidying up the text…"), null),
                DictationPhase.Done => (Glyph.Checkmark, KrColor.Green, Loc.L("Typed."), null),
                DictationPhase.Failed f => (Glyph.Exclamation, KrColor.Red,
                    Loc.L("Dictation stopped"), f.Message),
                _ => (Glyph.Microphone, KrColor.Accent, Loc.L("Dictation"), null),
            };

        /// <summary>
        /// In high contrast the disc uses system colours: the highlight for accent and window text
        /// for everything else. Otherwise green and red get fixed frozen shades that differ between
        /// dark and light themes, and other colours come from the palette.
        /// </summary>
        private static Brush DiscBrush(KrColor disc)
        {
            if (KrTheme.IsHighContrast)
            {
                return disc == KrColor.Accent ? SystemColors.HighlightBrush : SystemColors.WindowTextBrush;
            }
            return disc switch
            {
                KrColor.Green => KrColors.Frozen(KrTheme.IsDark
                    ? Media.Color.FromRgb(48, 209, 88)
                    : Media.Color.FromRgb(52, 199, 89)),
                KrColor.Red => KrColors.Frozen(KrTheme.IsDark
                    ? Media.Color.FromRgb(255, 69, 58)
                    : Media.Color.FromRgb(255, 59, 48)),
                _ => KrColors.Brush(disc),
            };
        }

        /// <summary>The glyph, drawn in the knockout colour on top of the disc.</summary>
        private static FrameworkElement Symbol(Glyph glyph)
        {
            // In high contrast the ink is the highlight text colour, which pairs with the
            // highlight disc, or the window colour on the window-text disc of Done and Failed.
            var ink = KrTheme.IsHighContrast
                ? (glyph is Glyph.Checkmark or Glyph.Exclamation ? SystemColors.WindowBrush : SystemColors.HighlightTextBrush)
                : KrColors.Brush(KrColor.Button);

            // Glyph path data is drawn on a 56 by 56 grid, and the layout scale of 34/28 enlarges
            // it to about 68 px while keeping the coordinates simple. Left-to-right flow stops the
            // shapes from being mirrored in right-to-left interfaces.
            var host = new Grid
            {
                Width             = 56,
                Height            = 56,
                IsHitTestVisible  = false,
                FlowDirection     = FlowDirection.LeftToRight,
                LayoutTransform   = new ScaleTransform(34.0 / 28, 34.0 / 28),
            };

            switch (glyph)
            {
                case Glyph.Microphone:
                    host.Children.Add(Filled("M21,12 A7,7 0 0 1 35,12 L35,28 A7,7 0 0 1 21,28 Z"));
                    host.Children.Add(Stroked("M14,25 A14,14 0 0 0 42,25 M28,39 L28,47 M20,48 L36,48", 3.6));
                    break;
                case Glyph.TextCursor:
                    // The text cursor is the one glyph that follows the interface direction: a
                    // letter with the bar after it in reading order. It returns its own panel, so
                    // the host's scale does not apply to it.
                    var rtl = LorvoLix.Core.Localization.InterfaceDirection.IsRightToLeft;
                    var caret = new StackPanel
                    {
                        Orientation      = Orientation.Horizontal,
                        FlowDirection    = rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment   = VerticalAlignment.Center,
                        IsHitTestVisible    = false,
                    };
                    var letter = new TextBlock
                    {
                        Text                = rtl ? "א" : "A",
                        FontFamily          = KrType.DisplayFamily,
                        FontSize            = 50,
                        FontWeight          = FontWeights.SemiBold,
                        Foreground          = ink,
                        VerticalAlignment   = VerticalAlignment.Center,
                        Margin              = new Thickness(0, -4, 0, 0),
                    };
                    var bar = new Grid
                    {
                        Width               = 18,
                        Height              = 50,
                        Margin              = KrLayout.Before(2),
                    };
                    bar.Children.Add(Stroked("M2,2 L16,2 M9,2 L9,48 M2,48 L16,48", 4));
                    caret.Children.Add(letter);
                    caret.Children.Add(bar);
                    return caret;
                case Glyph.Sparkles:
                    // Three stars of different sizes concatenated into a single path element.
                    host.Children.Add(Filled(
                        Star(33, 34, 19) + Star(14, 19, 8.5) + Star(25, 6, 5)));
                    break;
                case Glyph.Checkmark:
                    host.Children.Add(Stroked("M12,29 L23,40 L44,13", 5.6));
                    break;
                case Glyph.Exclamation:
                    host.Children.Add(Stroked("M28,9 L28,33", 6));
                    host.Children.Add(Filled("M24.2,44 A3.8,3.8 0 1 1 31.8,44 A3.8,3.8 0 1 1 24.2,44 Z"));
                    break;
            }

            return host;

            // Local helpers capture ink so every glyph is drawn in the same colour; strokes get
            // round caps and joins.
            Path Stroked(string data, double width)
            {
                var p = new Path { Data = Geometry.Parse(data), Stroke = ink, StrokeThickness = width };
                p.StrokeStartLineCap = p.StrokeEndLineCap = PenLineCap.Round;
                p.StrokeLineJoin = PenLineJoin.Round;
                return p;
            }

            Path Filled(string data) => new() { Data = Geometry.Parse(data), Fill = ink };
        }

        /// <summary>
        /// A four-point star as path data. Invariant format so a culture's decimal separator can
        /// never corrupt the geometry.
        /// </summary>
        internal static string Star(double x, double y, double r)
            => FormattableString.Invariant(
                $"M{x},{y - r} Q{x},{y} {x + r},{y} Q{x},{y} {x},{y + r} Q{x},{y} {x - r},{y} Q{x},{y} {x},{y - r}Z ");

        /// <summary>
        /// Describe picks one of these per phase and Symbol draws it.
        /// </summary>
        private enum Glyph
        {
            Microphone,
            TextCursor,
            Sparkles,
            Checkmark,
            Exclamation,
        }
    }
}
