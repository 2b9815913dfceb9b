/*
 * Turns a highlight colour and theme into brushes, then draws a capture's sentence band as one
 * frozen geometry and its current word as a bordered box on a transparent canvas. Show pads the
 * word, applies the look and the band, then lets HighlightMotion.Decide choose snap, glide or
 * crossfade from the previous target and visibility. Glide and crossfade restart a Stopwatch and
 * subscribe OnFrame to CompositionTarget.Rendering. OnFrame moves or fades the boxes each frame
 * until the duration has passed, then unsubscribes and pins the word on its target. Place is the
 * only writer of _shown, and every later move starts from it.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Highlight;
using LorvoLix.Core.Models;

namespace LorvoLix.App.UI;

/// <summary>
/// What a <see cref="ScreenHighlightSurface"/> draws, decided once per capture rather than per
/// frame. <see cref="Sentence"/> and <see cref="Word"/> are fills; <see cref="Ring"/> is the border
/// that outlines the word.
/// </summary>
public sealed record ScreenHighlightLook(
    System.Windows.Media.Brush? Sentence,
    System.Windows.Media.Brush Word,
    System.Windows.Media.Brush? Ring,
    double RingWidth)
{
    /// <summary>The two-layer look of a rendered screenshot.</summary>
    public static ScreenHighlightLook For(string colorHex, KrThemeKind theme)
    {
        // High contrast drops both fills and keeps only a 3-wide ring in the theme's highlight
        // colour, so the word is outlined, not shaded.
        if (theme == KrThemeKind.HighContrast)
        {
            return new ScreenHighlightLook(null, Brushes.Transparent, KrColors.Brush(KrColor.Highlight, theme), 3);
        }
        var palette = HighlightPolicy.ScreenPalette(colorHex, KrTheme.AppearanceOf(theme));
        // With no ring in the palette the width is zero, so ApplyLook leaves the boxes borderless.
        var ring = palette.WordRing is { } edge ? Frozen(edge) : null;
        return new ScreenHighlightLook(Frozen(palette.Sentence), Frozen(palette.Word), ring, ring is null ? 0 : SingleStrokeWidth);
    }

    /// <summary>A single-colour look — one rough detection's band.</summary>
    public static ScreenHighlightLook Single(RgbaColor color)
    {
        var quiet = KrColors.Frozen(System.Windows.Media.Color.FromArgb(AlphaByte(color.Alpha), color.R, color.G, color.B));
        // Example: alpha 0.3 gives a fill byte of round(0.3×255)=77 and a ring at 0.65, byte 166;
        // alpha 0.8 boosts to 1.15, which AlphaByte clamps to 255.
        var boosted = KrColors.Frozen(System.Windows.Media.Color.FromArgb(AlphaByte(color.Alpha + SingleStrokeAlphaBoost), color.R, color.G, color.B));
        return new ScreenHighlightLook(null, quiet, boosted, SingleStrokeWidth);
    }

    private static System.Windows.Media.SolidColorBrush Frozen(KrRgba value)
        => KrColors.Frozen(KrColors.ToColor(value));

    /// <summary>
    /// Clamping before scaling keeps a boosted alpha above 1 from overflowing the byte cast.
    /// </summary>
    private static byte AlphaByte(double alpha)
        => (byte)Math.Round(Math.Clamp(alpha, 0, 1) * 255);

    private const double SingleStrokeAlphaBoost = 0.35;
    private const double SingleStrokeWidth = 1.5;
}

/// <summary>
/// Draws the screen highlight. Three elements and nothing else: the sentence as one filled
/// geometry, and the word twice — the incoming box and the outgoing one. Built once; every later
/// state changes <c>Data</c> and box placement, never the element tree. Not hit-testable, so the
/// click-through window stays click-through.
/// </summary>
/// <remarks><para>
/// A move animates between two captures. <b>Glide</b> moves the word box from the old word to the
/// new; <b>crossfade</b> fades the new box in and the old one out without travelling. Run by a
/// <see cref="CompositionTarget.Rendering"/> handler only while a move is on, so at rest the
/// surface runs no work at all.
/// </para></remarks>
public sealed class ScreenHighlightSurface : Canvas
{
    private readonly System.Windows.Shapes.Path _sentence;

    // The ghost is the outgoing box on a crossfade; the word box is the incoming one.
    private readonly Border _ghost;
    private readonly Border _word;

    /// <summary>
    /// Compared with record equality, so passing an equal look skips reassigning brushes.
    /// </summary>
    private ScreenHighlightLook? _look;
    /// <summary>
    /// _target is the padded rect the word box ends on; _shown is where _word was last placed.
    /// </summary>
    private RectD _target = RectD.Zero;
    private RectD _shown = RectD.Zero;
    /// <summary>
    /// Held by reference so ApplySentence can skip rebuilding when the same list comes back.
    /// </summary>
    private IReadOnlyList<RectD>? _sentenceLines;
    private bool _visible;

    // The move in flight, and its clock.
    private HighlightMove _move = HighlightMove.Snap;
    /// <summary>
    /// _from is where a glide starts; _ghostFrom is the ghost's opening opacity, which a crossfade
    /// fades to zero.
    /// </summary>
    private RectD _from = RectD.Zero;
    private double _ghostFrom;
    private TimeSpan _duration;
    /// <summary>
    /// Tracks the Rendering subscription so Begin never adds OnFrame twice and Stop only removes it
    /// when added.
    /// </summary>
    private bool _ticking;
    private readonly Stopwatch _clock = new();

    public ScreenHighlightSurface()
    {
        // The surface inherits the app's flow direction, and Canvas.Left then mirrors to the
        // right edge — word rectangles arrive in image pixels, measured from the top-left.
        FlowDirection = FlowDirection.LeftToRight;
        IsHitTestVisible = false;
        Background = Brushes.Transparent;
        _sentence = new System.Windows.Shapes.Path { IsHitTestVisible = false };
        _ghost = NewBox();
        _word = NewBox();
        // Child order is draw order: the band under the ghost under the incoming word.
        Children.Add(_sentence);
        Children.Add(_ghost);
        Children.Add(_word);
    }

    /// <summary>The word box as it is drawn right now, or empty — it chases the target on a glide.</summary>
    public RectD ShownWord => _visible ? _shown : RectD.Zero;

    /// <summary>Show a capture's word and its sentence band.</summary>
    public void Show(RectD word, IReadOnlyList<RectD> sentenceLines, ScreenHighlightLook look, bool animated)
    {
        var target = HighlightMotion.Pad(word);
        // An empty padded word clears everything, the sentence band included.
        if (target.IsEmpty)
        {
            Clear();
            return;
        }
        ApplyLook(look);
        ApplySentence(sentenceLines);
        // Decide reads the old _target and _visible, so it must run before _target is overwritten.
        var move = HighlightMotion.Decide(_target, _visible, target, animated);
        _target = target;
        switch (move)
        {
            // A glide moves the word box alone; the ghost is not drawn.
            case HighlightMove.Glide:
                // Starting from _shown, where the box is drawn now, lets a move that interrupts a
                // glide continue from mid-flight instead of jumping.
                Begin(move, _shown, 0);
                _word.Opacity = 1;
                _ghost.Visibility = Visibility.Collapsed;
                break;
            case HighlightMove.Crossfade:
                // The ghost copies the outgoing box's place and current opacity, so interrupting a
                // crossfade at word opacity 0.4 starts the ghost at 0.4 and fades it from there.
                Place(_ghost, _shown);
                _ghost.Opacity = _word.Opacity;
                _ghost.Visibility = Visibility.Visible;
                Begin(move, _shown, _word.Opacity);
                // Begin has already captured the old opacity and drawn a first frame; only now
                // does the word move to the target, hidden until OnFrame raises it.
                Place(_word, target);
                _word.Opacity = 0;
                break;
            default:
                // A snap cancels any move in flight before placing the word.
                Stop();
                Place(_word, target);
                _word.Opacity = 1;
                _ghost.Visibility = Visibility.Collapsed;
                break;
        }
        _word.Visibility = Visibility.Visible;
        _visible = true;
    }

    /// <summary>
    /// Draw a glide part-way, at the position it holds <paramref name="fraction"/> of the way in,
    /// without running the frame clock.
    /// </summary>
    public void PreviewGlide(RectD fromWord, RectD toWord, IReadOnlyList<RectD> sentenceLines,
        ScreenHighlightLook look, double fraction)
    {
        // Show sets the look, band and _target; the word is then overwritten with the glide
        // position at duration×fraction, and Place updates _shown so ShownWord reports that
        // position.
        Show(toWord, sentenceLines, look, animated: false);
        var duration = HighlightMotion.Duration(animationsEnabled: true);
        Place(_word, HighlightMotion.GlideAt(HighlightMotion.Pad(fromWord), _target, duration * fraction, duration));
    }

    public void Clear()
    {
        // Stopping first means no pending frame redraws the boxes after they are hidden.
        Stop();
        _visible = false;
        _target = RectD.Zero;
        _shown = RectD.Zero;
        _sentenceLines = null;
        _sentence.Data = null;
        _word.Visibility = Visibility.Collapsed;
        _ghost.Visibility = Visibility.Collapsed;
    }

    private void ApplyLook(ScreenHighlightLook look)
    {
        if (Equals(look, _look)) { return; }
        _look = look;
        _sentence.Fill = look.Sentence;
        _sentence.Visibility = look.Sentence is null ? Visibility.Collapsed : Visibility.Visible;
        // Both boxes carry the ring, so it lands on whichever one is drawing.
        foreach (var box in new[] { _word, _ghost })
        {
            box.Background = look.Word;
            box.BorderBrush = look.Ring;
            // Zero thickness without a ring keeps a stale RingWidth from reserving space.
            box.BorderThickness = new Thickness(look.Ring is null ? 0 : look.RingWidth);
        }
    }

    /// <summary>Re-emit the sentence geometry only when the band actually changed.</summary>
    private void ApplySentence(IReadOnlyList<RectD> lines)
    {
        // Only identity counts: a new list holding the same rects still rebuilds the geometry.
        if (ReferenceEquals(lines, _sentenceLines)) { return; }
        _sentenceLines = lines;
        if (lines.Count == 0)
        {
            _sentence.Data = null;
            return;
        }
        // Nonzero filling makes overlapping padded line rects union into one shaded area instead
        // of cutting holes where they overlap.
        var group = new GeometryGroup { FillRule = FillRule.Nonzero };
        foreach (var raw in lines)
        {
            var padded = HighlightMotion.Pad(raw);
            if (!padded.IsEmpty)
            {
                var radius = Radius(padded);
                group.Children.Add(new RectangleGeometry(
                    new Rect(padded.X, padded.Y, padded.Width, padded.Height), radius, radius));
            }
        }
        group.Freeze();
        _sentence.Data = group;
    }

    private void Begin(HighlightMove move, RectD from, double ghostFrom)
    {
        _move = move;
        _from = from;
        _ghostFrom = ghostFrom;
        _duration = HighlightMotion.Duration(animationsEnabled: true);
        // Restart zeroes elapsed, so a move that interrupts another never inherits its clock.
        _clock.Restart();
        if (!_ticking)
        {
            CompositionTarget.Rendering += OnFrame;
            _ticking = true;
        }
        // A first frame at once, so the move starts where it is rather than a beat later.
        OnFrame(this, EventArgs.Empty);
    }

    private void Stop()
    {
        if (_ticking)
        {
            CompositionTarget.Rendering -= OnFrame;
            _ticking = false;
        }
        _clock.Reset();
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        var elapsed = _clock.Elapsed;
        // Example: with a 200 ms duration and 50 ms elapsed, a crossfade gives the word 0.25 and
        // the ghost _ghostFrom×0.75; once done, fraction is held at exactly 1.
        var done = elapsed >= _duration;
        if (_move == HighlightMove.Glide)
        {
            Place(_word, HighlightMotion.GlideAt(_from, _target, elapsed, _duration));
        }
        else
        {
            var fraction = done ? 1.0 : elapsed / _duration;
            _word.Opacity = fraction;
            _ghost.Opacity = _ghostFrom * (1 - fraction);
        }
        if (!done) { return; }
        // On completion the word is pinned on _target at full opacity, whatever the last
        // interpolated frame drew.
        Stop();
        Place(_word, _target);
        _word.Opacity = 1;
        _ghost.Visibility = Visibility.Collapsed;
    }

    private void Place(Border box, RectD rect)
    {
        SetLeft(box, rect.X);
        SetTop(box, rect.Y);
        // Negative sizes are clamped to zero because WPF rejects a negative Width or Height.
        box.Width = Math.Max(0, rect.Width);
        box.Height = Math.Max(0, rect.Height);
        box.CornerRadius = new CornerRadius(Radius(rect));
        // Only the incoming word updates _shown, so placing the ghost never shifts the next move's
        // start.
        if (ReferenceEquals(box, _word)) { _shown = rect; }
    }

    private static double Radius(RectD rect)
        => Math.Max(0, Math.Min(6, Math.Min(rect.Width, rect.Height) / 2));

    private static Border NewBox()
    {
        var box = new Border { IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        // Edges land at fractional coordinates; neither snapping nor layout rounding moves them.
        box.SnapsToDevicePixels = false;
        box.UseLayoutRounding = false;
        return box;
    }
}
