/*
 * Lays out text in a floating pane and keeps its highlights in step with the reader. SetText
 * builds one Paragraph per ParagraphMap entry and keeps them in _blocks, so plain-text offsets map
 * to document positions through PointerAtOffset and back through OffsetForPointer. Highlight
 * stores the current word and sentence, recolours the word, scrolls it into view and queues one
 * dispatcher pass that draws boxes on the ScreenHighlightSurface beneath the transparent text.
 * Manual scrolling pauses the follow for a grace period. Public calls run on the UI thread through
 * RunOnUi.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LorvoLix.App.Platform;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core;
using LorvoLix.Core.Highlight;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Models;
using LorvoLix.Core.Reader;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Support;
using LorvoLix.Core.Typography;
using TextRange = LorvoLix.Core.Models.TextRange;

namespace LorvoLix.App.UI;

/// <summary>The floating reading pane on Windows: a paper-styled page of the spoken text that follows the reader,
/// inks the current word and highlights the current sentence.</summary>
public sealed class ReadingPaneWindow : Window {
    /// <summary>
    /// The starting size; PositionOnPrimaryScreen uses these values to place the window before it
    /// is first shown.
    /// </summary>
    private const double DesignWidth = 720d;
    private const double DesignHeight = 480d;
    private const double MinimumWidth = 420d;
    private const double MinimumHeight = 260d;
    private const double EdgeMargin = 40d;
    /// <summary>
    /// Distance in device-independent units from the viewport's top and bottom edges inside which
    /// the current word still counts as visible.
    /// </summary>
    private const double ScrollMargin = 8d;
    /// <summary>
    /// Opacity of the page-coloured brush that shades the lines outside the focus band.
    /// </summary>
    private const double LineFocusDim = 0.62;
    private readonly RichTextBox _richText;
    private readonly Border _page = new Border();
    private readonly Grid _textArea;
    private readonly ScreenHighlightSurface _surface;
    // The page's toolbar and its document state, held so a look change can repaint the page.
    private ReadingPaneToolbar _toolbar;
    /// <summary>
    /// Stays null until ShowToolbar runs; BuildPage then falls back to default settings.
    /// </summary>
    private ReadingPaneToolbarState _toolbarState;
    private ReadingPageLook _look;
    private bool _paper;
    private string _highlightHex;
    /// <summary>
    /// The constant is declared further down; const fields resolve regardless of their order in the
    /// class.
    /// </summary>
    private double _fontSize = AppSettingsFallbackSize;
    private FontFamily _family = ReadingTextStyle.FamilyFor(null);
    private string _fontName = "system";
    /// <summary>
    /// Splits _plainText into paragraphs. It is null until the first SetText, and several methods
    /// treat null as "no text yet".
    /// </summary>
    private ParagraphMap _map;
    /// <summary>
    /// Indexed in step with _map.Paragraphs: block i holds paragraph i. PointerAtOffset and
    /// OffsetForPointer depend on that order.
    /// </summary>
    private readonly List<Paragraph> _blocks = new List<Paragraph>();
    private string _plainText = string.Empty;
    /// <summary>
    /// Half-open character ranges in _plainText. _inked records which range currently carries the
    /// word brush, so ApplyWordInk can restore it.
    /// </summary>
    private (int start, int end)? _word;
    private (int start, int end)? _sentence;
    private (int start, int end)? _inked;
    /// <summary>
    /// Width of the sample line in the current font. ApplyColumn uses it to size the centred
    /// reading column.
    /// </summary>
    private double _measureWidth;
    /// <summary>
    /// Set by the first Present, so later calls leave a window the user has moved where it is.
    /// </summary>
    private bool _hasPositioned;
    private DyslexiaPaneOptions? _dyslexia;
    /// <summary>
    /// Receives the plain-text offset of the start of the clicked word.
    /// </summary>
    public Action<int> OnWordClicked { get; set; }
    /// <summary>
    /// The setter only stores the value. Runs, line spacing and the focus band pick it up at the
    /// next SetText.
    /// </summary>
    public DyslexiaPaneOptions? Dyslexia {
        get { return _dyslexia; }
        set { _dyslexia = value; }
    }
    // The line-focus reading aid over the text area: a dim above and a dim below
    // the current line. The canvas is hit-test-invisible and stays collapsed
    // unless the dyslexia options turn the aid on.
    private readonly Canvas _lineFocus = new Canvas{ IsHitTestVisible = false, Visibility = Visibility.Collapsed};
    /// <summary>
    /// _dimAbove stays pinned at the canvas origin. Only _dimBelow's top moves, in
    /// UpdateLineFocusBand.
    /// </summary>
    private readonly System.Windows.Shapes.Rectangle _dimAbove = new System.Windows.Shapes.Rectangle();
    private readonly System.Windows.Shapes.Rectangle _dimBelow = new System.Windows.Shapes.Rectangle();
    /// <summary>
    /// Press state recorded in the preview handlers. The release handler compares against it to
    /// tell a click from a drag.
    /// </summary>
    private Point? _pressedAt;
    private int _pressClickCount;
    private ModifierKeys _pressModifiers;

    private const double AppSettingsFallbackSize = 22d;

    public ReadingPaneWindow() {
        Title = Loc.L("Reading pane");
        Width = DesignWidth;
        Height = DesignHeight;
        MinWidth = MinimumWidth;
        MinHeight = MinimumHeight;
        Topmost = true;
        ShowActivated = false;
        ShowInTaskbar = true;
        ResizeMode = ResizeMode.CanResize;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Clipped so highlight boxes and dims that reach past the viewport do not paint over the
        // toolbar.
        var textArea = new Grid{ ClipToBounds = true};
        _textArea = textArea;
        var surface = new ScreenHighlightSurface{ ClipToBounds = true};
        _surface = surface;
        _toolbar = new ReadingPaneToolbar();
        // Starts on the paper look with no custom highlight colour, matching _paper below.
        _look = ReadingPageLook.Current(true, null);
        _paper = true;
        _richText = new RichTextBox {
            IsReadOnly = true,
            IsReadOnlyCaretVisible = false,
            IsUndoEnabled = false,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            // Transparent, so the highlight surface beneath the text shows through.
            Background = Brushes.Transparent
        };
        _richText.SetValue(AutomationProperties.NameProperty, Loc.L("Reading text"));
        _richText.Document = BuildDocument();
        // Preview handlers see the press and release before the RichTextBox uses them for its own
        // selection.
        _richText.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
        _richText.PreviewMouseLeftButtonUp += OnPreviewMouseLeftButtonUp;
        // Direct manipulation is the reader taking over: the wheel, the keyboard,
        // and dragging the text surface's scrollbar.
        _richText.PreviewMouseWheel += (_, _) => NoteManualScroll();
        _richText.PreviewKeyDown += (_, e) => {
            if (e.Key is Key.Up or Key.Down or Key.PageUp or Key.PageDown or Key.Home or Key.End) {
                NoteManualScroll();
            }
        };
        // The scrollbar thumb's DragStarted is a routed event, so the handler on the text box
        // catches it as it bubbles up.
        _richText.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, _) => NoteManualScroll()));
        // Scrollbar commands (its line and page buttons) count as manual scrolling too.
        CommandManager.AddPreviewExecutedHandler(_richText, (_, e) => {
            if (IsScrollBarCommand(e.Command)) {
                NoteManualScroll();
            }
        });
        // Fires for programmatic scrolls too, so highlight boxes and the band follow every offset
        // change.
        _richText.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnTextScrolled));
        // A resize changes line breaks. The order matters: the cached boxes are invalidated, the
        // column is recomputed, the band moves, then a fresh unanimated highlight pass is queued.
        _richText.SizeChanged += (_, _) => {
            InvalidateBoxes();
            ApplyColumn();
            RefreshLineFocusBand();
            ScheduleHighlight(animated: false);
        };
        _dimAbove.SetValue(System.Windows.Controls.Canvas.LeftProperty, 0d);
        _dimAbove.SetValue(System.Windows.Controls.Canvas.TopProperty, 0d);
        _dimBelow.SetValue(System.Windows.Controls.Canvas.LeftProperty, 0d);
        _lineFocus.Children.Add(_dimAbove);
        _lineFocus.Children.Add(_dimBelow);
        // The order of children sets the z-order: highlight surface at the bottom, text above it,
        // focus dims on top.
        textArea.Children.Add(surface);
        textArea.Children.Add(_richText);
        textArea.Children.Add(_lineFocus);
        Content = _page;
        BuildPage();
        // KrMaterials calls Rebuild whenever the window's material changes.
        KrMaterials.Follow(this, KrBackdrop.None, Rebuild);
        // Closing is cancelled, so the window object can be shown again after a user close.
        Closing += OnWindowClosing;
    }

    public void SetText(string text, string fontName, double fontSize) {
        // The whole update runs synchronously on the UI thread. A caller on another thread blocks
        // until it finishes.
        RunOnUi(() => {
            var value = text ?? string.Empty;
            // The same text again keeps the scroll position and the current word;
            // different text starts at the top.
            var sameText = value.Length > 0 && value== _plainText;
            // Read before the document is replaced, because the new document resets the offset.
            var scroll = _richText.VerticalOffset;
            _plainText = value;
            if (!sameText) {
                _word = null;
                _sentence = null;
                _inked = null;
                _surface.Clear();
            }
            // The document is rebuilt, so no run carries the old word brush any more. ApplyWordInk
            // must not try to restore it.
            _inked = null;
            _fontSize = fontSize <= 0d ? AppSettingsFallbackSize : fontSize;
            _fontName = string.IsNullOrWhiteSpace(fontName) ? "system" : fontName;
            _family = ReadingTextStyle.FamilyFor(_fontName);
            var fontSizeCopy = _fontSize;
            // _blocks is refilled in the loop below, so its indices line up with the new map.
            _map = ParagraphMap.Create(_plainText);
            _blocks.Clear();
            var dyslexia = _dyslexia;
            var document = BuildDocument();
            document.FontFamily = _family;
            document.FontSize = fontSizeCopy;
            document.Foreground = _look.Ink;
            foreach (var paragraph in _map.Paragraphs) {
                // Right-to-left paragraphs get their own flow direction and right alignment, so
                // mixed-direction text lays out per paragraph.
                var rightToLeft = paragraph.Direction == TextDirectionKind.KnownRightToLeft;
                // Line height is the font size times the dyslexia spacing, or 1.6 by default. For
                // example, 22 × 1.6 = 35.2 units per line. BlockLineHeight makes every line use
                // exactly that height.
                var block = new Paragraph{
                    Margin = ReadingPaneRules.ParagraphMargin(fontSizeCopy),
                    LineHeight = fontSizeCopy * (dyslexia?.LineSpacing ?? 1.6),
                    LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                    FlowDirection = rightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                    TextAlignment = rightToLeft ? TextAlignment.Right : TextAlignment.Left
                };
                if (dyslexia is { } options) {
                    // Dyslexia mode splits a paragraph into several runs. This is why
                    // PointerAtOffset walks runs instead of assuming one run per paragraph.
                    ReadingTextStyle.AppendDyslexiaRuns(block, paragraph.Text, fontSizeCopy, options, _family);
                } else {
                    block.Inlines.Add(new Run(paragraph.Text));
                }
                document.Blocks.Add(block);
                _blocks.Add(block);
            }
            _richText.Document = document;
            InvalidateBoxes();
            // Measured after _family and _fontSize are updated, so the column matches the new
            // font.
            _measureWidth = MeasureColumn();
            ApplyColumn();
            _lineFocus.Visibility = _dyslexia is { LineFocus: true}
                ? Visibility.Visible
                : Visibility.Collapsed;
            // The band is zeroed here and redrawn once a word is highlighted.
            ClearLineFocusBand();
            if (!sameText) {
                _richText.ScrollToHome();
            } else {
                // Same text: the old offset, the current word ink and the highlight are restored
                // on the new document.
                _richText.ScrollToVerticalOffset(scroll);
                ApplyWordInk();
                ScheduleHighlight(animated: false, scrollToWord: true);
            }
        });
    }

    // The dyslexia run splitter, exposed for the host tests.
    public static IReadOnlyList<Run> DyslexiaRuns(string segment, double size, DyslexiaPaneOptions options, FontFamily fallback) {
        return ReadingTextStyle.DyslexiaRuns(segment, size, options, fallback);
    }

    // Word ink plus the sentence highlight when a valid sentence range is given.
    public void Highlight(TextRange word, TextRange? sentence) {
        RunOnUi(() => {
            // A word range that is empty or reaches past the text is ignored. An invalid sentence
            // is dropped rather than rejecting the call. With a text of 10 characters, location 8
            // and length 2 (end 10) is accepted.
            if (_map == null || !IsValid(word)) return;
            _word = (word.Location, word.End);
            _sentence = sentence is {} s && IsValid(s) ? (s.Location, s.End) : null;
            ApplyWordInk();
            var start = PointerAtOffset(word.Location);
            if (start != null) {
                // Scrolls before the band is measured, so the band is computed from the word's
                // position after the scroll.
                ScrollPointerIntoView(start);
                UpdateLineFocusBand(start);
            }
            // Animated, unless another request in the same dispatcher turn asks for no animation.
            ScheduleHighlight(animated: true);
        });
    }

    // Highlights a range in the given colour, with no sentence range.
    public void Highlight(TextRange range, RgbaColor color) {
        // Alpha is dropped. For example, R 255, G 0, B 128 gives "#FF0080". The setter repaints
        // only when this differs from the current value.
        HighlightHex = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        Highlight(range, null);
    }

    private bool IsValid(TextRange range) {
        // End is compared with the plain-text length, so a range from an older, longer text is
        // rejected.
        return range.Length > 0 && range.Location >= 0 && range.End <= _plainText.Length;
    }

    // The line-focus band around the line that holds the pointer.
    private void UpdateLineFocusBand(TextPointer pointer) {
        if (_lineFocus.Visibility != Visibility.Visible) {
            return;
        }
        try {
            // The character rectangle is relative to the text box, so its top and bottom are
            // viewport coordinates.
            var rect = pointer.GetCharacterRect(LogicalDirection.Forward);
            if (rect.IsEmpty) {
                return;
            }
            var width = _richText.ActualWidth;
            // The tuple holds the height of the upper dim, the top of the lower dim and the height
            // of the lower dim.
            var band = ReadingPaneRules.LineFocusBand(rect.Top, rect.Bottom, _richText.ActualHeight);
            _dimAbove.Width = width;
            _dimAbove.Height = band.Item1;
            _dimBelow.SetValue(System.Windows.Controls.Canvas.TopProperty, band.Item2);
            _dimBelow.Width = width;
            _dimBelow.Height = band.Item3;
        } catch (System.InvalidOperationException) {
        }
    }

    // A layout change moved the line; the band follows the current word.
    private void RefreshLineFocusBand() {
        if (_lineFocus.Visibility != Visibility.Visible || _word is not {} range) {
            return;
        }
        if (PointerAtOffset(range.start) is {} pointer) {
            UpdateLineFocusBand(pointer);
        }
    }

    public double LineFocusBandTop {
        // The upper dim starts at zero, so its height equals the top of the lit line.
        get { return _dimAbove.Height; }
    }

    /// <summary>The prose surface within this window.</summary>
    public RichTextBox TextSurface {
        get { return _richText; }
    }

    internal static bool IsScrollBarCommand(ICommand command) {
        // Matches only commands owned by ScrollBar, such as its line and page commands.
        return command is RoutedCommand routed && routed.OwnerType == typeof(ScrollBar);
    }

    public bool IsHoldingForManualScroll {
        get { return ReaderIsScrolling; }
    }

    private void ClearLineFocusBand() {
        _dimAbove.Height = 0d;
        _dimBelow.Height = 0d;
    }

    public void Present() {
        RunOnUi(() => {
            // Positioning happens only once, before the first show, so WindowStartupLocation still
            // applies if PositionOnPrimaryScreen falls back to it.
            if (!_hasPositioned) {
                PositionOnPrimaryScreen();
                _hasPositioned = true;
            }
            if (!IsVisible) {
                // UnfocusedShow.Show displays the window, and ShowActivated is false.
                UnfocusedShow.Show(this);
            }
            // Setting Topmost off and on again puts the pane back above other top-most windows.
            Topmost = false;
            Topmost = true;
        });
    }

    public void Hide() {
        // Goes through HideCore rather than calling Hide, which would call this method again
        // without end.
        RunOnUi(HideCore);
    }

    private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
        _pressedAt = e.GetPosition(_richText);
        _pressClickCount = e.ClickCount;
        _pressModifiers = Keyboard.Modifiers;
    }
    private void OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
        var pressedAt = _pressedAt;
        _pressedAt = null;
        // Returns early when no press was recorded, or when no text is loaded.
        if (pressedAt is null || _map == null || _plainText.Length == 0) {
            return;
        }
        var point = e.GetPosition(_richText);
        var clickCount = _pressClickCount;
        // Modifiers held at either the press or the release count.
        var modifiers = _pressModifiers | Keyboard.Modifiers;
        var travel = point- pressedAt.Value;
        // Dispatch after the click so the selection it set is the one read,
        // and only read from the word when the selection is empty, so
        // select-and-copy keeps working.
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            var dragSlop = new Size(SystemParameters.MinimumHorizontalDragDistance, SystemParameters.MinimumVerticalDragDistance);
            if (_map == null || _plainText.Length == 0
                || !ReadingPaneRules.IsReadClick(clickCount, modifiers, travel, dragSlop, _richText.Selection.IsEmpty)) {
                return;
            }
            // snapToText returns the nearest text position even when the point falls between
            // lines.
            var position = _richText.GetPositionFromPoint(point, snapToText: true);
            if (position == null) {
                return;
            }
            var index = OffsetForPointer(position);
            // The click reports the start of the clicked word, not the exact character.
            OnWordClicked?.Invoke(WordStart(index));
        }));
    }

    // The start of the non-whitespace run that ends at `index`.
    private int WordStart(int index) {
        // Walks back from the clamped index while the preceding character is not whitespace. In
        // "read aloud", index 7 moves back to 5, the "a" of "aloud". An index right after a space
        // is returned unchanged.
        var start = Math.Clamp(index, 0, _plainText.Length);
        while (start > 0 && !char.IsWhiteSpace(_plainText[start - 1])) {
            start--;
        }
        return start;
    }

    // Maps a character offset of the plain text to a document position by walking
    // the text runs of its paragraph. Offsets that fall outside a paragraph land
    // on the document end.
    private TextPointer PointerAtOffset(int charOffset) {
        var document = _richText.Document;
        if (document == null || _map == null) {
            return document?.ContentStart;
        }
        // Locate yields the paragraph index and the offset within that paragraph. An index outside
        // _blocks maps to the document end.
        var (paragraph, charInParagraph) = _map.Locate(charOffset);
        if (paragraph < 0 || paragraph >= _blocks.Count) {
            return document.ContentEnd;
        }
        var block = _blocks[paragraph];
        var blockEnd = block.ContentEnd;
        var remaining = 0;
        for (var position = block.ContentStart; position != null && position.CompareTo(blockEnd) < 0; position = position.GetNextContextPosition(LogicalDirection.Forward)) {
            if (position.GetPointerContext(LogicalDirection.Forward) != TextPointerContext.Text) {
                continue;
            }
            var length = position.GetTextRunLength(LogicalDirection.Forward);
            // >= makes an offset exactly at the end of a run resolve inside that run. With runs of
            // 4 and 6 characters and offset 7, the first run is skipped (remaining 4), and the
            // position is 3 characters into the second run.
            if (remaining+ length >= charInParagraph) {
                return position.GetPositionAtOffset(charInParagraph - remaining, LogicalDirection.Forward);
            }
            remaining += length;
        }
        // An offset beyond all of the paragraph's runs lands at the paragraph end.
        return blockEnd;
    }

    private int OffsetForPointer(TextPointer pointer) {
        if (_map == null) {
            return 0;
        }
        for (var index = 0; index < _blocks.Count; index++) {
            var block = _blocks[index];
            // The first block whose bounds contain the pointer wins. A pointer on a boundary
            // belongs to the earlier block.
            if (pointer.CompareTo(block.ContentStart) >= 0 && pointer.CompareTo(block.ContentEnd) <= 0) {
                // The character count from the block start to the pointer becomes the local
                // offset, and GlobalOffset turns it into a plain-text offset.
                var characters = new System.Windows.Documents.TextRange(block.ContentStart, pointer).Text.Length;
                return Math.Clamp(_map.GlobalOffset(index, characters), 0, _plainText.Length);
            }
        }
        // A pointer outside every block maps to the end of the text.
        return Math.Clamp(_plainText.Length, 0, _plainText.Length);
    }

    private System.Windows.Documents.TextRange MakeRange(int start, int end) {
        var from = PointerAtOffset(start);
        var to = PointerAtOffset(end);
        // Returns null when either end cannot be mapped. Callers skip the update in that case.
        return from == null || to == null ? null : new System.Windows.Documents.TextRange(from, to);
    }

    // The pane follows the reader; it re-centres only when the pointer has run
    // off either edge of the viewport.
    private void ScrollPointerIntoView(TextPointer pointer) {
        if (ReaderIsScrolling) {
            return;
        }
        try {
            var rect = pointer.GetCharacterRect(LogicalDirection.Forward);
            if (rect.IsEmpty) {
                return;
            }
            var viewport = _richText.ViewportHeight;
            if (viewport <= 0d) {
                return;
            }
            // The word counts as off-screen if its top is within 8 units of the viewport top, or
            // its bottom within 8 units of the bottom.
            var above = rect.Top < ScrollMargin;
            var below = rect.Bottom > viewport- ScrollMargin;
            if (!above && !below) {
                return;
            }
            // The offset that centres the word. With viewport 400 and a word at top 420 and height
            // 30, target = 420 − (400 − 30) / 2 = 235, so the word's top lands at 185, with 185
            // units left above and below it.
            var target = rect.Top - (viewport- rect.Height) / 2d;
            _richText.ScrollToVerticalOffset(_richText.VerticalOffset + target);
        } catch (InvalidOperationException) {
            // The pointer left the live ranges between the mapping and the measure.
        }
    }

    // The reader's grace window: the wheel, a drag, or the keyboard claims the text
    // area, and the follow stands down until the grace runs out.
    private static readonly TimeSpan ManualScrollGrace = TimeSpan.FromSeconds(6);
    /// <summary>
    /// MinValue means no manual scroll has happened yet, so following is on from the start.
    /// </summary>
    private DateTime _lastManualScroll = DateTime.MinValue;
    private bool ReaderIsScrolling {
        // Compared in UTC, so clock changes between time zones do not stretch or cut the grace.
        get { return DateTime.UtcNow - _lastManualScroll < ManualScrollGrace; }
    }
    private void NoteManualScroll() {
        _lastManualScroll = DateTime.UtcNow;
    }

    private void PositionOnPrimaryScreen() {
        try {
            // The working area is reported in device pixels, and the window uses
            // device-independent units, so each value is divided by the display scale.
            var scale = WindowsDisplayGeometry.ScaleFor(WindowsDisplayGeometry.PrimaryDisplayId);
            if (scale <= 0d) {
                scale = 1d;
            }
            var workingArea = (System.Windows.Forms.Screen.PrimaryScreen ?? System.Windows.Forms.Screen.AllScreens[0]).WorkingArea;
            // At scale 1.5 with a working area at x 0 and 2880 pixels wide, the right edge is
            // 1920. Left is then 1920 − 720 − 40 = 1160.
            var logicalRight = (workingArea.X + workingArea.Width) / scale;
            var logicalCenterY = (workingArea.Y + workingArea.Height / 2.0)/ scale;
            Left = logicalRight - Width - EdgeMargin;
            Top = logicalCenterY - Height / 2d;
        } catch {
            // Without a usable screen report, let Windows centre the pane.
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
    }

    // A user close is cancelled: the pane hides and the host is told it was dismissed.
    public Action OnDismissed {
        get; set;
    }
    private void OnWindowClosing(object sender, CancelEventArgs e) {
        e.Cancel = true;
        // Window.Hide is called directly, because the handler already runs on the UI thread.
        base.Hide();
        OnDismissed?.Invoke();
    }

    // Always called on the UI thread (from RunOnUi).
    private void HideCore() {
        // Calls the Window's own Hide. Calling this class's Hide would send it back through
        // RunOnUi to this method.
        base.Hide();
    }

    private static FlowDocument BuildDocument() {
        // The starting padding. ApplyColumn replaces the side values once the width is known.
        return new FlowDocument {
            PagePadding = new Thickness(32d, 16d, 32d, 16d),
            IsOptimalParagraphEnabled = false
        };
    }

    public static FontFamily FamilyFor(string fontName) {
        return ReadingTextStyle.FamilyFor(fontName);
    }

    private void RunOnUi(Action action) {

        // Prefers the application's dispatcher and uses the window's own when no Application
        // exists.
        var dispatcher = Application.Current?.Dispatcher ?? Dispatcher;
        if (dispatcher.CheckAccess()) {
            action();
            return;
        }
        // A synchronous Invoke, so the caller waits and sees the effect when the call returns.
        dispatcher.Invoke(action);
    }

    public Action<ReadingPaneAction, string> OnAction {
        get; set;
    }
    public Action<bool> OnPaperToggled {
        get; set;
    }

    // The word ink colour ("#RRGGBB"). Only a change repaints the page.
    public string HighlightHex {
        get { return _highlightHex; }
        set {
            RunOnUi(() =>
            {
                // Compared ignoring case, so "#ff0080" after "#FF0080" does not repaint.
                if (string.Equals(_highlightHex, value, StringComparison.OrdinalIgnoreCase)) {
                    return;
                }
                _highlightHex = value;
                ApplyLook();
            });
        }
    }

    // The paper look. Only a change repaints the page.
    public bool Paper {
        get { return _paper; }
        set {
            RunOnUi(() =>
            {
                if (_paper== value) {
                    return;
                }
                _paper = value;
                ApplyLook();
            });
        }
    }

    public ReadingPaneToolbar Toolbar {
        get { return _toolbar; }
    }
    public ScreenHighlightSurface HighlightSurface {
        get { return _surface; }
    }
    public Border Page {
        get { return _page; }
    }

    // The document's current side padding of the reading column.
    public double ColumnMargin {
        // The left and right padding are always set to the same value, so the left one stands for
        // both.
        get { return _richText.Document?.PagePadding.Left ?? 0d; }
    }

    // Copies the toolbar's document state into the page's toolbar.
    public void ShowToolbar(ReadingPaneToolbarState state) {
        RunOnUi(() =>
        {
            _toolbarState = state;
            // The state is also kept so a rebuilt toolbar starts from it.
            _toolbar.Update(state);
        });
    }

    // The page's view: its own toolbar over the text area.
    private void BuildPage() {
        // Every build makes a new toolbar and wires its events again. The old toolbar is dropped
        // along with the old DockPanel.
        _toolbar = new ReadingPaneToolbar();
        _toolbar.ActionRequested += (action, font) => OnAction?.Invoke(action, font);
        _toolbar.PaperToggled += on => {
            Paper = on;
            OnPaperToggled?.Invoke(on);
        };
        // Before any ShowToolbar call, the toolbar shows a fresh AppSettings in the unfocused
        // state.
        _toolbar.Update(_toolbarState ?? ReadingPaneToolbarState.From(new AppSettings(), dyslexiaEntitled: false));
        var stack = new DockPanel{ LastChildFill = true};
        DockPanel.SetDock(_toolbar, Dock.Top);
        _ = stack.Children.Add(_toolbar);
        // The text area moves over from its previous host on a rebuild.
        if (_textArea.Parent is Panel previousHost) {
            previousHost.Children.Remove(_textArea);
        }
        _ = stack.Children.Add(_textArea);
        _page.Child = stack;
        ApplyLook();
    }

    // A material change rebuilds the page and lays out the current text again.
    private void Rebuild() {
        BuildPage();
        // Passes the same text, so SetText takes its same-text branch and keeps the scroll
        // position and the current word.
        if (_plainText.Length > 0) {
            SetText(_plainText, _fontName, _fontSize);
        }
    }

    // The page's look from the shared reading page: page colour, ink, the
    // line-focus dims, the word ink and the highlight.
    private void ApplyLook() {
        _look = ReadingPageLook.Current(_paper, _highlightHex);
        _page.Background = _look.Page;
        _toolbar.Background = _look.Page;
        // The toolbar's separator shows once the text has scrolled more than half a unit.
        _toolbar.ShowsSeparator = _richText.VerticalOffset > 0.5;
        if (_richText.Document is {} document) {
            document.Foreground = _look.Ink;
        }
        // The line-focus dims: the page colour at 62% over the text it shades.
        var dim = new SolidColorBrush(_look.PageColor) { Opacity = LineFocusDim};
        // A frozen brush cannot change, and one brush serves both dims.
        dim.Freeze();
        _dimAbove.Fill = dim;
        _dimBelow.Fill = dim;
        // The word and highlight colours may have changed, so the word is recoloured and the boxes
        // drawn again.
        ApplyWordInk();
        ScheduleHighlight(animated: false);
    }

    // The width of a sample line in the current reading font, for the column.
    private double MeasureColumn() {
        // The sample line contains Latin and Hebrew text. In dyslexia mode it is measured in the
        // bundled Latin face, falling back to the reading family when that face is null.
        return ReadingPage.MeasureWidth(new FormattedText(
            "the quick brown fox jumps over a lazy dog קלי מקריא בקול את הטקסט",
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(_dyslexia == null ? _family : BundledFonts.Latin ?? _family, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            _fontSize,
            _look.Ink,
            VisualTreeHelper.GetDpi(this).PixelsPerDip)
        .WidthIncludingTrailingWhitespace);
    }

    // The reading column, centred by side margins once the pane outgrows it.
    private void ApplyColumn() {
        var document = _richText.Document;
        if (document == null) {
            return;
        }
        // The scrollbar's width is always subtracted, whether or not the bar is showing.
        var viewport = _richText.ActualWidth- SystemParameters.VerticalScrollBarWidth;
        if (viewport <= 0d) {
            return;
        }
        var side = ReadingPage.SideMargin(viewport, _measureWidth, 32d);
        var padding = new Thickness(side, 16d, side, 16d);
        // Leaving an equal padding alone avoids a relayout and keeps the cached boxes valid.
        if (document.PagePadding== padding) {
            return;
        }
        document.PagePadding = padding;
        // The cached boxes are keyed off the same layout state.
        InvalidateBoxes();
    }

    private void OnTextScrolled(object sender, ScrollChangedEventArgs e) {
        _toolbar.ShowsSeparator = _richText.VerticalOffset > 0.5;
        RefreshLineFocusBand();
        ScheduleHighlight(animated: false);
    }

    // The word ink: the previously inked word gets the page ink back, then the
    // current word gets the word ink when the look has one.
    private void ApplyWordInk() {
        // The old range is recoloured only when it still fits the text.
        if (_inked is {} inked && inked.end <= _plainText.Length) {
            MakeRange(inked.start, inked.end)?.ApplyPropertyValue(TextElement.ForegroundProperty, _look.Ink);
        }
        _inked = null;
        // With no word brush in the look, the word keeps the page ink and _inked stays null.
        if (_look.WordInk is not {} wordBrush || _word is not {} word || word.end > _plainText.Length) {
            return;
        }
        MakeRange(word.start, word.end)?.ApplyPropertyValue(TextElement.ForegroundProperty, wordBrush);
        _inked = word;
    }

    // _layoutStamp keys the cached sentence boxes; it bumps whenever the
    // document or its layout changes.
    private int _layoutStamp;

    // Requests collapse into one highlight pass on the dispatcher; the pass
    // animates only if every request since the last pass asked for it.
    private bool _highlightScheduled;
    private bool _scheduledAnimated = true;
    private bool _scheduledScroll;
    /// <summary>
    /// The sentence range and layout stamp that _sentenceContent was built for.
    /// </summary>
    private (int start, int end, int layout)? _sentenceKey;
    private IReadOnlyList<Rect> _sentenceContent = Array.Empty<Rect>();
    private void InvalidateBoxes() {
        _layoutStamp++;
    }
    private void ScheduleHighlight(bool animated, bool scrollToWord = false) {
        // Animation combines with AND and scroll-following with OR. For example, requests with
        // animated true, then false, give an unanimated pass. One request with scrollToWord makes
        // the pass follow the word.
        _scheduledAnimated &= animated;
        _scheduledScroll |= scrollToWord;
        if (_highlightScheduled) {
            return;
        }
        _highlightScheduled = true;
        // Loaded priority runs below the Render priority that layout uses, so the pass measures
        // the updated layout.
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
                var drawAnimated = _scheduledAnimated;
                var follow = _scheduledScroll;
                // Flags are reset before the work, so a request raised during the pass queues a
                // new one.
                _highlightScheduled = false;
                _scheduledAnimated = true;
                _scheduledScroll = false;
                if (follow && _word is {} word) {
                    if (PointerAtOffset(word.start) is {} start) {
                        ScrollPointerIntoView(start);
                        UpdateLineFocusBand(start);
                    }
                }
                // Animation also needs KrMotion.AnimationsEnabled.
                PlaceHighlight(drawAnimated && KrMotion.AnimationsEnabled);
        }));
    }
    private void PlaceHighlight(bool animated) {
        if (_word is not {} word || _map == null) {
            _surface.Clear();
            return;
        }
        var face = FaceMetrics();
        // Boxes are in viewport coordinates. Only the first box is shown, so a word that wraps is
        // marked on its first line.
        var rects = Boxes(word.start, word.end, face);
        if (rects.Count == 0) {
            _surface.Clear();
            return;
        }
        IReadOnlyList<Rect> strip = Array.Empty<Rect>();
        // The sentence's boxes are kept in content coordinates and rebuilt only
        // when the range or the layout changes; a scroll only shifts them.
        if (_sentence is {} s) {
            var key = (s.start, s.end, _layoutStamp);
            if (_sentenceKey != key) {
                var offset = _richText.VerticalOffset;
                // Adding the scroll offset turns viewport boxes into content coordinates. A box at
                // y 50 with offset 200 is stored as 250. After a scroll to 300 it is drawn at −50,
                // above the viewport.
                _sentenceContent = Boxes(s.start, s.end, face).Select(b => Shifted(b, offset)).ToList();
                _sentenceKey = key;
            }
            strip = _sentenceContent.Select(b => Shifted(b, -_richText.VerticalOffset)).ToList();
        }
        GeneralTransform toSurface;
        try {
            // Fails when the two elements share no visual ancestor. The pass then returns and
            // leaves the previous highlight in place.
            toSurface = _richText.TransformToVisual(_surface);
        } catch (InvalidOperationException) {
            return;
        }
        var local = strip.Select(b => ToRectD(toSurface.TransformBounds(b))).ToList();
        _surface.Show(ToRectD(toSurface.TransformBounds(rects[0])), local, _look.Highlight, animated);
    }

    private IReadOnlyList<Rect> Boxes(int start, int end, ReadingFaceMetrics face) {
        var from = PointerAtOffset(start);
        var to = PointerAtOffset(end);
        // clipToRange is set, so each line box stops at the range's ends rather than spanning the
        // full line.
        return from == null || to == null ? Array.Empty<Rect>() : ReadingHighlightGeometry.LineBoxes(from, to, face, blockLineHeight: true);
    }

    // The metrics of the reading face, with the bundled fonts as fallbacks in
    // dyslexia mode.
    private ReadingFaceMetrics FaceMetrics() {
        if (_dyslexia is null) {
            return ReadingFaceMetrics.For(_family, _fontSize);
        }
        // Dyslexia runs may switch to the bundled Latin and Hebrew faces, so their metrics are
        // passed as fallbacks.
        return ReadingFaceMetrics.For(_family, _fontSize, BundledFonts.Latin, BundledFonts.Hebrew);
    }

    private static Rect Shifted(Rect rect, double dy) {
        return new Rect(rect.X, rect.Y + dy, rect.Width, rect.Height);
    }

    private static RectD ToRectD(Rect rect) {
        return new RectD(rect.X, rect.Y, rect.Width, rect.Height);
    }

}
