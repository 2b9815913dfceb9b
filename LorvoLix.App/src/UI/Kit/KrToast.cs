/*
 * Builds a notification card as a Border holding a vertical stack: a title line with an optional
 * status icon, a title and room for a dismiss button, then an optional table of shortcut chips,
 * optional body text and an action row that stays hidden until a button is added. Whether a body
 * or shortcuts are present makes the toast "standalone", which picks a larger title style and
 * wider padding. The constructor sets the automation name from SpokenText and makes the toast a
 * live region, assertive for kinds KrStatusRules treats as severe and polite otherwise. The With
 * methods restyle after construction, and Announce re-sets the name and raises the live-region
 * event.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Settings;

namespace LorvoLix.App.UI.Kit;

/// <summary>
/// A labelled shortcut row; the extra constructors turn a Hotkey or a combination string into a key
/// list with KrKeys.Of.
/// </summary>
public sealed record KrToastShortcut(string Label, IReadOnlyList<string> Keys)
{
    public KrToastShortcut(string label, Hotkey hotkey)
        : this(label, KrKeys.Of(hotkey))
    {
    }

    public KrToastShortcut(string label, string combination)
        : this(label, KrKeys.Of(combination))
    {
    }
}

public class KrToast : Border
{
    private readonly Grid _titleLine;
    private readonly StackPanel _stack;
    private readonly StackPanel _actions;
    private readonly TextBlock _title;
    private readonly TextBlock? _body;

    public KrToast(
        string title,
        KrStatusKind kind = KrStatusKind.None,
        string? body = null,
        IReadOnlyList<KrToastShortcut>? shortcuts = null,
        double maxWidth = 440)
    {
        Kind = kind;

        // A body of null does not count, but an empty string does: it makes the toast standalone
        // even though no body text is added below.
        var standalone = body != null || (shortcuts is { Count: > 0 });
        var hc = KrTheme.IsHighContrast;

        _title = KrType.Text(title, standalone ? KrTextStyle.Headline : KrTextStyle.Body);
        _title.VerticalAlignment = VerticalAlignment.Center;
        if (hc)
        {
            _title.Foreground = SystemColors.WindowTextBrush;
        }

        // Three columns: icon (auto), title (takes the rest), and column 2 for the dismiss button
        // AddDismiss may place later.
        _titleLine = new Grid();
        _titleLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _titleLine.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _titleLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        if (KrStatusIcon.For(kind, 16) is { } icon)
        {
            icon.Margin = KrLayout.After(KrSpacing.X12);
            icon.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(icon, 0);
            _titleLine.Children.Add(icon);
        }

        Grid.SetColumn(_title, 1);
        _titleLine.Children.Add(_title);

        _stack = new StackPanel { MaxWidth = maxWidth };
        _stack.Children.Add(_titleLine);

        if (shortcuts is { Count: > 0 })
        {
            // Two columns per row: the label stretches and its key chip sits right-aligned in the
            // auto-sized column.
            var grid = new Grid { Margin = KrLayout.Above(KrSpacing.X12) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            for (var i = 0; i < shortcuts.Count; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var label = KrType.Text(shortcuts[i].Label, KrTextStyle.Body);
                label.VerticalAlignment = VerticalAlignment.Center;
                // The first row gets no top gap; later rows sit X8 below the row above, and X16 on
                // the right keeps the label clear of its chip.
                label.Margin = KrLayout.Edges(0, i == 0 ? 0 : KrSpacing.X8, KrSpacing.X16, 0);
                if (hc)
                {
                    label.Foreground = SystemColors.WindowTextBrush;
                }

                var chip = new KrShortcut(shortcuts[i].Keys)
                {
                    Margin = KrLayout.Above(i == 0 ? 0 : KrSpacing.X8),
                    HorizontalAlignment = HorizontalAlignment.Right,
                };

                Grid.SetRow(label, i);
                Grid.SetRow(chip, i);
                Grid.SetColumn(chip, 1);
                grid.Children.Add(label);
                grid.Children.Add(chip);
            }

            _stack.Children.Add(grid);
        }

        if (!string.IsNullOrEmpty(body))
        {
            // A hairline separates the body only when a shortcut table sits above it; its padding
            // then supplies the gap, so the body margin is zero.
            if (shortcuts is { Count: > 0 })
            {
                var rule = KrLayout.Hairline();
                rule.Margin = KrLayout.Pad(0, KrSpacing.X12);
                _stack.Children.Add(rule);
            }

            _body = KrType.Text(body, KrTextStyle.Subheadline, KrColor.Subhead);
            _body.Margin = shortcuts is { Count: > 0 } ? new(0) : KrLayout.Above(KrSpacing.X4);
            if (hc)
            {
                _body.Foreground = SystemColors.WindowTextBrush;
            }
            _stack.Children.Add(_body);
        }

        // Collapsed until AddAction runs, so a toast with no actions takes no space for the row.
        _actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = KrLayout.Above(KrSpacing.X16),
            Visibility = Visibility.Collapsed,
        };
        _stack.Children.Add(_actions);

        KrFloatingSurface.ApplySurface(
            this,
            18,
            standalone ? KrLayout.All(KrSpacing.X24) : KrLayout.Pad(KrSpacing.X16, KrSpacing.X12));
        Child = _stack;
        HorizontalAlignment = HorizontalAlignment.Left;

        AutomationProperties.SetName(this, SpokenText);
        AutomationProperties.SetLiveSetting(
            this,
            KrStatusRules.IsSevere(kind) ? AutomationLiveSetting.Assertive : AutomationLiveSetting.Polite);
    }

    public KrStatusKind Kind { get; }

    public string Title => _title.Text;

    public string? Body => _body?.Text;

    /// <summary>
    /// Joins title and body with Pause before passing them to KrStatusRules.Spoken; for example
    /// "Saved" and "Open again" become "Saved. Open again", while "Done!" becomes "Done! Open
    /// again".
    /// </summary>
    public string SpokenText =>
        KrStatusRules.Spoken(Kind, string.IsNullOrEmpty(Body) ? Title : Title + Pause(Title) + Body);

    private static string Pause(string title)
    {
        // An empty title, or one ending in anything other than these characters, gets ". " so the
        // two parts are read as separate sentences.
        return title.Length > 0 && ".…!?:".Contains(title[^1]) ? " " : ". ";
    }

    public KrToast WithTitleStyle(KrTextStyle style)
    {
        // The high-contrast foreground is set after the style is applied, so it takes precedence
        // over any colour the style sets.
        KrType.Apply(_title, style);
        if (KrTheme.IsHighContrast)
        {
            _title.Foreground = SystemColors.WindowTextBrush;
        }
        return this;
    }

    public KrToast WithFullContrastBody()
    {
        // Does nothing when there is no body or under high contrast, where the body already uses
        // WindowTextBrush.
        if (_body != null && !KrTheme.IsHighContrast)
        {
            _body.Foreground = KrColors.Brush(KrColor.Content);
        }
        return this;
    }

    public KrButton? DismissButton { get; private set; }

    public KrButton AddAction(string label, KrButtonKind kind = KrButtonKind.Secondary)
    {
        var button = new KrButton(label, kind);
        // Only buttons after the first get a leading gap, so the row stays flush right.
        if (_actions.Children.Count > 0)
        {
            button.Margin = KrLayout.Before(KrSpacing.X8);
        }
        _actions.Children.Add(button);
        _actions.Visibility = Visibility.Visible;
        return button;
    }

    public KrButton AddDismiss(Action onDismiss)
    {
        ArgumentNullException.ThrowIfNull(onDismiss);
        // Calling again returns the existing button and ignores the new callback; only the first
        // onDismiss is ever wired.
        if (DismissButton != null)
        {
            return DismissButton;
        }

        DismissButton = KrButton.Icon("\uE711", Loc.L("Dismiss"), KrButtonKind.Plain, KrButtonSize.Small);
        DismissButton.Margin = KrLayout.Before(KrSpacing.X12);
        DismissButton.VerticalAlignment = VerticalAlignment.Top;
        DismissButton.Click += (_, __) => onDismiss();
        // Column 2 of the title line keeps the button to the right of the title, aligned to the
        // top if the title wraps.
        Grid.SetColumn(DismissButton, 2);
        _titleLine.Children.Add(DismissButton);
        return DismissButton;
    }

    public void Announce()
    {
        // The name is set again before the event so screen readers read the current SpokenText.
        AutomationProperties.SetName(this, SpokenText);
        KrAnnounce.LiveRegionChanged(this);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new KrToastPeer(this);

    /// <summary>
    /// Reports the toast to UI Automation as a Group with class name KrToast instead of the default
    /// peer's values.
    /// </summary>
    private sealed class KrToastPeer(KrToast owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;
        protected override string GetClassNameCore() => "KrToast";
    }
}
