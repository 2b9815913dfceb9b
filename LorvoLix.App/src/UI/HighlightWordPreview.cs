/*
 * Lays a localized sample sentence over a ScreenHighlightSurface and lights its third word with
 * the same look the live overlay would use. Render picks the look and the theme's backdrop and
 * ink, then clears the glow. Placement waits for layout, because word positions are only known
 * after measuring. SchedulePlacement merges every trigger into one dispatcher callback that
 * measures each word against the surface, groups the words into rows and hands the lit word and
 * the rows to the surface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Highlight;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Models;

namespace LorvoLix.App.UI;

/// <summary>
/// A settings preview of the word-by-word highlight: a short sample sentence on a
/// stable surface, its third word lit and glowing — the 3-word stride steady-state of a live
/// read. Non-focusable and announced as an image, so it never interrupts a caret-reading
/// keyboard user: feedback for eyes, nothing in the reading flow.
/// </summary>
public sealed class HighlightWordPreview : Border
{
    /// <summary>
    /// A wrapping row, so a narrow page can break the sample over several lines; PlaceHighlight
    /// turns each line into one sentence rect.
    /// </summary>
    private readonly WrapPanel _line = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };

    private readonly ScreenHighlightSurface _surface = new();
    /// <summary>
    /// Word blocks in sentence order; LitWord indexes into this list.
    /// </summary>
    private readonly List<TextBlock> _words = new();

    // The glow treatment the live overlay would use for the current highlight and theme.
    private ScreenHighlightLook _look = ScreenHighlightLook.For(null, KrTheme.Current);
    /// <summary>
    /// True while a placement callback is queued, so any number of triggers before it runs produce
    /// one placement.
    /// </summary>
    private bool _placeScheduled;

    /// <summary>Index of the word that carries the glow (the stride's third word) — Settings only.</summary>
    public const int LitWord = 2;

    /// <summary>
    /// Builds a new list on every read.
    /// </summary>
    public IReadOnlyList<string> Words => _words.Select(w => w.Text).ToList();

    public RectD ShownWord => _surface.ShownWord;

    public Brush WordFill => _look.Word;

    public HighlightWordPreview()
    {
        MinHeight = 64;
        Padding = KrLayout.Pad(8, 8);
        BorderThickness = new Thickness(1);
        CornerRadius = KrLayout.Round(8);
        IsHitTestVisible = false;
        Focusable = false;

        // Split on spaces with empty entries dropped, so repeated spaces in a translation add no
        // blank words.
        foreach (var word in Loc.L("Each word lights up as it is read").Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var block = KrType.Text(word, KrTextStyle.Body, KrColor.TextMuted);
            block.FontWeight = FontWeights.Normal;
            block.Margin = KrLayout.Pad(6, 3);
            _words.Add(block);
            _line.Children.Add(block);
        }

        // The surface is the first child, so the glow draws beneath the words.
        Child = new Grid { Children = { _surface, _line } };
        AutomationProperties.SetName(this, Loc.L("Highlight preview"));

        // Line layout and App.Styled's deferred font scale both move measured extents after the
        // first render, so the rect recomputes on both: immediate re-renders, changes coalesce
        // to one placement behind the settling layout pass.
        _line.SizeChanged += (_, _) => SchedulePlacement();
        Loaded += (_, _) => SchedulePlacement();
        // Starts with a null hex, like the field initializer, until a caller passes a colour.
        Render(null);
    }

    /// <summary>
    /// Re-reads the theme on every call, so calling it after a theme switch restyles the backdrop,
    /// ink and glow together.
    /// </summary>
    public void Render(string? highlightHex)
    {
        KrThemeKind theme = KrTheme.Current;
        _look = ScreenHighlightLook.For(highlightHex, theme);
        Brush background;
        Brush ink;
        if (theme == KrThemeKind.HighContrast)
        {
            background = SystemColors.WindowBrush;
            ink = SystemColors.WindowTextBrush;
        }
        else
        {
            // The dark/light screen backdrop rule the highlight's own glow reads against,
            // taken from the same policy the live overlay draws from.
            (KrRgba fill, KrRgba textColor) = HighlightPolicy.ScreenBackdrops[theme == KrThemeKind.Dark ? 1 : 0];
            // ScreenBackdrops holds a fill and text pair per index: 1 for the dark theme, 0 for
            // any other theme outside high contrast.
            background = KrColors.Frozen(KrColors.ToColor(fill));
            ink = KrColors.Frozen(KrColors.ToColor(textColor));
        }

        Background = background;
        BorderBrush = theme == KrThemeKind.HighContrast ? SystemColors.WindowTextBrush : KrColors.Brush(KrColor.BorderStrong);
        foreach (var word in _words)
        {
            word.Foreground = ink;
        }

        // The old glow goes at once and is redrawn with the new look after layout, so no stale
        // colour lingers.
        _surface.Clear();
        SchedulePlacement();
    }

    /// <summary>
    /// The preview announces as a labelled image: as a control it would pull focus from the
    /// keyboard reader's caret.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new PicturePeer(this);

    private void SchedulePlacement()
    {
        if (_placeScheduled)
        {
            return;
        }

        _placeScheduled = true;
        // Loaded priority runs after pending layout and render work, so ActualWidth and word
        // positions are settled when PlaceHighlight reads them.
        _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            // Cleared before placing, so a size change during placement queues a fresh callback
            // instead of being lost.
            _placeScheduled = false;
            PlaceHighlight();
        });
    }

    private void PlaceHighlight()
    {
        // Before the row is laid out there is nothing to measure; the later SizeChanged retries.
        if (_words.Count == 0 || _line.ActualWidth <= 0)
        {
            return;
        }

        try
        {
            // Every word's rect in the surface's DIP space; the third carries the glow.
            var wordBounds = _words
                .Select(word => word.TransformToVisual(_surface).TransformBounds(
                    new Rect(0, 0, word.ActualWidth, word.ActualHeight)))
                .ToList();
            // The lit index is clamped to the last word: a two-word translation lights index 1.
            Rect lit = wordBounds[Math.Min(LitWord, wordBounds.Count - 1)];

            // The sentence present is its lines: the strip holds one run, and the strip is what
            // spreads a continuation into per-line darken shapes in the live overlay.
            var lines = wordBounds
                .GroupBy(b => Math.Round(b.Top))
                .Select(line => new RectD(
                    line.Min(b => b.Left), line.Min(b => b.Top),
                    line.Max(b => b.Right) - line.Min(b => b.Left),
                    line.Max(b => b.Bottom) - line.Min(b => b.Top)))
                .ToList();
            // Rows come from rounding each word's top, so tops 7.9 and 8.2 share row 8; each row's
            // rect runs from its leftmost left to rightmost right and topmost top to lowest
            // bottom.
            _surface.Show(new RectD(lit.Left, lit.Top, lit.Width, lit.Height), lines, _look,
                animated: false);
        }
        catch (InvalidOperationException)
        {
            /* No visual root yet (early layout) — the next size change retries. */
        }
    }

    /// <summary>Automation peer announcing the preview as a labelled image, not a control.</summary>
    private sealed class PicturePeer : System.Windows.Automation.Peers.FrameworkElementAutomationPeer
    {
        public PicturePeer(HighlightWordPreview owner) : base(owner) { }

        protected override System.Windows.Automation.Peers.AutomationControlType GetAutomationControlTypeCore()
            => System.Windows.Automation.Peers.AutomationControlType.Image;

        protected override string GetClassNameCore() => nameof(HighlightWordPreview);

        /// <summary>
        /// Null children keep the word blocks out of the automation tree, so the preview reads as
        /// one image.
        /// </summary>
        protected override List<System.Windows.Automation.Peers.AutomationPeer>? GetChildrenCore() => null;
    }
}
