/*
 * Shows a modal welcome window that offers the guided tour and turns the reader's button press
 * into an Answer. Ask builds the window through Build and passes a callback that stores the choice
 * in a local variable. It then blocks in ShowDialog and returns that variable. Each button reports
 * its answer through the callback before closing the window, so the value is set by the time
 * ShowDialog returns. Build can also be used alone to get the window without showing it.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;

namespace LorvoLix.App.UI.Tour;

/// <summary>
/// The window that greets a new user and offers the tour.
/// </summary>
public static class TourOffer
{
    /// <summary>Which door the reader went through, if either.</summary>
    public enum Answer { None, Tour, Skip }

    /// <summary>Shows the offer and reports the reader's choice once it closes.</summary>
    public static Answer Ask(Window owner)
    {
        // The answer stays None if the window is closed from its title bar or system menu, because
        // only the two buttons invoke the callback.
        var answer = Answer.None;
        // A hidden owner is dropped, so the window is built unowned and centres on the screen
        // rather than on a window the reader can't see.
        var window = Build(owner is { IsVisible: true } ? owner : null, a => answer = a);
        window.ShowDialog();
        return answer;
    }

    /// <summary>Builds the window without showing it.</summary>
    public static Window Build(Window owner, Action<Answer> answered)
    {
        // An unowned dialog has nothing keeping it in front, which is why Topmost follows a null
        // owner.
        var window = new Window
        {
            Title = Loc.L("Before you start"), Width = 400, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
            Topmost = owner is null,
            Owner = owner, WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner
        };
        KrMaterials.Follow(window);

        var panel = new StackPanel { Margin = KrLayout.All(32) };
        // With animations off no transform is made and the badge shows at full size; otherwise it
        // starts at 70 percent and grows to its full size once the window loads.
        var pop = KrMotion.AnimationsEnabled ? new ScaleTransform(0.7, 0.7) : null;
        // In high contrast the badge gets a one-pixel border in the system text colour; otherwise
        // the thickness is zero and no border brush is set.
        var badge = new Border
        {
            Width = 60, Height = 60, CornerRadius = KrLayout.Round(16), Background = KrColors.Brush(KrColor.Primary),
            BorderBrush = KrTheme.IsHighContrast ? SystemColors.WindowTextBrush : null,
            BorderThickness = new Thickness(KrTheme.IsHighContrast ? 1 : 0),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = KrLayout.Below(16),
            Child = TourLayout.Center(new KrGlyph("\xE8F0", 28, KrColors.Brush(KrColor.OnPrimary)))
        };
        if (pop is not null)
        {
            badge.RenderTransformOrigin = new Point(0.5, 0.5);
            badge.RenderTransform = pop;
            // Loaded rather than here: a transform changed before the window has presented never runs.
            window.Loaded += (_, _) =>
            {
                KrMotion.Animate(pop, ScaleTransform.ScaleXProperty, 1, KrMotionCurve.Emphasized);
                KrMotion.Animate(pop, ScaleTransform.ScaleYProperty, 1, KrMotionCurve.Emphasized);
            };
        }
        panel.Children.Add(badge);

        var heading = TourLayout.Text(Loc.L("Before you start"), 20, FontWeights.Bold, wrap: true);
        heading.TextAlignment = TextAlignment.Center;
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level1);
        panel.Children.Add(heading);

        var promise = TourLayout.Text(Loc.L("A short tour shows you how to use everything. You try each action yourself. It takes about ten minutes."),
                                      15, null, KrColor.TextPrimary, true);
        promise.TextAlignment = TextAlignment.Center;
        promise.Margin = KrLayout.Pad(0, 8);
        panel.Children.Add(promise);

        // The primary action goes first and is the default, so Enter starts the tour.
        var takeTour = new KrButton(Loc.L("Open the Tour"), KrButtonKind.Primary, KrButtonSize.Large)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch, IsDefault = true, Margin = KrLayout.Above(16)
        };
        var skip = new KrButton(Loc.L("Continue without the tour"), KrButtonKind.Secondary, KrButtonSize.Large)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch, IsCancel = true, Margin = KrLayout.Above(8)
        };
        // The callback runs before Close because Close ends ShowDialog in Ask, which reads the
        // answer right away.
        takeTour.Click += (_, _) => { answered(Answer.Tour); window.Close(); };
        // Skip is the cancel button, so pressing Escape also lands here and reports Skip.
        skip.Click += (_, _) => { answered(Answer.Skip); window.Close(); };
        panel.Children.Add(takeTour);
        panel.Children.Add(skip);

        var foot = KrType.Text(Loc.L("You can open it any time from the LorvoLix icon in the notification area."),
                               KrTextStyle.Footnote, KrColor.TextSecondary, wrap: true);
        foot.TextAlignment = TextAlignment.Center;
        foot.Margin = KrLayout.Above(16);
        panel.Children.Add(foot);

        window.Content = new Border { Background = KrMaterials.CanvasBrushFor(window), Child = panel };
        // Screen readers get the promise text as the window's help text.
        AutomationProperties.SetHelpText(window, promise.Text);
        // Focus waits for Loaded, since the button can't take focus before the window is shown.
        window.Loaded += (_, _) => takeTour.Focus();
        return window;
    }
}
