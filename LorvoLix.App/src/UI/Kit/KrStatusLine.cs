/*
 * Shows a status sentence with an optional leading icon in a two-column grid, and keeps its
 * visibility, accessible name, live setting and spoken text in step. Every change passes through
 * Apply. The constructor and Clear never announce, while Set announces only when Announces is
 * true.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using LorvoLix.Core.Design;

namespace LorvoLix.App.UI.Kit;

/// <summary>
/// The status sentence: a 16-dp status icon leading a text block. It owns its visibility, so a host
/// cannot forget to hide it; nothing shows when there is no text.
/// </summary>
public class KrStatusLine : Grid
{
    /// <summary>
    /// Top alignment with a 2-pixel top margin pins the icon to the top of the sentence when it
    /// wraps.
    /// </summary>
    private readonly Border _icon = new() { VerticalAlignment = VerticalAlignment.Top };
    private readonly TextBlock _text;

    private string _spoken = string.Empty;

    public KrStatusLine(KrStatusKind kind = KrStatusKind.None, string? text = null, bool announces = true)
    {
        Announces = announces;

        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        _icon.Margin = KrLayout.Edges(0, 2, 8, 0);
        _text = KrType.Text(string.Empty, KrTextStyle.Body, tabular: true);

        Grid.SetColumn(_icon, 0);
        Grid.SetColumn(_text, 1);
        Children.Add(_icon);
        Children.Add(_text);

        Apply(kind, text ?? string.Empty, announce: false);
    }

    /// <summary>Whether setting the text announces it to assistive technology.</summary>
    public bool Announces { get; set; }

    public KrStatusKind Kind { get; private set; }

    public string Text => _text.Text;

    /// <summary>What a screen reader speaks for the current line.</summary>
    public string SpokenText => _spoken;

    public void Set(KrStatusKind kind, string text) => Apply(kind, text ?? string.Empty, announce: Announces);

    public void Clear() => Apply(KrStatusKind.None, string.Empty, announce: false);

    /// <summary>
    /// The peer reads _spoken through the lambda at each query, so it reports the current line
    /// rather than the one present when the peer was created.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new KrTextPeer(this, () => _spoken);

    private void Apply(KrStatusKind kind, string text, bool announce)
    {
        Kind = kind;
        _text.Text = text;
        _spoken = KrStatusRules.Spoken(kind, text);
        // Visibility follows the text alone: a kind with empty text still hides the line, while
        // whitespace-only text shows but is never announced.
        Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;

        _icon.Child = KrStatusIcon.For(kind);
        // A collapsed icon leaves the Auto column with no width, so the text starts at the left
        // edge.
        _icon.Visibility = _icon.Child is null ? Visibility.Collapsed : Visibility.Visible;

        var ink = KrStatusRules.Ink(kind);
        _text.Foreground = KrTheme.IsHighContrast ? SystemColors.WindowTextBrush : KrColors.Brush(ink);
        _text.FontWeight = KrStatusRules.IsSevere(kind) ? FontWeights.SemiBold : FontWeights.Normal;

        AutomationProperties.SetName(this, _spoken);
        // Severe kinds interrupt as assertive, and the rest wait as polite.
        AutomationProperties.SetLiveSetting(this, KrStatusRules.IsSevere(kind)
            ? AutomationLiveSetting.Assertive
            : AutomationLiveSetting.Polite);

        // A screen reader hears a result as soon as it arrives.
        if (announce && !string.IsNullOrWhiteSpace(text))
            KrAnnounce.LiveRegionChanged(this);
    }
}
