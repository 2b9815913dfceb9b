/*
 * Shows one page of a ReadableDocument as a read-only WPF FlowDocument built from its FlowText
 * blocks, with a ScreenHighlightSurface drawn beneath the RichTextBox. Speech positions come in as
 * section-relative ranges, are mapped through each section's Map to display offsets on a page, and
 * are then turned into TextPointers through the paragraph array kept for the shown page. Highlight
 * and Reveal load the needed page; repaints are coalesced through Schedule into one deferred Place
 * call. Manual scrolling is recorded in a ManualScrollGrace, and Highlight, Schedule and
 * FollowWord check it before moving the view. Mouse, wheel and key handlers turn pages at the
 * scroll ends and report read-from clicks.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.DocumentViewer;
using LorvoLix.Core.Models;
using LorvoLix.Core.Support;
using Brush = System.Windows.Media.Brush;
using FlowDirection = System.Windows.FlowDirection;
using FlowDocument = System.Windows.Documents.FlowDocument;
using FontFamily = System.Windows.Media.FontFamily;
using Point = System.Windows.Point;
using RichTextBox = System.Windows.Controls.RichTextBox;
using Size = System.Windows.Size;
using TextRange = LorvoLix.Core.Models.TextRange;

namespace LorvoLix.App.UI.DocumentViewer;

/// <summary>
/// Editable DOCX / plain-text pages.  A read-only rich-text view of the
/// document's own words, with the screen highlighter beneath them: the
/// document stays exactly as written while speech follows along.
///
/// The spoken word is recoloured in the theme's word ink and boxed by the
/// surface; the sentence's line boxes are drawn with it.  Only the page being
/// shown is built.
/// </summary>
public sealed class FlowPageView : IDocumentPageView
{
    /// <summary>
    /// The body size at which the page is laid out, whatever the document's own
    /// `size=` values say.
    ///
    /// Text is never drawn smaller than this (12pt x its 1.5x body baseline = 18);
    /// declared sizes are scaled up so the document keeps its proportions.
    /// </summary>
    public const double MinimumBodySize = 18;

    /// <summary>
    /// Zoom stays within 0.6x to 3.0x of the laid-out size; each step multiplies by 1.15, so from
    /// 1.0 eight steps up give 1.15^8 ≈ 3.06, clamped to 3.0.
    /// </summary>
    private const double MinZoom = 0.6;
    private const double MaxZoom = 3.0;
    private const double ZoomStep = 1.15;

    // Heading scale is relative to the page's body size, not to an absolute size.
    // Indexed by level 1-6; anything deeper is body.
    private static readonly double[] HeadingScale = { 1.80, 1.50, 1.30, 1.15, 1.10, 1.05 };

    /// <summary>
    /// Left, top, right and bottom padding of every built FlowDocument, in device-independent
    /// pixels; KeepPagePadding restores it if layout replaces it.
    /// </summary>
    private static readonly Thickness PagePadding = new Thickness(48, 32, 48, 48);

    private readonly ReadableDocument _document;
    /// <summary>
    /// Called each time Look() runs, so a Restyle picks up the highlight colour current at that
    /// moment.
    /// </summary>
    private readonly Func<string> _highlightHex;

    /// <summary>
    /// Forced left-to-right so the grid's own layout does not mirror; paragraphs set their own
    /// direction in Paragraph().
    /// </summary>
    private readonly Grid _root = new Grid { FlowDirection = FlowDirection.LeftToRight };
    private readonly ScreenHighlightSurface _surface = new();
    private readonly RichTextBox _box;
    private readonly ScaleTransform _zoom = new(1.0, 1.0);
    /// <summary>
    /// Records manual scrolling; Highlight and Schedule ask it whether following speech may still
    /// move the view, and Reveal resets it.
    /// </summary>
    private readonly ManualScrollGrace _grace = new();
    private readonly FontFamily _family;

    /// <summary>
    /// Starts at -1 so the constructor's LoadPage(0) is not skipped by the same-page guard.
    /// </summary>
    private int _page = -1;
    /// <summary>
    /// Indexed like the shown page's FlowText.Blocks, including paragraphs that sit inside table
    /// cells, so a block index from BlockAt selects its paragraph directly.
    /// </summary>
    private Paragraph[] _paragraphs = Array.Empty<Paragraph>();
    /// <summary>
    /// Reverse of _paragraphs, used by OffsetOfPointer to find which block a hit-tested paragraph
    /// belongs to.
    /// </summary>
    private readonly Dictionary<Paragraph, int> _blockOf = new();

    /// <summary>
    /// Start and end display offsets on the shown page, not spoken offsets; LoadPage clears all
    /// three because they are meaningless on another page.
    /// </summary>
    private (int Start, int End)? _word;
    private (int Start, int End)? _sentence;
    /// <summary>
    /// The range currently painted in word ink, kept so ApplyWordInk can restore page ink there
    /// before painting the next word.
    /// </summary>
    private (int Start, int End)? _inked;
    private ReadingPageLook _look;
    /// <summary>
    /// _scheduled is true while a Place is queued; _scheduledScroll accumulates whether any queued
    /// request asked to follow the word.
    /// </summary>
    private bool _scheduled;
    private bool _scheduledScroll;

    /// <summary>
    /// Set by the preview button-down handler and consumed by OnMouseUp; a button-up with no
    /// recorded press is ignored.
    /// </summary>
    private Point? _pressedAt;
    private int _pressClicks;
    private ModifierKeys _pressModifiers;

    public FlowPageView(ReadableDocument document, Func<string> highlightHex, FontFamily? family = null)
    {
        _document = document;
        _highlightHex = highlightHex;
        _family = family ?? new FontFamily("Segoe UI");
        // Computed before the box is built because the root background and the document ink both
        // come from it.
        _look = Look();

        _box = new RichTextBox
        {
            IsReadOnly = true,          // the document stays exactly as written
            IsReadOnlyCaretVisible = false,
            IsUndoEnabled = false,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Background = System.Windows.Media.Brushes.Transparent,
            LayoutTransform = _zoom,
            FlowDirection = FlowDirection.LeftToRight,
        };
        // Gives screen readers the document title as the text box's accessible name.
        AutomationProperties.SetName(_box, document.Title);

        // Where a click began, so a *drag* -- which also ends with a
        // click-up at the element under the mouse -- cannot be mistaken
        // for a click asking to be read from.
        _box.PreviewMouseLeftButtonDown += (_, e) =>
        {
            _pressedAt = e.GetPosition(_box);
            _pressClicks = e.ClickCount;
            _pressModifiers = Keyboard.Modifiers;
        };
        _box.PreviewMouseLeftButtonUp += OnMouseUp;
        _box.PreviewMouseWheel += (_, e) =>
        {
            // Every wheel tick marks manual scrolling first, even one that turns the page; a
            // negative Delta means scrolling downwards and so asks for the next page (+1).
            _grace.UserScrolled();
            // Once the page is at its foot there is nowhere left to scroll, so
            // the wheel turns to the neighbouring page, as the keyboard does.
            if (e.Delta != 0 && ContinueIntoNeighbour(e.Delta < 0 ? 1 : -1))
                e.Handled = true;
        };
        // Continuation applies to plain arrows, not to ctrl+arrow.  Plain Up/Down
        // and PageUp/PageDown are the only keys that carry the reader off the
        // page, so those are the ones to keep going.
        _box.PreviewKeyDown += (_, e) =>
        {
            // Home and End count as manual scrolling but never turn pages.
            if (e.Key is Key.Up or Key.Down or Key.PageUp or Key.PageDown or Key.Home or Key.End)
                _grace.UserScrolled();
            bool noModifiers = Keyboard.Modifiers == ModifierKeys.None;
            bool followable = noModifiers && e.Key is Key.Up or Key.Down or Key.PageUp or Key.PageDown;
            // Handling the key stops the RichTextBox from also moving the caret or scrolling the
            // page just loaded.
            if (followable
                && ContinueIntoNeighbour(e.Key is Key.Down or Key.PageDown ? 1 : -1))
                e.Handled = true;
        };

        // Dragging the ordinary WPF thumb, unlike wheel/keys/commands, is not
        // seen anywhere else.  Mark the drag where it starts.
        _box.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, _) => _grace.UserScrolled()));
        // The scrollbar arrows and page bands are real command-routed widgets;
        // they must count as the document's own scrolling, not as movement of
        // the speech caret.
        CommandManager.AddPreviewExecutedHandler(_box, (_, e) =>
        {
            // Only commands that ReadingPaneWindow classifies as scrollbar commands mark manual
            // scrolling; other routed commands pass through untouched.
            if (ReadingPaneWindow.IsScrollBarCommand(e.Command))
                _grace.UserScrolled();
        });

        _box.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) =>
        {
            // Scrolling moves the text but not the surface, so the highlight boxes must be
            // recomputed; follow is false so this repaint never scrolls again.
            Schedule(follow: false);
            UpdateVisibleSection();
        }));
        // Keep the page padding whatever the layout does to the document.
        _box.SizeChanged += (_, _) =>
        {
            // A resize reflows the text, which moves line boxes, so the highlight is re-placed
            // without following.
            KeepPagePadding();
            Schedule(follow: false);
        };
        _box.Loaded += (_, _) => KeepPagePadding();

        // The highlight surface lies beneath the text.
        _root.Background = _look.Page;
        // Grid children are drawn in order, so the surface added first lies behind the transparent
        // text box.
        _root.Children.Add(_surface);
        _root.Children.Add(_box);

        // The first page is built immediately, so View always has a document even before any
        // speech arrives.
        LoadPage(0);
    }

    public FrameworkElement View => _root;

    public int VisibleSection { get; private set; }

    /// <summary>Fires when the pane is on another section than it last
    /// was.  The dot strip follows this.</summary>
    public event Action<int>? VisibleSectionChanged;

    /// <summary>
    /// A click asking to be read from: the section and the spoken offset of the
    /// word under the mouse.
    /// </summary>
    public event Action<int, int>? WordClicked;

    public RichTextBox TextBox => _box;
    public ScreenHighlightSurface Surface => _surface;
    public int ShownPage => _page;
    /// <summary>
    /// ScaleX and ScaleY are always set together in Zoom, so either one is the zoom.
    /// </summary>
    public double ZoomFactor => _zoom.ScaleX;

    public void Reveal(int section, int offset)
    {
        if (section < 0 || section >= _document.Sections.Count)
            return;
        var readable = _document.Sections[section];
        // LoadPage returns early when the page is already shown, so revealing on the current page
        // keeps its scroll position until the deferred ScrollTo below runs.
        var shown = readable.Map.DisplayRanges(new TextRange(Math.Max(0, offset), 1));
        LoadPage(shown.Count > 0 ? shown[0].Item1 : readable.Page);
        _grace.Reset();
        // Converted to a page display offset now, while the section is known; the pointer itself
        // is looked up later.
        int display = DisplayOffset(readable, offset);
        // The pointer has to be asked *after* the page is laid out, not before:
        // GetCharacterRect returns an empty rect for a paragraph not yet laid
        // out, and ScrollTo then does nothing.
        _box.Dispatcher.BeginInvoke((Action)(() =>
        {
            var pointer = PointerAtOffset(display);
            if (pointer is not null)
                ScrollTo(pointer, centred: false);
            SetVisible(section);
        }), System.Windows.Threading.DispatcherPriority.Loaded);
        // Reported at once so listeners update without waiting for layout; the deferred call
        // repeats it in case a scroll in between changed the visible section.
        SetVisible(section);
    }

    public void Highlight(int section, TextRange word, TextRange? sentence)
    {
        if (section < 0 || section >= _document.Sections.Count)
            return;
        var readable = _document.Sections[section];
        var sectionMap = readable.Map;
        // Each entry pairs a page index (Item1) with a display range on that page (Item2); a word
        // split across pages yields several, and only the first is used.
        var words = sectionMap.DisplayRanges(word);
        if (words.Count == 0)
            return;

        // Follow the narrated word onto its own page.
        if (words[0].Item1 != _page)
        {
            // A word on another page would require loading that page, so once the reader has
            // scrolled away the highlight is dropped instead of turning the page.
            if (!_grace.AllowsFollow())
            {
                // Leaving this pane for a page the operator scrolled away from
                // is the auto-scroll the grace forbids.
                ClearHighlight();
                return;
            }
            LoadPage(words[0].Item1);
        }
        _word = (words[0].Item2.Location, words[0].Item2.End);

        _sentence = null;
        if (sentence is not null)
        {
            // The sentence keeps only what lies on the page now laid out.
            var displayedSentence = sectionMap.DisplayRanges(sentence.Value);
            if (displayedSentence is not null && displayedSentence.Count > 0)
            {
                // Example: a sentence with pieces on pages 3 and 4 while page 4 is shown keeps
                // only page 4's pieces, spanning from the first of them to the end of the last.
                var onPage = displayedSentence.Where(p => p.Item1 == _page).ToList();
                if (onPage.Count > 0)
                    _sentence = (onPage[0].Item2.Location, onPage[^1].Item2.End);
            }
        }

        // Ink is applied synchronously; the boxes wait for Schedule because they need the layout
        // to have settled.
        ApplyWordInk();
        Schedule(follow: _grace.AllowsFollow());
    }

    public void ClearHighlight()
    {
        _word = _sentence = null;
        // With _word cleared, ApplyWordInk only restores the previously inked range to page ink.
        ApplyWordInk();
        _surface.Clear();
    }

    /// <summary>Zooms by whole steps, kept between MinZoom and MaxZoom.</summary>
    public void Zoom(int steps)
    {
        // Multiplies the current factor, so steps compound: two steps from 1.0 give 1.3225, and -4
        // steps give about 0.572, clamped to 0.6.
        _zoom.ScaleX = Math.Clamp(_zoom.ScaleX * Math.Pow(ZoomStep, steps), MinZoom, MaxZoom);
        _zoom.ScaleY = _zoom.ScaleX;
        // The layout transform changes every box's position, so the highlight is re-placed without
        // following.
        Schedule(follow: false);
    }

    /// <summary>
    /// The tab's own text grew, and this file is one section of it.  Nothing is
    /// rebuilt here.
    /// </summary>
    public void SectionUpdated(int section, ReadableDocument document)
    {
    }

    /// <summary>
    /// Restyles the current page without moving it: the paper and the ink follow
    /// the theme the operator just chose.
    /// </summary>
    public void Restyle()
    {
        _look = Look();
        _root.Background = _look.Page;
        if (_box.Document is { } document)
        {
            // Sets the document-level foreground that runs inherit; ranges holding a local
            // foreground keep their own value.
            document.Foreground = _look.Ink;
        }
        ApplyWordInk();
        Schedule(follow: false);
    }

    /// <summary>
    /// The first argument is always false here; the theme is reduced to HighContrast or Light, so
    /// any other KrTheme kind is drawn as Light.
    /// </summary>
    private ReadingPageLook Look() => ReadingPageLook.For(
        false,
        _highlightHex(),
        KrTheme.Current is KrThemeKind.HighContrast ? KrThemeKind.HighContrast : KrThemeKind.Light);

    private void LoadPage(int page)
    {
        // Out-of-range pages are ignored, leaving the current page and highlight untouched.
        if (page == _page || page < 0 || page >= _document.Pages.Count)
            return;
        _page = page;

        // Cleared before the new document replaces the old, since these offsets and the inked
        // range belong to the page being removed.
        _inked = _word = _sentence = null;
        _surface.Clear();

        var (document, paragraphs) = Build(_document.Pages[page], _family, _look.Ink);
        _paragraphs = paragraphs;
        _blockOf.Clear();
        // Paragraph instances are distinct objects, so reference keys identify each block
        // uniquely.
        for (int index = 0; index < paragraphs.Length; index++) _blockOf[paragraphs[index]] = index;
        _box.Document = document;
        KeepPagePadding();
        // A newly loaded page always opens at its top; ContinueIntoNeighbour moves it to the end
        // afterwards when going upwards.
        _box.ScrollToHome();
    }

    /// <summary>
    /// Scrolling past this page's own end continues onto the document's
    /// neighbouring page (+ / -): at the foot downwards, at the top upwards.
    /// Only ordinary documents turn this way.
    /// </summary>
    /// <returns>Whether the turn was taken; false falls through to the normal
    /// handling, so a one-page document is unchanged.</returns>
    private bool ContinueIntoNeighbour(int direction)
    {
        // Any other ReadableKind never turns pages from the wheel or keys, so those inputs fall
        // through to normal scrolling.
        if (_document.Kind != ReadableKind.Ordinary)
            return false;
        int target = _page + direction;
        if (target < 0 || target >= _document.Pages.Count)
            return false;
        // Only at the relevant end, so an ordinary screenful still scrolls.
        double max = Math.Max(0, _box.ExtentHeight - _box.ViewportHeight);
        // A one-pixel tolerance absorbs fractional offsets; when the content fits the viewport,
        // max is 0 and both ends count as reached at once.
        bool atEnd = direction > 0 ? _box.VerticalOffset >= max - 1 : _box.VerticalOffset <= 1;
        if (!atEnd)
            return false;

        LoadPage(target);
        // Upwards, arrive at the bottom.  Deferred past the new page's own
        // layout, so the end is the end of it rather than of the one replaced.
        if (direction < 0)
            _box.Dispatcher.BeginInvoke(
                (Action)(() =>
                {
                    // Another page may have been loaded before this runs, in which case it must
                    // not scroll that page to its end.
                    if (_page == target)
                        _box.ScrollToEnd();
                }),
                System.Windows.Threading.DispatcherPriority.Loaded
            );
        return true;
    }

    /// <summary>Re-impose the page padding whenever the laid-out document lacks
    /// it.  Idempotent.</summary>
    private void KeepPagePadding()
    {
        // Only written when different, so calling this from SizeChanged does not set off a further
        // layout pass when nothing changed.
        if (_box.Document is { } flow && flow.PagePadding != PagePadding)
            flow.PagePadding = PagePadding;
    }

    /// <summary>
    /// The document for one page, and its paragraphs in block order.  Table
    /// cells are gathered into tables; every other block stands on its own.
    /// </summary>
    public static (FlowDocument Document, Paragraph[] Paragraphs) Build(
        FlowText flow, FontFamily family, Brush ink)
    {
        // Pages without a declared body size are treated as 12pt.
        double bodyPoints = flow.BodySize() ?? 12;
        // Points become pixels by 4/3. Example: a 12pt body is 16px, so scale = 18/16 = 1.125; a
        // 14pt body is about 18.7px, giving 0.96, clamped up to 1.0, so text is never shrunk.
        double scale = Math.Max(1.0, MinimumBodySize / (bodyPoints * 4 / 3));

        var document = new FlowDocument
        {
            FontFamily = family, FontSize = MinimumBodySize, Foreground = ink,
            Background = System.Windows.Media.Brushes.Transparent,
            PagePadding = PagePadding,
            TextAlignment = TextAlignment.Left,
            FlowDirection = FlowDirection.LeftToRight,
        };
        // Filled at every block index, whether the paragraph lands directly in the document or
        // inside a table cell.
        var built = new Paragraph[flow.Blocks.Count];

        // Consecutive cells of a table share one Table.
        Table? table = null;
        // Id of the table being filled; it is compared only while table is non-null.
        int tableId = -1;
        TableRowGroup? group = null;
        // Rebuilt per table: a row is opened the first time one of its cells is
        // seen, and missing cells before a column are padded out.
        var rows = new Dictionary<int, TableRow>();

        for (int index = 0; index < flow.Blocks.Count; index++)
        {
            var block = flow.Blocks[index];
            var paragraph = Paragraph(block, bodyPoints, scale);
            built[index] = paragraph;

            // Any non-cell block ends the current table, so later cells start a new Table even if
            // they carry the same table id.
            if (block.Cell is not { } cell)
            {
                table = null;
                document.Blocks.Add(paragraph);
                continue;
            }

            // A change of table id between consecutive cells also starts a new Table with an empty
            // row map.
            if (table is null || cell.Table != tableId)
            {
                tableId = cell.Table;
                table = new Table { CellSpacing = 0 };
                table.Margin = new Thickness(0, 8, 0, 8);
                group = new TableRowGroup();
                table.RowGroups.Add(group);
                rows.Clear();
                document.Blocks.Add(table);
                // Inherit the paragraph's direction.
                table.FlowDirection = paragraph.FlowDirection;
            }

            // Rows are appended in the order their first cell appears, not sorted by row number.
            if (!rows.TryGetValue(cell.Row, out var row))
            {
                row = new TableRow();
                rows[cell.Row] = row;
                group!.Rows.Add(row);
            }
            // Example: the first cell seen for a row is column 2, so columns 0 and 1 get empty
            // bordered cells first, and a later block for column 0 fills one of them.
            while (row.Cells.Count <= cell.Column)
                row.Cells.Add(new TableCell
                {
                    BorderBrush = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(200, 200, 200)),
                    BorderThickness = new Thickness(0.5), Padding = new Thickness(6, 3, 6, 3),
                });
            // Columns grow to the widest row seen so far; they are never removed.
            while (table.Columns.Count < row.Cells.Count)
                table.Columns.Add(new TableColumn());

            // Cell paragraphs get tighter margins than body paragraphs, overriding the ones set in
            // Paragraph().
            paragraph.Margin = new Thickness(0, 2, 0, 2);
            row.Cells[cell.Column].Blocks.Add(paragraph);
        }
        return (document, built);
    }

    /// <summary>One paragraph: its direction, alignment, indent and spacing, and
    /// its runs with their styles and declared sizes scaled to the page's body
    /// size.</summary>
    private static Paragraph Paragraph(FlowBlock block, double bodyPoints, double scale)
    {
        // Direction is decided per paragraph from its text's base direction, so one page can mix
        // left-to-right and right-to-left paragraphs.
        var rtl = TextDirection.Base(block.Text) is TextDirectionKind.Rtl;
        // Heading sizes ignore the document's scale. Level 1 gives 18 × 1.80 = 32.4; a level of 0
        // or below clamps to level 1, and above 6 clamps to level 6 (18.9).
        var heading = block.Kind is FlowBlockKind.Heading
            ? MinimumBodySize * HeadingScale[Math.Clamp(block.HeadingLevel, 1, 6) - 1]
            : (double?)null;
        var paragraph = new Paragraph
        {
            FlowDirection = rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            TextAlignment = block.Alignment switch
            {
                FlowAlignment.Center => TextAlignment.Center,
                FlowAlignment.Justify => TextAlignment.Justify,
                _ => TextAlignment.Left,
            },
            Margin = new Thickness(
                block.Indent * 24, block.Tight ? 0 : block.Kind is FlowBlockKind.Heading ? 18 : 8, 0, 0
            ),
            LineHeight = double.NaN,  // automatic
        };
        // Bold on the paragraph is inherited by runs, and a run's own Bold flag can only add
        // weight, never remove it.
        if (block.Kind is FlowBlockKind.Heading)
            paragraph.FontWeight = FontWeights.Bold;
        if (block.Kind is FlowBlockKind.Preformatted)
            paragraph.FontFamily = new FontFamily("Consolas");

        foreach (var run in block.Runs)
        {
            var inline = new Run(run.Text);
            if (run.Style.HasFlag(FlowStyle.Bold))
                inline.FontWeight = FontWeights.Bold;
            if (run.Style.HasFlag(FlowStyle.Italic))
                inline.FontStyle = FontStyles.Italic;
            if (run.Style.HasFlag(FlowStyle.Underline))
                inline.TextDecorations = TextDecorations.Underline;
            // A declared size in points, scaled with the page; a run without one
            // takes the heading's size, or else the paragraph's.
            if (run.Size is { } size)
                inline.FontSize = Math.Max(6, size * 4 / 3 * scale);
            else if (heading is { } headingSize)
                inline.FontSize = headingSize;
            paragraph.Inlines.Add(inline);
        }
        return paragraph;
    }

    private FlowText? Flow =>
        _page < 0 || _page >= _document.Pages.Count ? null : _document.Pages[_page];

    private TextPointer? PointerAtOffset(int offset)
    {
        if (Flow is not { } page || _paragraphs.Length == 0)
            return null;
        // BlockAt receives the offset clamped to the page text, so out-of-range offsets land in
        // the first or last block.
        int block = page.BlockAt(Math.Clamp(offset, 0, page.Text.Length));
        var paragraph = _paragraphs[block];
        // The offset within the block is also clamped, so an end offset at a block boundary
        // resolves to the end of that block's text.
        int within = Math.Clamp(offset - page.BlockStarts[block], 0, page.Blocks[block].Text.Length);
        return ReadingHighlightGeometry.PointerAt(paragraph.ContentStart, paragraph.ContentEnd, within);
    }

    private int? OffsetOfPointer(TextPointer pointer)
    {
        if (Flow is not { } page
            || pointer.Paragraph is not { } paragraph
            || !_blockOf.TryGetValue(paragraph, out int block))
            return null;
        // Counts the characters WPF reports between the paragraph start and the pointer; capping
        // it at the block's text length keeps the result inside that block.
        int within = new System.Windows.Documents.TextRange(paragraph.ContentStart, pointer).Text.Length;
        return page.BlockStarts[block] + Math.Min(within, page.Blocks[block].Text.Length);
    }

    private static int DisplayOffset(ReadableSection section, int offset)
    {
        // A one-character range at the spoken offset is mapped to find where that character is
        // displayed; negative offsets are treated as 0.
        var ranges = section.Map.DisplayRanges(new TextRange(Math.Max(0, offset), 1));
        if (ranges.Count > 0)
            return ranges[0].Item2.Location;
        // Fallback when the offset maps to nothing: the section's first display position, or 0 for
        // a section without segments.
        return section.Map.Segments.Count > 0 ? section.Map.Segments[0].DisplayStart : 0;
    }

    /// <summary>Strips the remembered word ink and paints the current word in
    /// the theme's word ink, when it has one.</summary>
    private void ApplyWordInk()
    {
        if (_inked is { } done)
        {
            // The range may no longer resolve, in which case nothing is restored.
            var prior = Range(done.Start, done.End);
            if (prior is not null)
                ClearInk(prior);
        }
        _inked = null;
        // Themes without a word ink leave the word in page ink and rely on the surface alone;
        // _inked then stays null.
        if (_look.WordInk is not { } wanted
            || _word is not { } word
            || Range(word.Start, word.End) is not { } range)
            return;
        range.ApplyPropertyValue(TextElement.ForegroundProperty, wanted);
        _inked = word;
    }

    /// <summary>Removes the local foreground from the elements in the range, so
    /// they take the document's ink again.</summary>
    private static void ClearInk(System.Windows.Documents.TextRange range)
    {
        for (var at = range.Start;
             at is not null && at.CompareTo(range.End) < 0;
             at = at.GetNextContextPosition(LogicalDirection.Forward))
        {
            if (at.Parent is TextElement element)
                element.ClearValue(TextElement.ForegroundProperty);
        }
    }

    /// <summary>
    /// The range between two document offsets on the shown page, or nothing
    /// when either end has no pointer.
    /// </summary>
    private System.Windows.Documents.TextRange? Range(int start, int end)
    {
        if (PointerAtOffset(start) is not { } begin || PointerAtOffset(end) is not { } finish)
            return null;
        return new System.Windows.Documents.TextRange(begin, finish);
    }

    // Deferred repaint, coalesced: any number of requests before the layout
    // settles paint once.
    private void Schedule(bool follow)
    {
        // Only a request that asks to follow may move the text; "following"
        // means keeping the speech word on screen.
        _scheduledScroll |= follow;
        // Later requests before the callback runs only add to _scheduledScroll; the callback reads
        // and clears both flags before painting.
        if (_scheduled)
            return;
        _scheduled = true;
        _box.Dispatcher.BeginInvoke((Action)(() =>
        {
            bool scroll = _scheduledScroll;
            _scheduled = false;
            _scheduledScroll = false;
            // Scrolling happens before Place so the boxes are measured at the final scroll
            // position.
            if (scroll && _word is { } word && PointerAtOffset(word.Start) is { } pointer)
                FollowWord(pointer);
            Place();
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Shows the word's first box and the sentence's line boxes on the surface,
    /// in the surface's own coordinates.
    /// </summary>
    private void Place()
    {
        if (_word is not { } word)
        {
            _surface.Clear();
            return;
        }
        // The run is asked for its face directly.
        var face = FaceAt(word.Start);
        // Both word and sentence boxes are measured with the face of the word's first character.
        var boxes = Boxes(word.Start, word.End, face);
        if (boxes.Count == 0)
        {
            _surface.Clear();
            return;
        }
        var sentenceBoxes = _sentence is { } s ? Boxes(s.Start, s.End, face) : Array.Empty<Rect>();
        GeneralTransform toSurface;
        try
        {
            // Throws when the two visuals share no ancestor, for example before the view is
            // connected; the surface is then left as it was.
            toSurface = _box.TransformToVisual(_surface);
        }
        catch (InvalidOperationException)
        {
            return;
        }
        var sentenceRects = sentenceBoxes.Select(b => ToRectD(toSurface.TransformBounds(b))).ToList();
        // Only the word's first line box is shown, so a word wrapped over two lines is marked on
        // its first line only.
        _surface.Show(ToRectD(toSurface.TransformBounds(boxes[0])), sentenceRects, _look.Highlight, KrMotion.AnimationsEnabled);
    }

    private IReadOnlyList<Rect> Boxes(int start, int end, ReadingFaceMetrics face)
    {
        if (PointerAtOffset(start) is not { } begin || PointerAtOffset(end) is not { } finish)
            return Array.Empty<Rect>();
        return ReadingHighlightGeometry.LineBoxes(begin, finish, face, false);
    }

    private ReadingFaceMetrics FaceAt(int offset)
    {
        double size = MinimumBodySize;
        // The pointer's parent is the Run or Paragraph it sits in; its effective FontSize includes
        // declared run sizes and heading sizes.
        if (PointerAtOffset(offset)?.Parent is TextElement element)
            size = element.FontSize;
        return ReadingFaceMetrics.For(_family, size, Array.Empty<FontFamily>());
    }

    private static RectD ToRectD(Rect rect) => new RectD(rect.X, rect.Y, rect.Width, rect.Height);

    /// <summary>Brings the word to the middle of the view when it is near an
    /// edge or off screen.</summary>
    private void FollowWord(TextPointer start)
    {
        // An empty rect means the character is not laid out yet, and nothing is scrolled.
        var rect = start.GetCharacterRect(LogicalDirection.Forward);
        if (rect.IsEmpty)
            return;
        double viewport = _box.ViewportHeight;
        double margin = viewport * 0.15;
        // Example with a 600px viewport: the margin is 90, so a word whose top is at 50 is moved
        // by 50 - 300, placing its top at the middle.
        if (rect.Top >= margin && rect.Bottom <= viewport - margin)
            return;
        _box.ScrollToVerticalOffset(Math.Max(0, _box.VerticalOffset + rect.Top - viewport / 2));
    }

    private void ScrollTo(TextPointer pointer, bool centred)
    {
        var rect = pointer.GetCharacterRect(LogicalDirection.Forward);
        if (rect.IsEmpty)
            return;
        // Non-centred placement leaves the target 24px below the top of the viewport; the offset
        // never goes below 0.
        double delta = centred ? rect.Top - _box.ViewportHeight / 2 : rect.Top - 24;
        _box.ScrollToVerticalOffset(Math.Max(0, _box.VerticalOffset + delta));
    }

    private void UpdateVisibleSection()
    {
        if (Flow is null || _box.ActualWidth <= 0)
            return;
        // Probes the horizontal middle, 6px below the top of the box, snapping to the nearest text
        // so blank margins still give a position.
        var point = new Point(_box.ActualWidth / 2, 6);
        var pointer = _box.GetPositionFromPoint(point, true);
        if (pointer is null
            || OffsetOfPointer(pointer) is not { } topOffset)
            return;
        int candidate = -1;
        // Page membership is carried by the readable sections, so this works
        // however many sections share a page.
        for (int index = 0; index < _document.Sections.Count; index++)
        {
            var readable = _document.Sections[index];
            // Assumes sections are listed in page order; the scan stops at the first section on a
            // later page.
            if (readable.Page > _page)
                break;
            if (readable.Page < _page)
                candidate = index;
            else
            {
                // A section on this page counts once its start is at or above the top.
                if (readable.Map.Segments.Count != 0 && readable.Map.Segments[0].DisplayStart > topOffset)
                    continue;
                // The last section that qualifies wins, so with sections starting at display
                // offsets 0 and 400 and a top offset of 450, the second is reported.
                candidate = index;
            }
        }
        if (candidate >= 0)
            SetVisible(candidate);
    }

    private void SetVisible(int section)
    {
        // Listeners hear only real changes, so the repeated SetVisible calls in Reveal fire at
        // most once per change.
        if (section == VisibleSection)
            return;
        VisibleSection = section;
        VisibleSectionChanged?.Invoke(section);
    }

    /// <summary>
    /// A click that asks to be read from: not a drag, not a selection.  The word
    /// under the mouse is traced back to its section and spoken offset.
    /// </summary>
    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_pressedAt is not { } pressed)
            return;
        _pressedAt = null;
        var point = e.GetPosition(_box);
        int clicks = _pressClicks;
        // Modifiers held at either press or release count, so a modifier pressed mid-click still
        // disqualifies it.
        var modifiers = _pressModifiers | Keyboard.Modifiers;
        Vector travel = point - pressed;
        // Deferred at Input priority so the RichTextBox has finished handling the button-up and
        // the selection state read below is current.
        _box.Dispatcher.BeginInvoke((Action)(() =>
        {
            var dragSize = new Size(SystemParameters.MinimumHorizontalDragDistance, SystemParameters.MinimumVerticalDragDistance);
            if (!ReadingPaneRules.IsReadClick(clicks, modifiers, travel, dragSize, _box.Selection.IsEmpty))
                return;
            // snapToText is false, so a click away from any character gives null and is ignored.
            var pointer = _box.GetPositionFromPoint(point, false);
            if (pointer is null)
                return;
            if (OffsetOfPointer(pointer) is not { } offset || Flow is not { } page)
                return;
            // Back to the start of the word.
            int start = offset;
            // Walks back to the character after the previous whitespace. Example: a click in the
            // middle of "reading" resolves to the offset of its "r".
            while (start > 0 && !char.IsWhiteSpace(page.Text[start - 1]))
                start--;
            for (int index = 0; index < _document.Sections.Count; index++)
            {
                var readable = _document.Sections[index];
                // Only the first section whose map covers this page offset is asked; if it yields
                // no spoken offset the click reports nothing.
                if (!readable.Map.Covers(_page, start))
                    continue;
                if (readable.Map.SpokenOffset(_page, start) is { } spoken)
                    WordClicked?.Invoke(index, spoken);
                return;
            }
        }), System.Windows.Threading.DispatcherPriority.Input);
    }
}
