/*
 * Builds the opening setup screen from the account's state: a badge for an active trial or else
 * for a named plan, a headline and subheading, a trial note while the trial runs, two rows for the
 * steps ahead, and a hint, all set beside an illustration by Columns. TrialEndsAt decides both the
 * badge and the headline, checking the account's current snapshot against the present time at each
 * call. PlanLabel turns the account's plan string into a display name, or gives null so that no
 * plan badge appears.
 */
namespace LorvoLix.App.UI.Setup;

using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using LorvoLix.App.Platform;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Design;
using LorvoLix.Core.Licensing;
using LorvoLix.Core.Localization;
using Loc = LorvoLix.Core.Localization.Loc;


/// <summary>
/// The screen that opens setup. It names the trial or the plan the account is on, says what the
/// trial includes, and lists the steps that follow.
/// </summary>
internal sealed class SetupWelcomeStep : SetupStepView
{
    public SetupWelcomeStep(SetupEnvironment environment) : base(environment)
    {
        StackPanel stack = new();

        // A trial gets its badge; otherwise the plan is named, when there is one to name.
        if (this.TrialEndsAt() is not null)
        {
            // The trial badge wins over the plan badge; a signed-out account gets neither.
            stack.Children.Add(new KrBadge(Loc.L("Free trial"), KrBadgeTone.Accent, glyph: "\uE734")
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = KrLayout.Below(12),
            });
        }
        else if (this.PlanLabel() is string plan)
        {
            stack.Children.Add(new KrBadge(Loc.L("Plan: {0}", plan), KrBadgeTone.Accent, glyph: "\uE930")
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = KrLayout.Below(12),
            });
        }

        TextBlock headline = KrType.Text(this.StepTitle, KrTextStyle.Title, KrColor.PrimaryText, true);
        // Marked as heading level 1, in keeping with DrawsOwnHeading below.
        AutomationProperties.SetHeadingLevel(headline, AutomationHeadingLevel.Level1);

        stack.Children.Add(headline);
        TextBlock subheading = KrType.Text(Loc.L("Two short steps and LorvoLix is reading to you."), KrTextStyle.Subheading, KrColor.SecondaryText, true);
        subheading.FontWeight = System.Windows.FontWeights.Normal;
        subheading.Margin = KrLayout.Edges(0, 8, 0, 24);
        stack.Children.Add(subheading);

        // Inside the trial the sentence says what it opens and when it ends.
        if (this.TrialEndsAt() is DateTimeOffset ends)
        {
            // The word count comes from the account's last trial offer, or from TrialOffer.Default
            // when there is no account.
            TextBlock trialNote = KrType.Text(
                Loc.L(
                    "Everything in LorvoLix is open until {0}, including about {1} words in the premium voice. No card, and nothing renews by itself.",
                    FreeTrial.EndDescription(ends),
                    FreeTrial.Number(this.Environment.Account?.LastTrialOffer.PremiumWords ?? TrialOffer.Default.PremiumWords)),
                KrTextStyle.Body,
                KrColor.PrimaryText,
                true);
            // The negative top margin pulls the note up into the subheading's bottom margin of 24,
            // leaving a gap of 12.
            trialNote.Margin = KrLayout.Edges(0, -12, 0, 24);
            stack.Children.Add(trialNote);
        }

        stack.Children.Add(Upcoming("\uE767", Loc.L("Voices"), Loc.L("Pick the voices you'll hear, and how fast.")));
        stack.Children.Add(Upcoming("\uE8A5", Loc.L("Comfortable reading"), Loc.L("Text size and highlight color, your way.")));

        System.Windows.UIElement hint = IconNote("\uE713", Loc.L("Nothing here is permanent. It's all in Settings afterwards."));
        ((FrameworkElement)hint).Margin = KrLayout.Above(8);
        stack.Children.Add(hint);

        this.Content = Columns(stack, SetupIllustrations.Reading());
    }



    /// <summary>
    /// Without an active trial, including when signed out, the thank-you headline is shown.
    /// </summary>
    public override string StepTitle =>
        this.TrialEndsAt() is not null ? Loc.L("Your free trial has started") : Loc.L("Thank you for subscribing");

    /// <summary>
    /// When the trial ends, or null when the account is signed out or not in an active trial.
    /// </summary>
    private DateTimeOffset? TrialEndsAt() =>
        this.Environment.Account?.State.Current is { } snapshot
            && snapshot.IsTrialActive(DateTimeOffset.UtcNow)
            ? snapshot.TrialEndsAt
            : null;

    // The headline above is the screen's own heading.
    public override bool DrawsOwnHeading => true;

    public override string ContinueTitle => Loc.L("Let's set it up");
    /// <summary>
    /// The welcome screen offers no Back.
    /// </summary>
    public override bool AllowsBack => false;



    /// <summary>
    /// The screen's text and, if it has one, its illustration side by side.
    /// </summary>
    internal static Grid Columns(System.Windows.UIElement start, System.Windows.UIElement end)
    {
        // Fixed at 696 wide: the text column gets what the 24 gutter and the 264 illustration
        // column leave, 696 − 24 − 264 = 408.
        Grid grid = new() { Width = 696 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(24) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(264) });

        Grid.SetColumn(start, 0);
        Grid.SetColumn(end, 2);
        grid.Children.Add(start);
        grid.Children.Add(end);
        return grid;
    }



    private static System.Windows.UIElement Upcoming(string glyph, string title, string detail)
    {
        // A 36 by 36 pill holding the glyph; in high contrast it gains a border 1 thick in the
        // window text color.
        Border badge = new()
        {
            Width = 36,
            Height = 36,
            CornerRadius = KrLayout.Pill(36),
            Background = KrColors.Opaque(KrColor.SecondaryControlFill),
            BorderBrush = KrTheme.IsHighContrast ? SystemColors.WindowTextBrush : null,
            BorderThickness = new Thickness(KrTheme.IsHighContrast ? 1 : 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Margin = KrLayout.After(12),
            Child = new KrGlyph(glyph, KrType.Size(KrTextStyle.Subheading), KrColors.Brush(KrColor.Accent)),
        };

        StackPanel text = new();
        text.Children.Add(KrType.Text(title, KrTextStyle.Subheading, KrColor.PrimaryText, true));
        TextBlock detailText = KrType.Text(detail, KrTextStyle.Caption, KrColor.SecondaryText, true);
        detailText.Margin = KrLayout.Above(2);
        text.Children.Add(detailText);

        // Docking the badge left lets the text fill the rest of the row.
        DockPanel row = new() { Margin = KrLayout.Below(16) };
        DockPanel.SetDock(badge, System.Windows.Controls.Dock.Left);
        row.Children.Add(badge);
        row.Children.Add(text);

        return row;
    }

    /// <summary>The plan to name, or null — a display name we know, or, on fallback, the shorthand.</summary>
    private string? PlanLabel()
    {
        // Null when signed out, so a missing account and a blank plan both give no label.
        string? name = this.Environment.Account?.State.Current.Plan;
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        // A known plan uses its display name and falls back to the raw string if that is null; an
        // unrecognized plan string is shown as it stands.
        return (SubscriptionPlans.Named(name) is SubscriptionPlan plan
            ? SubscriptionPlans.DisplayName(plan)
            : null) ?? name;
    }
}
