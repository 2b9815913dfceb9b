/*
 * Shows one page of a fixed-layout document (a PDF, or a picture of text) as the renderer draws it,
 * with a ScreenHighlightSurface laid over the picture. The page grid is sized in device-independent
 * units from the page's size in points, so a box from the layout, or from the words recognized on
 * a scanned page, lands on the picture by one fixed scale; zoom is a layout transform over both.
 * Speech positions come in section-relative, are mapped through the section's Map to a page and
 * its display offsets, and are turned into line boxes by the page layout. Turning to the spoken
 * word's page, and scrolling to it, waits out a ManualScrollGrace after the reader scrolls. A click
 * reports the section and spoken offset of the character under the pointer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.DocumentViewer;
using LorvoLix.Core.Models;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using TextRange = LorvoLix.Core.Models.TextRange;

namespace LorvoLix.App.UI.DocumentViewer;

/// <summary>
/// PDF and picture pages: the page as drawn, one at a time, with the spoken word and its sentence
/// marked over it.
/// </summary>
public sealed class PdfPageView : IDocumentPageView
{
    /// <summary>Device-independent units per PDF point.</summary>
    private const double UnitsPerPoint = 96.0 / 72.0;
    /// <summary>Pages are drawn at twice their laid-out size, so they stay sharp when zoomed in a little.</summary>
    private const double DrawScale = 2.0;
    private const double MinZoom = 0.5;
    private const double MaxZoom = 3.0;
    private const double ZoomStep = 1.15;
    /// <summary>A press that moves farther than this is a drag, not a click to read from.</summary>
    private const double ClickSlop = 4;

    private readonly ReadableDocument _document;
    private readonly IReadOnlyList<PdfLayoutPage> _pages;
    private readonly PdfPageRenderer _renderer;
    private readonly Func<string> _highlightHex;
    private readonly ScrollViewer _scroller;
    private readonly Grid _page = new() { FlowDirection = FlowDirection.LeftToRight };
    private readonly Image _image = new() { Stretch = Stretch.Fill };
    private readonly ScreenHighlightSurface _surface = new();
    private readonly ScaleTransform _zoom = new(1.0, 1.0);
    private readonly ManualScrollGrace _grace = new();
    /// <summary>Starts at -1 so the constructor's LoadPage(0) is not skipped.</summary>
    private int _shown = -1;
    private CancellationTokenSource? _drawing;
    /// <summary>The marked word and sentence on the shown page, in page points, kept for Restyle.</summary>
    private (RectD Word, IReadOnlyList<RectD> Sentence)? _mark;
    private Point? _pressedAt;

    public PdfPageView(ReadableDocument document, Func<string> highlightHex, PdfPageRenderer renderer)
    {
        _document = document;
        _pages = document.Pdf?.Pages ?? [];
        _renderer = renderer;
        _highlightHex = highlightHex;

        _page.Children.Add(_image);
        // Added after the picture, so the marks are drawn over the page.
        _page.Children.Add(_surface);
        _page.LayoutTransform = _zoom;
        _page.Margin = KrLayout.All(24);
        _page.HorizontalAlignment = HorizontalAlignment.Center;
        _page.Cursor = Cursors.IBeam;
        _scroller = new ScrollViewer
        {
            Content = _page,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Focusable = true,
        };
        System.Windows.Automation.AutomationProperties.SetName(_scroller, document.Title);

        _page.MouseLeftButtonDown += (_, e) => _pressedAt = e.GetPosition(_page);
        _page.MouseLeftButtonUp += OnMouseUp;
        _scroller.PreviewMouseWheel += (_, e) =>
        {
            _grace.UserScrolled();
            // At the foot of a page the wheel carries on to the next one, and at its top back.
            if (e.Delta != 0 && TurnAtEnd(e.Delta < 0 ? 1 : -1)) e.Handled = true;
        };
        _scroller.PreviewKeyDown += (_, e) =>
        {
            if (e.Key is Key.Up or Key.Down or Key.PageUp or Key.PageDown or Key.Home or Key.End)
                _grace.UserScrolled();
            if (Keyboard.Modifiers == ModifierKeys.None && e.Key is Key.PageDown or Key.PageUp
                && TurnAtEnd(e.Key == Key.PageDown ? 1 : -1))
                e.Handled = true;
        };
        Restyle();
        LoadPage(0);
    }

    public FrameworkElement View => _scroller;

    public int VisibleSection { get; private set; }

    public event Action<int>? VisibleSectionChanged;

    public event Action<int, int>? WordClicked;

    public void Reveal(int section, int offset)
    {
        if (section < 0 || section >= _document.Sections.Count) return;
        var readable = _document.Sections[section];
        var place = readable.Map.DisplayRanges(new TextRange(Math.Max(0, offset), 1));
        LoadPage(place.Count > 0 ? place[0].Page : readable.Page);
        _grace.Reset();
        // Offset 0 is the page's top; any other place is scrolled to once the page is laid out.
        if (offset > 0 && place.Count > 0 && Boxes(place[0].Page, place[0].DisplayRange) is [var box, ..])
            _scroller.Dispatcher.BeginInvoke(() => ScrollTo(box), System.Windows.Threading.DispatcherPriority.Loaded);
        else
            _scroller.ScrollToVerticalOffset(0);
        SetVisible(section);
    }

    public void Highlight(int section, TextRange word, TextRange? sentence)
    {
        if (section < 0 || section >= _document.Sections.Count) return;
        var readable = _document.Sections[section];
        if (Place(readable, word) is not { } spoken) return;
        // Following the word onto another page waits while the reader is scrolling about.
        if (spoken.Page != _shown)
        {
            if (!_grace.AllowsFollow())
            {
                ClearHighlight();
                return;
            }
            LoadPage(spoken.Page);
        }
        if (spoken.Boxes.Count == 0)
        {
            ClearHighlight();
            return;
        }
        // Only the sentence's boxes on the shown page are drawn.
        IReadOnlyList<RectD> lines = sentence is { } s && Place(readable, s) is { } band && band.Page == _shown
            ? band.Boxes : [];
        _mark = (spoken.Boxes[0], lines);
        Paint(animated: KrMotion.AnimationsEnabled);
        if (_grace.AllowsFollow()) ScrollTo(spoken.Boxes[0]);
    }

    public void ClearHighlight()
    {
        _mark = null;
        _surface.Clear();
    }

    public void Zoom(int steps)
    {
        // The surface zooms with the picture, so the marks need no new boxes.
        _zoom.ScaleX = _zoom.ScaleY = Math.Clamp(_zoom.ScaleX * Math.Pow(ZoomStep, steps), MinZoom, MaxZoom);
    }

    /// <summary>A recognized page brings its own words; the next highlight reads them from the document.</summary>
    public void SectionUpdated(int section, ReadableDocument document)
    {
    }

    public void Restyle()
    {
        _scroller.Background = KrColors.Brush(KrColor.Background);
        _page.Background = Brushes.White;
        if (_mark is not null) Paint(animated: false);
    }

    private void Paint(bool animated)
    {
        if (_mark is not { } mark) return;
        var theme = KrTheme.Current is KrThemeKind.HighContrast ? KrThemeKind.HighContrast : KrThemeKind.Light;
        _surface.Show(OnPage(mark.Word), mark.Sentence.Select(OnPage).ToList(),
            ScreenHighlightLook.For(_highlightHex(), theme), animated);
    }

    /// <summary>The page and page-point boxes of a spoken range: from the recognized words of a
    /// scanned page, otherwise from the page's own text layout.</summary>
    private (int Page, IReadOnlyList<RectD> Boxes)? Place(ReadableSection readable, TextRange spoken)
    {
        if (readable.Words.Count > 0)
        {
            var end = spoken.Location + Math.Max(1, spoken.Length);
            var words = readable.Words
                .Where(w => w.Range.Location < end && w.Range.Location + w.Range.Length > spoken.Location)
                .Select(w => w.Bounds).ToList();
            return (readable.Page, words);
        }
        var ranges = readable.Map.DisplayRanges(spoken);
        if (ranges.Count == 0) return null;
        return (ranges[0].Page, Boxes(ranges[0].Page, ranges[0].DisplayRange));
    }

    private IReadOnlyList<RectD> Boxes(int page, TextRange display)
        => page >= 0 && page < _pages.Count ? _pages[page].LineBoxes(display.Location, display.Location + display.Length) : [];

    private static RectD OnPage(RectD points)
        => new(points.X * UnitsPerPoint, points.Y * UnitsPerPoint, points.Width * UnitsPerPoint, points.Height * UnitsPerPoint);

    private async void LoadPage(int page)
    {
        if (page == _shown || page < 0 || page >= Math.Max(_pages.Count, 1)) return;
        _shown = page;
        ClearHighlight();
        var size = page < _pages.Count ? _pages[page] : null;
        _page.Width = (size?.Width ?? 612) * UnitsPerPoint;
        _page.Height = (size?.Height ?? 792) * UnitsPerPoint;
        _image.Source = null;
        SetVisible(_document.SectionForPage(page));
        // A page turned again before its drawing arrives cancels that drawing.
        _drawing?.Cancel();
        var drawing = _drawing = new CancellationTokenSource();
        var picture = await _renderer.RenderAsync(page, (int)Math.Ceiling(_page.Width * DrawScale), drawing.Token).ConfigureAwait(true);
        if (!drawing.IsCancellationRequested && _shown == page) _image.Source = picture;
    }

    /// <summary>Turns the page when the view is already at that end of it.</summary>
    private bool TurnAtEnd(int direction)
    {
        var target = _shown + direction;
        if (target < 0 || target >= _pages.Count) return false;
        var atEnd = direction > 0
            ? _scroller.VerticalOffset >= _scroller.ScrollableHeight - 1
            : _scroller.VerticalOffset <= 1;
        if (!atEnd) return false;
        LoadPage(target);
        if (direction > 0) _scroller.ScrollToVerticalOffset(0);
        else _scroller.Dispatcher.BeginInvoke(() => _scroller.ScrollToBottom(), System.Windows.Threading.DispatcherPriority.Loaded);
        return true;
    }

    /// <summary>Scrolls so the box, in page points, is in view, with some room above it.</summary>
    private void ScrollTo(RectD points)
    {
        var box = OnPage(points);
        Rect shown;
        try { shown = _page.TransformToAncestor(_scroller).TransformBounds(new Rect(box.X, box.Y, box.Width, box.Height)); }
        catch (InvalidOperationException) { return; }
        if (shown.Top >= 0 && shown.Bottom <= _scroller.ViewportHeight) return;
        _scroller.ScrollToVerticalOffset(_scroller.VerticalOffset + shown.Top - _scroller.ViewportHeight / 3);
    }

    private void SetVisible(int section)
    {
        if (section == VisibleSection) return;
        VisibleSection = section;
        VisibleSectionChanged?.Invoke(section);
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        var at = e.GetPosition(_page);
        if (_pressedAt is not { } pressed || (at - pressed).Length > ClickSlop) return;
        _pressedAt = null;
        var point = new PointD(at.X / UnitsPerPoint, at.Y / UnitsPerPoint);
        if (SpokenAt(point) is { } place) WordClicked?.Invoke(place.Section, place.Offset);
    }

    /// <summary>The section and spoken offset of the character or recognized word under a point.</summary>
    private (int Section, int Offset)? SpokenAt(PointD point)
    {
        var character = _shown < _pages.Count ? _pages[_shown].CharacterAt(point) : -1;
        for (var i = 0; i < _document.Sections.Count; i++)
        {
            var readable = _document.Sections[i];
            if (readable.Words.Count > 0 && readable.Page == _shown)
            {
                foreach (var word in readable.Words)
                    if (point.X >= word.Bounds.X && point.X <= word.Bounds.Right
                        && point.Y >= word.Bounds.Y && point.Y <= word.Bounds.Bottom)
                        return (i, word.Range.Location);
            }
            else if (character >= 0 && readable.Map.SpokenOffset(_shown, character) is { } offset)
                return (i, offset);
        }
        return null;
    }
}
