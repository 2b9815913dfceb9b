/*
 * Shows a text card model's status line, text and actions in a floating, draggable window, and
 * tints the passage the voice is reading. The constructor builds the header, the read-only rich
 * text well and the footer, then subscribes Refresh to the model's Changed event and
 * ApplyHighlight to HighlightChanged, unsubscribing both when the window closes. Refresh updates
 * the status and buttons, and calls ShowText only when the model's shown text differs from what
 * was last laid out. ShowText rebuilds the flow document and the paragraph map, then reapplies the
 * highlight. ApplyHighlight maps the model's offsets to caret positions through PointerAt, and
 * FollowVoice scrolls to them unless a manual scroll was noted within the grace period.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Highlight;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Reader;
using LorvoLix.Core.Summary;
using LorvoLix.Core.Support;
using TextRange = System.Windows.Documents.TextRange;

namespace LorvoLix.App.UI;

/// <summary>
/// A <see cref="TextCardModel"/> in a floating card: a quick translation or a long summary,
/// one shell.
/// </summary>
public sealed class SummaryCardWindow : Window
{
    /// <summary>The fixed card width, before it is shadowed.</summary>
    public const double TextWidth = 520;

    /// <summary>The tallest the translated text may grow before it scrolls.</summary>
    public const double MaxTextHeight = 380;

    /// <summary>How long after the listener manually scrolls the card leaves the view alone.</summary>
    private static readonly TimeSpan ManualScrollGrace = TimeSpan.FromSeconds(6);

    private TextCardModel _model;
    private readonly TextBlock _status;
    private readonly Border _well;
    private readonly RichTextBox _text;
    private readonly KrButton _readAloud;
    private readonly KrButton _copy;
    private readonly KrButton _original;
    private readonly ReadingPaneToolbar? _toolbar;
    private readonly Func<ReadingPaneToolbarState>? _toolbarState;
    /// <summary>
    /// Holds one paragraph per entry of the current ParagraphMap, in the same order, so the index
    /// that Locate returns picks the block that PointerAt walks.
    /// </summary>
    private readonly List<Paragraph> _blocks = [];
    private ParagraphMap? _map;
    /// <summary>
    /// Holds the text last laid out. Refresh compares the model's shown text with it to skip
    /// needless rebuilds, and Range rejects spans that run past its length.
    /// </summary>
    private string _shown = string.Empty;
    /// <summary>
    /// Holds the ranges currently tinted, so the next ApplyHighlight can strip their background and
    /// restore the ink before lighting new ones.
    /// </summary>
    private readonly List<TextRange> _lit = [];
    private readonly Func<(string? Family, double Size, string? Paper)> _look;
    /// <summary>
    /// MinValue puts the last manual scroll far in the past, so the voice is followed from the very
    /// first highlight.
    /// </summary>
    private DateTime _lastManualScroll = DateTime.MinValue;

    /// <summary>Reads the finished text aloud.</summary>
    public Action? OnReadAloud { get; set; }

    /// <summary>Copies what the card shows — the translation or, toggled, the original.</summary>
    public Action<string>? OnCopy { get; set; }

    /// <summary>The card's own Close button or Esc — the host cancels and closes it.</summary>
    public Action? OnCloseRequested { get; set; }

    /// <summary>A reader-owned toolbar control — lookup/summarise on the card's own passage, font.</summary>
    public Action<ReadingPaneAction, string?>? OnToolbarAction { get; set; }

    /// <param name="model">The text card to show.</param>
    /// <param name="look">
    /// The reader's current look — font family (null for the theme sans), size and paper — read
    /// each time the text is laid out, so the card follows the settings.
    /// </param>
    /// <param name="toolbar">
    /// The reader's lookup/summarise/font controls for the card's own surface, shown inside it.
    /// Omit for cards without one.
    /// </param>
    public SummaryCardWindow(TextCardModel model, Func<(string? Family, double Size, string? Paper)> look,
        Func<ReadingPaneToolbarState>? toolbar = null)
    {
        _model = model;
        _look = look;
        _toolbarState = toolbar;
        KrFloatingSurface.ConfigureWindow(this);
        Title = model.Title;
        AutomationProperties.SetName(this, model.Title);

        var heading = KrType.Text(model.Title, KrTextStyle.Heading, KrColor.Ink);
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level1);

        _status = KrType.Text(string.Empty, KrTextStyle.Small, KrColor.InkSecondary);
        _status.Margin = KrLayout.Above(4);
        // A polite live region lets screen readers speak the status without interrupting them;
        // Refresh raises the change itself only once the card is done.
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);
        var titleBlock = new StackPanel { Children = { heading, _status } };

        // The title and the reader's lookup/summarise/font controls share one row when the card
        // has a toolbar.
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(titleBlock);
        if (toolbar != null)
        {
            _toolbar = new ReadingPaneToolbar(false) { Margin = KrLayout.Before(12) };
            // OnToolbarAction is read when the toolbar fires, not when it is built, so a handler
            // the host sets after construction is still reached.
            _toolbar.ActionRequested += (action, font) => OnToolbarAction?.Invoke(action, font);
            Grid.SetColumn(_toolbar, 1);
            header.Children.Add(_toolbar);
        }

        _text = new RichTextBox
        {
            IsReadOnly = true,
            IsDocumentEnabled = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Foreground = KrColors.Brush(KrColor.Ink),
            Padding = KrLayout.Pad(16, 12),
            MaxHeight = MaxTextHeight,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            FocusVisualStyle = null
        };
        KrScrollBars.Apply(_text);
        // A manual scroll — the wheel, a key, or the bar itself — stands the
        // auto-follow down for a while.
        _text.PreviewMouseWheel += (_, _) => NoteManualScroll();
        _text.PreviewKeyDown += (_, e) =>
        {
            // Left and Right only move the caret within a line, so they do not count as a manual
            // scroll.
            if (e.Key is Key.PageUp or Key.PageDown or Key.End or Key.Home or Key.Up or Key.Down)
                NoteManualScroll();
        };
        // A thumb drag, or a command of the scroll bar's own (its arrows and track).
        _text.AddHandler(Thumb.DragStartedEvent,
            new DragStartedEventHandler((_, _) => NoteManualScroll()));
        CommandManager.AddPreviewExecutedHandler(_text, (_, e) =>
        {
            // This matches any routed command owned by ScrollBar, such as the line and page
            // commands its arrows and track raise, so clicking the bar counts like the wheel.
            if (e.Command is RoutedCommand { OwnerType: var owner } && owner == typeof(ScrollBar))
                NoteManualScroll();
        });
        // A resize keeps the document's page padding at zero.
        _text.SizeChanged += (_, _) =>
        {
            if (_text.Document is { } document)
                document.PagePadding = new Thickness(0);
        };
        AutomationProperties.SetName(_text, Loc.L("Card text"));

        // In high contrast the system window colours and a one-unit border replace the themed
        // fill, so the well's edge stays visible.
        _well = new Border
        {
            Width = TextWidth,
            CornerRadius = KrLayout.Round(11),
            Background = KrTheme.IsHighContrast
                ? SystemColors.WindowBrush
                : KrColors.Brush(KrColor.WellBack),
            BorderBrush = KrTheme.IsHighContrast ? SystemColors.WindowTextBrush : null,
            BorderThickness = new Thickness(KrTheme.IsHighContrast ? 1 : 0),
            Child = _text,
            Margin = KrLayout.Above(16),
            Visibility = Visibility.Collapsed                   // shown once there is text
        };
        KrLayout.ClipToRoundedBounds(_well, 11);

        _original = new KrButton(Loc.L("Show original"), KrButtonKind.Plain)
        {
            Visibility = Visibility.Collapsed
        };
        // Only the model's flag flips here; Refresh reads it to choose the button label, the
        // text's accessible name and which text is shown.
        _original.Click += (_, _) => _model.ShowsOriginal = !_model.ShowsOriginal;
        _readAloud = new KrButton(Loc.L("Read aloud"), KrButtonKind.Plain);
        _readAloud.Click += (_, _) => OnReadAloud?.Invoke();
        _copy = new KrButton(Loc.L("Copy"), KrButtonKind.Secondary) { Margin = KrLayout.Before(8) };
        // ShownText is read at click time, so a card toggled to the original copies the original.
        _copy.Click += (_, _) => OnCopy?.Invoke(_model.ShownText);
        var close = new KrButton(Loc.L("Close"), KrButtonKind.Primary) { Margin = KrLayout.Before(8) };
        close.Click += (_, _) => OnCloseRequested?.Invoke();

        var controls = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Children = { _readAloud, _copy, close }
        };
        var footer = new Grid { Margin = KrLayout.Above(16) };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The star column in the middle pushes the read-aloud, copy and close buttons to the right
        // edge, while the original toggle stays in column zero on the left.
        Grid.SetColumn(controls, 2);
        footer.Children.Add(_original);
        footer.Children.Add(controls);

        var panel = new StackPanel { Width = TextWidth, Children = { header, _well, footer } };
        var card = KrFloatingSurface.Surface(panel, 18, KrLayout.All(24));
        // The card drags from anywhere but the text (which selects/scrolls); a press
        // already handled, such as a button's, never drags.
        card.MouseLeftButtonDown += (_, e) =>
        {
            // Presses inside the text box, including on a run within its document, are left for
            // selection and scrolling; IsInside walks up from the source to tell.
            if (e.Handled || e.OriginalSource is DependencyObject src && IsInside(src, _text))
            {
                return;
            }

            try { DragMove(); } catch (InvalidOperationException) { /* released too early */ }
        };
        Content = KrFloatingSurface.Shadowed(card);

        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            // Marking Escape handled at the preview stage keeps the key from reaching the text
            // box; the host decides whether the card actually closes.
            e.Handled = true;
            OnCloseRequested?.Invoke();
        };
        // These subscriptions tie the window to the model's events; the Closed handler removes
        // them so a closed card no longer refreshes.
        _model.Changed += Refresh;
        _model.HighlightChanged += ApplyHighlight;
        Closed += (_, _) =>
        {
            _model.Changed -= Refresh;
            _model.HighlightChanged -= ApplyHighlight;
        };
        UpdateToolbar();
        // The first Refresh lays out whatever text the model already holds, since Changed only
        // reports changes made after this point.
        Refresh();
    }

    /// <summary>The card this window shows.</summary>
    public TextCardModel Model => _model;

    /// <summary>
    /// Shows <paramref name="model"/> in this window in place of the card it held, or lays the
    /// same card out again under the reader's current look.
    /// </summary>
    public void ShowModel(TextCardModel model)
    {
        _model.Changed -= Refresh;
        _model.HighlightChanged -= ApplyHighlight;
        _model = model;
        _model.Changed += Refresh;
        _model.HighlightChanged += ApplyHighlight;
        Title = model.Title;
        AutomationProperties.SetName(this, model.Title);
        _original.Visibility = Visibility.Collapsed;
        Restyle();
    }

    /// <summary>
    /// Places the card centred, just below the top edge of the work area.
    /// </summary>
    public void PlaceTopCentre()
    {
        var area = SystemParameters.WorkArea;
        // Forcing layout gives ActualWidth a measured value when possible; otherwise the fallback
        // below is used.
        UpdateLayout();
        // Before the first measure the actual width is zero; the declared width
        // plus the chrome is the card.
        double width = ActualWidth > 0 ? ActualWidth : TextWidth + 2 * 24;
        // With the fallback width of 520 + 2 × 24 = 568 on a 1920-wide work area, Left is
        // area.Left + 676; a card wider than the area is clamped to its left edge.
        Left = area.Left + Math.Max(0, (area.Width - width) / 2);
        // The shadow margin is subtracted so the visible card, not its shadow, sits 24 below the
        // top of the work area.
        Top = area.Top + 24 - KrFloatingSurface.ShadowMargin;
    }

    /// <summary>Rebuilds the text under the current reader look.</summary>
    public void Restyle()
    {
        // Clearing the remembered text makes Refresh's comparison fail for any non-empty text,
        // forcing a rebuild in the new font, size and tints.
        _shown = string.Empty;
        UpdateToolbar();
        Refresh();
    }

    private void UpdateToolbar()
    {
        if (_toolbar != null && _toolbarState != null)
            _toolbar.Update(_toolbarState());
    }

    private void Refresh()
    {
        bool failed = _model.Phase == TextCardPhase.Failed;
        string line = _model.StatusLine;
        // The old text is compared before it is overwritten, so the announcement fires only when
        // the line really changes.
        bool lineChanged = _status.Text != line;
        _status.Text = line;
        _status.Foreground = KrTheme.IsHighContrast
            ? SystemColors.WindowTextBrush
            : KrColors.Brush(failed ? KrColor.Ink : KrColor.InkSecondary);
        // The status line is the card's announcement, raised once the card is done.
        if (lineChanged && _model.IsDone)
            KrAnnounce.LiveRegionChanged(_status);

        // Read aloud needs a finished card with translated text, whereas copy only needs whatever
        // is currently shown, original or not.
        _readAloud.IsEnabled = _model.IsDone && _model.Text.Length > 0;
        _copy.IsEnabled = _model.ShownText.Length > 0;

        // The original toggle appears only when the model carries an original; from then on only
        // its label changes.
        if (_model.Original != null)
        {
            string label = _model.ShowsOriginal ? Loc.L("Show translation") : Loc.L("Show original");
            _original.Visibility = Visibility.Visible;
            _original.Label = label;
        }
        AutomationProperties.SetName(_text,
            _model.ShowsOriginal ? Loc.L("Original text") : Loc.L("Card text"));

        // An unchanged shown text keeps the current document, and with it the live highlight and
        // the scroll position.
        if (_model.ShownText != _shown)
            ShowText(_model.ShownText);
    }

    /// <summary>
    /// Lays the text out as the reader's own book text: one paragraph per source
    /// paragraph, in the reader's family and size, building the position map while
    /// it does so — which is what lets the highlight below land offset-for-offset.
    /// </summary>
    private void ShowText(string text)
    {
        _shown = text;
        _well.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        var (family, size, paper) = _look();
        // A size of zero or less falls back to 18, which gives a paragraph gap of 10.8 and a line
        // height of 27.
        double fontSize = size > 0 ? size : 18;
        var document = new FlowDocument
        {
            FontFamily = ReadingTextStyle.FamilyFor(family),
            FontSize = fontSize,
            PagePadding = new Thickness(0),
            Foreground = InkBrush
        };
        // The map splits the text into paragraphs and records their offsets; _blocks is rebuilt in
        // step so PointerAt can rely on matching indexes.
        _map = ParagraphMap.Create(text);
        _blocks.Clear();
        foreach (var paragraph in _map.Paragraphs)
        {
            // Each paragraph takes its own direction and alignment, so mixed right-to-left and
            // left-to-right text reads correctly block by block.
            bool rtl = paragraph.Direction == TextDirectionKind.Rtl;
            var block = new Paragraph(new Run(paragraph.Text))
            {
                Margin = new Thickness(0, 0, 0, fontSize * 0.6),
                LineHeight = fontSize * 1.5,
                FlowDirection = rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                TextAlignment = rtl ? TextAlignment.Right : TextAlignment.Left
                // No `Justify`: WPF's justification stretches the spaces inside a line.
            };
            document.Blocks.Add(block);
            _blocks.Add(block);
        }
        // No trailing space under the last block.
        if (_blocks.Count > 0)
            _blocks[^1].Margin = new Thickness(0);
        // The old document goes away with its ranges, so _lit is emptied instead of stripped.
        _text.Document = document;
        _lit.Clear();
        // The help text gives assistive technology the whole shown text as plain text.
        AutomationProperties.SetHelpText(_text, text);
        ApplyHighlight();    // the flow document just rebuilt; restore what the voice names
    }

    /// <summary>
    /// Names the passage the voice is reading: the engine's sentence and, as it
    /// names one, its word — ranges are positions in the shown text, the same units
    /// the reader's position map uses. While the original is shown nothing is lit;
    /// the highlight returns with the translation.
    /// </summary>
    private void ApplyHighlight()
    {
        // Clearing the background and restoring the ink on every lit range resets the document to
        // plain text before anything new is tinted.
        foreach (var range in _lit)
        {
            range.ApplyPropertyValue(TextElement.BackgroundProperty, null);
            range.ApplyPropertyValue(TextElement.ForegroundProperty, InkBrush);
        }
        _lit.Clear();
        // Nothing is lit while the original is shown, when the model reports no highlight, or
        // before any text has been mapped; the highlight carries a sentence and an optional word.
        if (_model.ShowsOriginal || _model.Highlight is not (var sentence, var word) || _map is null)
            return;

        var (sentenceBrush, wordBrush, wordInk) = HighlightBrushes();
        // A sentence span that cannot be mapped, such as a stale one, leaves the view unscrolled.
        if (Range(sentence) is not { } sentenceRange)
            return;
        sentenceRange.ApplyPropertyValue(TextElement.BackgroundProperty, sentenceBrush ?? wordBrush);
        if (sentenceBrush is null && wordInk is not null)
            sentenceRange.ApplyPropertyValue(TextElement.ForegroundProperty, wordInk);
        _lit.Add(sentenceRange);
        // A word is tinted only when the palette yields a sentence tint, so in high contrast only
        // the sentence is marked.
        if (word is { } wordSpan && sentenceBrush is not null)
        {
            var wordRange = Range(wordSpan);
            if (wordRange is not null)
            {
                wordRange.ApplyPropertyValue(TextElement.BackgroundProperty, wordBrush);
                if (wordInk is not null)
                    wordRange.ApplyPropertyValue(TextElement.ForegroundProperty, wordInk);
                _lit.Add(wordRange);
            }
        }
        // The view follows the start of the sentence, not the word, so it moves once per sentence
        // rather than once per word.
        FollowVoice(sentenceRange.Start);
    }

    private void NoteManualScroll() => _lastManualScroll = DateTime.UtcNow;

    private static Brush InkBrush => KrTheme.IsHighContrast
        ? SystemColors.WindowTextBrush : KrColors.Brush(KrColor.Ink);

    /// <summary>
    /// Brings the line the voice is reading into view: a passage already inside the
    /// view, clear of its edges, is left where it is; otherwise it is centred. For a
    /// while after a manual scroll the view is left alone.
    /// </summary>
    private void FollowVoice(TextPointer at)
    {
        // With the six-second grace, a wheel turn four seconds ago leaves the view alone, while
        // one seven seconds ago lets it follow again.
        if (DateTime.UtcNow - _lastManualScroll < ManualScrollGrace) return;
        // Asynchronously, once the new highlight has been laid out — far cheaper
        // than flushing layout synchronously on every highlight change.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            try
            {
                var caret = at.GetCharacterRect(LogicalDirection.Forward);
                double viewport = _text.ViewportHeight;
                // An empty rectangle means the pointer has no layout yet, for instance after the
                // document was replaced, so there is nothing to measure against.
                if (caret.IsEmpty || viewport <= 0) return;
                // The margin is twice the caret's height, capped at a quarter of
                // the view.
                double margin = Math.Min(viewport / 4, caret.Height * 2);
                // For a 300-high viewport and a 20-high caret the margin is min(75, 40) = 40, so a
                // caret whose top lies between 40 and 240 stays put.
                if (caret.Top >= margin && caret.Bottom <= viewport - margin) return;
                // This offset centres the caret: one with its top at 290 in that viewport scrolls
                // by 290 − 140 = 150, leaving it between 140 and 160.
                _text.ScrollToVerticalOffset(
                    _text.VerticalOffset + caret.Top - (viewport - caret.Height) / 2);
            }
            catch (InvalidOperationException)
            {
                // A vanishingly rare layout race; leaving the scroll where it is
                // costs one missed follow, never more.
            }
        });
    }

    private TextRange? Range(LorvoLix.Core.Models.TextRange range)
    {
        // A span reaching past the shown length, such as location 95 with length 10 in 100
        // characters, belongs to text that has since changed; empty spans are also rejected.
        if (range.Length <= 0 || range.End > _shown.Length)
            return null;                              // stale report, text already changed
        var start = PointerAt(range.Location);
        var end = PointerAt(range.End);
        return start is null || end is null ? null : new TextRange(start, end);
    }

    /// <summary>
    /// The sentence/word tints from the reader's highlight policy, laid over the card's
    /// well; the system highlight colours in high contrast.
    /// </summary>
    private (Brush? Sentence, Brush Word, Brush? WordInk) HighlightBrushes()
    {
        if (KrTheme.IsHighContrast)
            return (null, SystemColors.HighlightBrush, SystemColors.HighlightTextBrush);
        // The palette is built from the reader's paper, against the well's opaque fill and ink, so
        // the tints contrast with the card rather than with the page.
        var appearance = KrTheme.AppearanceOf(KrTheme.Current);
        var palette = HighlightPolicy.Palette(
            HighlightPolicy.BaseColor(_look().Paper, appearance),
            HighlightBackdrop.OnPage(KrPalette.Opaque(KrColor.WellBack, appearance),
                KrPalette.Value(KrColor.Ink, appearance)));
        // The brushes are frozen and rebuilt from the palette on each highlight, so they follow a
        // theme or paper change.
        var sentence = KrColors.Frozen(KrColors.ToColor(palette.Sentence));
        var word = KrColors.Frozen(KrColors.ToColor(palette.Word));
        var wordInk = palette.WordInk is { } ink ? KrColors.Frozen(KrColors.ToColor(ink)) : null;
        return (sentence, word, wordInk);
    }

    /// <summary>
    /// Walks the voice's 0-based position to a caret in the laid-out text via the
    /// position map that laid it out, counting the text runs of its paragraph.
    /// </summary>
    private TextPointer? PointerAt(int offset)
    {
        if (_map is null)
            return null;
        // Locate turns the offset into a paragraph index and an offset within that paragraph; an
        // index with no matching block yields no pointer.
        var (index, within) = _map.Locate(offset);
        if (index < 0 || index >= _blocks.Count)
            return null;
        var block = _blocks[index];
        int walked = 0;
        // Only text runs count toward the offset; element starts and ends are stepped over, since
        // they hold no characters.
        for (var position = block.ContentStart; position is not null && position.CompareTo(block.ContentEnd) < 0;
            position = position.GetNextContextPosition(LogicalDirection.Forward))
        {
            if (position.GetPointerContext(LogicalDirection.Forward) != TextPointerContext.Text)
                continue;
            int run = position.GetTextRunLength(LogicalDirection.Forward);
            // For a paragraph whose single run is "Hello world" (11 characters) and within = 6,
            // the first run satisfies 0 + 11 >= 6 and the pointer lands after "Hello ".
            if (walked + run >= within)
                return position.GetPositionAtOffset(within - walked, LogicalDirection.Forward);
            walked += run;
        }
        // An offset beyond all the paragraph's runs ends at the paragraph's content end, rather
        // than failing.
        return block.ContentEnd;
    }

    private static bool IsInside(DependencyObject source, DependencyObject container)
    {
        // The walk climbs the visual tree for visuals and the logical tree for everything else,
        // because a run inside the document is not a visual and has no visual parent.
        for (var current = source; current != null;
            current = current is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(current)
                : System.Windows.LogicalTreeHelper.GetParent(current))
        {
            if (current == container) return true;
        }
        return false;
    }
}
