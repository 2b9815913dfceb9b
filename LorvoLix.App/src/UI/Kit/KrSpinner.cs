/*
 * Draws a 14-pixel indeterminate progress ring and turns it with a repeating rotation animation on
 * its render transform. Loaded starts the turning and subscribes to theme preference changes, and
 * Unloaded stops it and unsubscribes. Each preference change stops and restarts the rotation, so
 * the turning follows whether animations are enabled.
 */
using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Media;
using System.Windows.Media.Animation;
using LorvoLix.Core.Design;

namespace LorvoLix.App.UI.Kit;

/// <summary>The indeterminate progress ring, 14 px: a 108° arc on a tinted track, turning while it
/// works. Still when animations are off, but the arc stays — the job is still under way — and it
/// restarts whenever the theme preferences change.</summary>
public sealed class KrSpinner : FrameworkElement
{
    public const double Diameter = 14;

    private const double Stroke = 2;

    /// <summary>
    /// Pivots at (7, 7), the middle of the 14 by 14 box, so the ring turns in place.
    /// </summary>
    private readonly RotateTransform _turn = new(0, 7, 7);

    public KrSpinner()
    {
        Width = Diameter;
        Height = Diameter;
        // Rotates through its own centre; no measured content depends on the angle, so layout never relies on it.
        RenderTransform = _turn;
        // A spinner beside a 28-dp button belongs at its vertical centre, not at the top edge of the cell.
        VerticalAlignment = VerticalAlignment.Center;

        EventHandler follow = (_, _) => { StopTurning(); Start(); }; // restart, so the turning follows the flag
        Loaded += (_, _) => { Start(); KrTheme.PreferencesChanged += follow; };
        // Unsubscribing here keeps KrTheme's event from holding on to a spinner that has left the
        // tree.
        Unloaded += (_, _) => { StopTurning(); KrTheme.PreferencesChanged -= follow; };
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new KrDecorativePeer(this);

    protected override void OnRender(DrawingContext drawing)
    {
        var highContrast = KrTheme.IsHighContrast;
        var track = new Pen(highContrast ? SystemColors.GrayTextBrush : KrColors.Brush(KrColor.Separator), Stroke);
        var arc = new Pen(highContrast ? SystemColors.WindowTextBrush : KrColors.Brush(KrColor.TextSecondary), Stroke)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
        };
        // Radius 6 keeps the 2-pixel stroke inside the box: 6 plus half the stroke reaches exactly
        // 7 from the centre.
        const double radius = (Diameter - Stroke) / 2;
        var center = new Point(Diameter / 2, Diameter / 2);
        drawing.DrawEllipse(null, track, center, radius, radius);

        // A 108° sweep from twelve o'clock; the open gap is what makes the circle a spinner.
        const double sweep = Math.PI * 0.6;
        var start = new Point(center.X, center.Y - radius);
        // With radius 6 and a sweep of 0.6π (108°), the end lands near (12.71, 8.85), just below
        // three o'clock going clockwise.
        var end = new Point(center.X + radius * Math.Sin(sweep), center.Y - radius * Math.Cos(sweep));
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(start, isFilled: false, isClosed: false);
            context.ArcTo(end, new Size(radius, radius), 0, isLargeArc: false, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        }
        geometry.Freeze();
        drawing.DrawGeometry(null, arc, geometry);
    }

    /// <summary>
    /// Passing null removes the animation, so the angle falls back to its base value of 0 and the
    /// arc rests at twelve o'clock.
    /// </summary>
    private void StopTurning() => _turn.BeginAnimation(RotateTransform.AngleProperty, null);

    private void Start()
    {
        if (!KrMotion.AnimationsEnabled)
            return;
        // One full turn per second, repeated until StopTurning removes it.
        var animation = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1))) { RepeatBehavior = RepeatBehavior.Forever };
        _turn.BeginAnimation(RotateTransform.AngleProperty, animation);
    }
}
