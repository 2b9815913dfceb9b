/*
 * Builds the proofreading card: a heading, a summary announced as a live region, an optional
 * warning, the corrected text with each change as a clickable link, a scrolling list of check
 * boxes for the listed changes, and a row of action buttons. All change state lives in one map of
 * overrides keyed by change Id, and a change without an entry uses its default. Toggle writes that
 * map, and Render rebuilds the text and resyncs every check box from it, so the links and the
 * boxes always agree. The buttons raise events carrying FinalText, which is computed from the
 * overrides at the moment of the click.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Proofread;
using LorvoLix.Core.Support;
using KColors = LorvoLix.App.UI.Kit.KrColors;
using KType = LorvoLix.App.UI.Kit.KrType;

namespace LorvoLix.App.UI.Proofread;

/// <summary>
/// The corrected text with its changes, each of which can be switched on or off.
/// The text view and the list scroll, so a long passage and a long list stay on the screen.
/// </summary>
public sealed class ProofreadCard : ContentControl
{
    public const double TextWidth = 440;
    public const double MaxTextHeight = 260;
    public const double MaxListHeight = 150;
    readonly ProofreadReview _review;
    readonly bool _canReplace;
    readonly TextBlock _text;
    readonly TextBlock _summary;
    /// <summary>
    /// Only changes the user has toggled have entries here. The value is whether that change is
    /// applied.
    /// </summary>
    readonly Dictionary<int, bool> _overrides = [];
    /// <summary>
    /// ChangeRow fills this while the constructor builds the list, so every later Render can resync
    /// each box with its change.
    /// </summary>
    readonly List<(ProofreadChange Change, CheckBox Box)> _boxes = [];

    public ProofreadCard(ProofreadReview review, bool canReplace = true)
    {
        _review = review;
        _canReplace = canReplace;
        AutomationProperties.SetName(this, Loc.L("Proofreading"));
        var stack = new StackPanel { Width = TextWidth };
        var title = KType.Text(Loc.L("Proofreading"), KrTextStyle.Headline, KrColor.Accent, bold: true);
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        stack.Children.Add(title);

        _summary = KType.Text(ProofreadCardText.Summary(review), KrTextStyle.Callout, KrColor.Accent, true);
        // The summary is a live region, so screen readers hear it when the card announces it.
        AutomationProperties.SetName(_summary, Loc.L("Proofreading is ready") + ". " + _summary.Text);
        AutomationProperties.SetLiveSetting(_summary, AutomationLiveSetting.Polite);
        stack.Children.Add(Spaced(_summary, 4));

        if (ProofreadCardText.Warning(review) is { } warning)
            stack.Children.Add(Spaced(new Border
            {
                Background = KColors.Tint(KrColor.Warning, 0.18),
                CornerRadius = KrLayout.Round(11),
                Padding = KrLayout.All(12),
                Child = KType.Text(warning, KrTextStyle.Callout, KrColor.Accent, true),
            }, 16));

        _text = KType.Text(string.Empty, KrTextStyle.Body, KrColor.Accent, bold: true);
        // The line height is the body size plus 8; for example, a body size of 15 gives 23.
        _text.LineHeight = KType.Size(KrTextStyle.Body) + 8;
        // The direction comes from the original text's base direction, so a right-to-left passage
        // reads right to left whatever its changes are.
        _text.FlowDirection = TextDirection.Base(review.Original) == TextDirectionKind.RightToLeft
            ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        AutomationProperties.SetName(_text, Loc.L("Corrected text"));
        stack.Children.Add(Spaced(new Border
        {
            Background = KColors.Brush(KrColor.BackgroundControl),
            CornerRadius = KrLayout.Round(11),
            Child = SlimScroll(new ScrollViewer
            {
                MaxHeight = MaxTextHeight,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = KrLayout.All(12),
                Content = _text,
            }),
        }, 16));

        // Only the changes ListedChanges returns get a row and a check box. Every change in the
        // segments still appears as a link in the text and can be toggled there.
        var listed = ProofreadCardText.ListedChanges(review);
        if (listed.Count > 0)
        {
            var items = new StackPanel();
            AutomationProperties.SetName(items, Loc.L("Changes"));
            foreach (var change in listed) items.Children.Add(ChangeRow(change));
            stack.Children.Add(Spaced(SlimScroll(new ScrollViewer
            {
                MaxHeight = MaxListHeight,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = items,
            }), 16));
        }

        stack.Children.Add(Spaced(Footer(), 16));
        Content = stack;
        // Render runs last because it fills _text from the review's segments and needs every box
        // to already be in _boxes.
        Render();
    }

    /// <summary>Announce the finished correction to a screen reader.</summary>
    public void Announce()
    {
        try
        {
            // CreatePeerForElement can give null, and in that case no event is raised.
            UIElementAutomationPeer.CreatePeerForElement(_summary)
                ?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
        catch (ElementNotAvailableException) { } // no screen reader is listening: nothing to announce to
    }

    public event Action<string>? ReplaceRequested;
    public event Action<string>? CopyRequested;
    public event Action<string>? SpeakRequested;
    public event Action? CloseRequested;

    /// <summary>
    /// FinalText is computed on every read, so it reflects toggles made after the card was built.
    /// </summary>
    public string FinalText => _review.Text(_overrides);
    internal KrButton? ReplaceButton { get; private set; }
    /// <summary>
    /// Footer sets this during construction; the null-forgiving start only covers the time before
    /// Footer runs.
    /// </summary>
    internal KrButton CopyButton { get; private set; } = null!;

    /// <summary>Whether the Replace button exists: a round trip has no document to put the text back into.</summary>
    internal bool OffersReplace => _canReplace;
    internal ProofreadReview Review => _review;
    internal TextBlock TextView => _text;
    /// <summary>
    /// First throws InvalidOperationException when there is no row for the Id, as for a change that
    /// ListedChanges left out.
    /// </summary>
    internal CheckBox BoxFor(int changeId) => _boxes.First(b => b.Change.Id == changeId).Box;

    /// <summary>
    /// The user's override wins. Without one, the change's own default decides.
    /// </summary>
    bool IsApplied(ProofreadChange change)
        => _overrides.TryGetValue(change.Id, out var applied) ? applied : change.IsAppliedByDefault;

    internal void Toggle(ProofreadChange change, bool? to = null)
    {
        // With no target given, the change flips. A check box passes the state it already shows,
        // so the map follows the box instead of flipping it back.
        _overrides[change.Id] = to ?? !IsApplied(change);
        Render();
    }

    void Render()
    {
        // The inlines are rebuilt from scratch on every call, and the old links and their handlers
        // are dropped with them.
        _text.Inlines.Clear();
        foreach (var segment in _review.Segments)
        {
            if (segment.Change is not { } change)
            {
                _text.Inlines.Add(new Run(segment.Text));
                continue;
            }
            var applied = IsApplied(change);
            var shown = applied ? change.Corrected : change.Original;
            // When the side being shown is empty, as for an applied deletion, a middle dot stands
            // in so there is still something to click. Flagged changes are underlined while
            // unapplied and tinted with the warning colour, stronger when applied (0.35) than when
            // not (0.2). Unflagged changes get the brand tint only when applied.
            var link = new Hyperlink(new Run(shown.Length == 0 ? "·" : shown))
            {
                Foreground = KColors.Brush(KrColor.Accent),
                TextDecorations = change.IsFlagged && !applied ? TextDecorations.Underline : null,
                Background = change.IsFlagged
                    ? KColors.Tint(KrColor.Warning, applied ? 0.35 : 0.2)
                    : applied ? KColors.Brush(KrColor.BrandTint) : Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            AutomationProperties.SetName(link, ProofreadCardText.ChangeLabel(change));
            // The handler captures this change, so each link toggles only its own change.
            link.Click += (_, _) => Toggle(change);
            _text.Inlines.Add(link);
        }
        // The boxes are resynced after every toggle, including one made by clicking a link in the
        // text.
        foreach (var (change, box) in _boxes)
            box.IsChecked = IsApplied(change);
    }

    FrameworkElement ChangeRow(ProofreadChange change)
    {
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row.Children.Add(KType.Text(ProofreadCardText.ChangeLabel(change), KrTextStyle.Subheadline, KrColor.Accent));
        // A flagged change gets "Check this" even when it is also a grammar change. Other grammar
        // changes get "Grammar", and all other kinds get no badge.
        var badge = change.IsFlagged ? Loc.L("Check this") : change.Kind == ProofreadChangeKind.Grammar ? Loc.L("Grammar") : null;
        if (badge != null)
        {
            var tag = KType.Text(badge, KrTextStyle.Caption, KrColor.Accent);
            // In high contrast the badge drops the tints and uses the system window colours with a
            // 1-unit border.
            row.Children.Add(new Border
            {
                Child = tag,
                Background = KrTheme.IsHighContrast ? SystemColors.WindowBrush
                    : change.IsFlagged ? KColors.Tint(KrColor.Warning, 0.25) : KColors.Brush(KrColor.BrandTint),
                BorderBrush = KrTheme.IsHighContrast ? SystemColors.WindowTextBrush : null,
                BorderThickness = new Thickness(KrTheme.IsHighContrast ? 1 : 0),
                CornerRadius = KrLayout.Pill(20),
                Padding = KrLayout.Pad(8, 2),
                Margin = KrLayout.Before(8),
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        var box = new KrCheckBox(row, IsApplied(change)) { Margin = KrLayout.Below(8) };
        // The spoken name adds the badge, for example "label, Grammar", so the badge text inside
        // the row is heard along with the label.
        AutomationProperties.SetName(box, ProofreadCardText.ChangeLabel(change) + (badge != null ? ", " + badge : string.Empty));
        // IsChecked is read after the click has already changed it, so it holds the new state.
        box.Click += (_, _) => Toggle(change, box.IsChecked == true);
        _boxes.Add((change, box));
        return box;
    }

    FrameworkElement Footer()
    {
        var row = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        var speak = new KrButton(Loc.L("Read aloud"), KrButtonKind.Plain);
        speak.Click += (_, _) => SpeakRequested?.Invoke(FinalText);
        var close = new KrButton(Loc.L("Close"), KrButtonKind.Secondary);
        close.Click += (_, _) => CloseRequested?.Invoke();
        // Replace stays disabled when the review has no changes.
        var replace = new KrButton(Loc.L("Replace"), KrButtonKind.Primary) { IsEnabled = _review.HasChanges };
        replace.Click += (_, _) => ReplaceRequested?.Invoke(FinalText);
        // Copy becomes the primary button when there is no Replace button.
        var copy = new KrButton(Loc.L("Copy"), _canReplace ? KrButtonKind.Secondary : KrButtonKind.Primary);
        copy.Click += (_, _) => CopyRequested?.Invoke(FinalText);
        // The order with Replace is read aloud, copy, close, replace; without it, read aloud,
        // close, copy. Either way the primary button ends the row.
        foreach (FrameworkElement element in _canReplace ? (FrameworkElement[])[speak, copy, close, replace] : [speak, close, copy])
        {
            // Every element except the first gets a gap before it.
            if (row.Children.Count > 0) element.Margin = KrLayout.Before(8);
            row.Children.Add(element);
        }
        ReplaceButton = replace;
        CopyButton = copy;
        return row;
    }

    static ScrollViewer SlimScroll(ScrollViewer viewer)
    {
        KrScrollBars.Apply(viewer);
        return viewer;
    }

    static FrameworkElement Spaced(FrameworkElement element, double above)
    {
        element.Margin = KrLayout.Above(above);
        return element;
    }
}
