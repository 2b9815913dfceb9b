/*
 * Draws the helper circle as a fixed-size grid: an accent ellipse with a question mark on top,
 * with ring thickness and scale chosen from the open and moving flags. A new face is built for
 * each state; nothing changes after construction. A custom automation peer exposes the face as one
 * childless button. Its Invoke runs the press action given to the constructor, and does nothing
 * when that action is null.
 */
using System;
using System.Collections.Generic;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;
using KrColors = LorvoLix.App.UI.Kit.KrColors;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace LorvoLix.App.UI.ShortcutsReminder;

/// <summary>
/// The keyboard helper circle's face. Its own class so the automation facts — a <b>button</b>
/// named Key helper — live with the visual that answers them.
/// </summary>
public sealed class BubbleFace : Grid
{
    /// <summary>
    /// Only the peer's Invoke uses this; the face itself wires no mouse handler to it.
    /// </summary>
    private readonly Action? _press;

    /// <param name="isOpen">Outlined rather than filled, so a sighted user can tell the
    /// panel is up without trusting the mouse is still over it.</param>
    public BubbleFace(bool isOpen, bool isMoving, Action? press)
    {
        _press = press;
        bool hc = KrTheme.IsHighContrast;

        // The face takes Diameter plus BubbleMargin on every side, so it occupies 42 + 2 × 6 = 54
        // DIPs in layout.
        Width = ShortcutsReminderViews.Diameter;
        Height = ShortcutsReminderViews.Diameter;
        Margin = new Thickness(ShortcutsReminderViews.BubbleMargin);

        // The ring is 3 DIPs thick when open and 2 when closed, on top of the outlined look the
        // open state gives.
        var circle = new Ellipse
        {
            // High contrast has no colour or shadow to tell a circle apart from
            // the desk, so inside it is the system highlight and a hard outline.
            Fill = hc ? SystemColors.HighlightBrush : KrColors.Brush(KrColor.Accent),
            Stroke = hc ? SystemColors.HighlightTextBrush : Brushes.White,
            StrokeThickness = isOpen ? 3.0 : 2.0,
            Opacity = 1.0,
        };
        // No shadow in high contrast, for the same reason: it says nothing, and it blurs
        // the ring.
        if (!hc)
            circle.Effect = new DropShadowEffect
            {
                BlurRadius = 6,
                ShadowDepth = 1,
                Opacity = 0.35,
                Direction = 270,
            };
        Children.Add(circle);

        // The question mark ignores hit testing, so presses on it land on the grid.
        var glyph = new TextBlock
        {
            Text = "?",
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            FontFamily = new FontFamily("Segoe UI"),
            Foreground = hc ? SystemColors.HighlightTextBrush : KrColors.Brush(KrColor.TextOnAccent),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            // A right-to-left language must not mirror the question mark.
            FlowDirection = FlowDirection.LeftToRight,
            IsHitTestVisible = false,
        };
        Children.Add(glyph);

        // A circle being moved grows a little, an open one settles.
        double scale = isMoving ? 1.12 : isOpen ? 0.94 : 1.0;
        // Scaling is about the centre, and moving wins over open. A moving circle of 42 DIPs
        // renders at about 47; an open, still one at about 39.5. A render transform leaves layout
        // and margins untouched.
        RenderTransformOrigin = new Point(0.5, 0.5);
        RenderTransform = new ScaleTransform(scale, scale);
        // The transparent background makes the whole square hit-testable, including the corners
        // outside the ellipse.
        Background = Brushes.Transparent;

        // The tooltip repeats the automation name, and the help text tells how to click and how to
        // move the circle.
        SetValue(AutomationProperties.NameProperty, Loc.L("Key helper"));
        SetValue(AutomationProperties.HelpTextProperty,
            Loc.L("Click to see your shortcuts. Press and hold to move it."));
        ToolTip = Loc.L("Key helper");
    }

    protected override AutomationPeer? OnCreateAutomationPeer() => new Peer(this);

    private sealed class Peer : FrameworkElementAutomationPeer, IInvokeProvider
    {
        private readonly BubbleFace _owner;

        public Peer(BubbleFace owner) : base(owner) { _owner = owner; }
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Button;
        protected override string GetClassNameCore() => "KeyHelperCircle";

        /// <summary>
        /// Returning no children hides the ellipse and the text from UI Automation, so a screen
        /// reader meets a single button.
        /// </summary>
        protected override List<AutomationPeer>? GetChildrenCore() => null;

        /// <summary>
        /// Only the Invoke pattern is answered with this peer; every other pattern goes to the base
        /// peer.
        /// </summary>
        public override object? GetPattern(PatternInterface patternInterface) => patternInterface is PatternInterface.Invoke ? this : base.GetPattern(patternInterface);

        public void Invoke() => _owner._press?.Invoke();
    }
}
