/*
 * Builds the library page once as a three-row grid (header, hairline, shelf), then redraws the
 * header and cards from a fresh book list each time the store or the filter changes. The book list
 * merges store entries with conversions in progress, which live in `_pending` from
 * `BeginPendingConversion` until `EndPendingConversion`. Progress ticks patch the snapshot and the
 * live card directly instead of redrawing the page. Because redraws replace controls, focus is
 * carried over by remembering the focused control's string Tag and focusing a matching control
 * after layout. A drag overlay covers the whole page and passes file drops to the conversion
 * action; `Build` must run before anything is drawn.
 */
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Library;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Utilities;
using System.Windows;
using System.Windows.Controls;

namespace LorvoLix.App.UI;

/// <summary>The whole-library grid: every converted book, its conversion work, and filters.</summary>
public sealed class LibraryPage
{
    /// <summary>
    /// Called on every book computation, so each build or reload sees the store's current entries.
    /// </summary>
    private readonly Func<IReadOnlyList<LibraryEntry>> _entries;
    private readonly LibraryActions _actions;
    /// <summary>
    /// Conversions in start order; a null Cover makes `CoverFor` fall back to a cover generated
    /// from the title.
    /// </summary>
    private readonly List<(PendingConversion Work, System.Windows.Media.ImageSource Cover)> _pending = [];
    /// <summary>
    /// Keyed by path ignoring case; an entry is reused only while the file's UTC write time still
    /// matches.
    /// </summary>
    private readonly Dictionary<string, (DateTime Written, System.Windows.Media.ImageSource Image)> _covers
        = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Every book, unfiltered; replaced by `ComputeBooks` and patched by `UpdatePendingConversion`.
    /// </summary>
    private IReadOnlyList<LibraryBook> _books = [];
    private System.Windows.Controls.Grid? _root;
    private System.Windows.Controls.Border? _header;
    private System.Windows.Controls.Border? _content;
    /// <summary>
    /// Null whenever an empty state is shown, so `Draw` makes a new scroller and shelf the next
    /// time books appear.
    /// </summary>
    private ScrollViewer? _scroller;
    private LibraryShelfPanel? _shelf;
    /// <summary>
    /// Centred states are capped at this plus 64, so 504 units wide.
    /// </summary>
    private const double EmptyStateWidth = 440;
    private System.Windows.FrameworkElement? _dropHighlight;
    private bool _showsDropTarget;
    /// <summary>
    /// Converting cards by token, so progress updates reach the card that is currently drawn.
    /// </summary>
    private readonly Dictionary<Guid, LibraryBookCard> _pendingCards = [];

    private const string FilterAllKey = "filter:all";
    private const string FilterStarredKey = "filter:starred";
    /// <summary>
    /// Tag to focus after the next layout pass; it takes priority in `Reload` over whatever
    /// currently holds focus.
    /// </summary>
    private string? _pendingFocus;

    public LibraryPage(Func<IReadOnlyList<LibraryEntry>> entries, LibraryActions actions)
    {
        _entries = entries ?? throw new ArgumentNullException(nameof(entries));
        _actions = actions ?? throw new ArgumentNullException(nameof(actions));
    }

    /// <summary>The current filter.</summary>
    public LibraryFilter Filter { get; private set; }

    /// <summary>The card whose trailing actions stay revealed after an action finishes.</summary>
    public Guid? RevealsActionsFor { get; set; }

    /// <summary>Every book the store currently reports, in its order.</summary>
    public IReadOnlyList<LibraryBook> Books => _books;

    /// <summary>The books currently drawn on the shelf, under the active filter.</summary>
    public IReadOnlyList<LibraryBook> VisibleBooks
        => LibraryShelfContent.Visible(_books, Filter);

    /// <summary>The cards currently drawn on the shelf.</summary>
    public IReadOnlyList<LibraryBookCard> Cards => _shelf?.Children.OfType<LibraryBookCard>().ToList() ?? [];

    /// <summary>True when the library has no books at all (the first-run state).</summary>
    public bool ShowsEmptyLibrary => _books.Count == 0;

    /// <summary>Builds the element.</summary>
    public UIElement Build()
    {
        // Computed before drawing so the header's count line is current.
        _books = ComputeBooks();
        _header = new System.Windows.Controls.Border();
        _content = new System.Windows.Controls.Border();
        // Cleared so `Draw` creates a fresh scroller for this build's content border instead of
        // reusing one already parented to an earlier border.
        _scroller = null;
        _shelf = null;
        // A transparent rather than null background keeps the whole grid hit-testable, which drag
        // events need.
        _root = new System.Windows.Controls.Grid { Background = System.Windows.Media.Brushes.Transparent };
        // Row 0 holds the header, row 1 the hairline, and row 2 the shelf, which takes the
        // remaining height.
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _root.Children.Add(_header);
        var rule = KrLayout.Hairline();
        System.Windows.Controls.Grid.SetRow(rule, 1);
        _root.Children.Add(rule);
        Grid.SetRow(_content, 2);
        _root.Children.Add(_content);
        // Added after the content, so the overlay sits above the header and shelf.
        AttachDrop(_root);
        Draw();
        return _root;
    }

    /// <summary>Redraws the page from the store.</summary>
    public void Reload()
    {
        _books = ComputeBooks();
        // Before `Build` there is nothing to draw, so only the snapshot is refreshed.
        if (_root is null)
        {
            return;
        }
        // A queued focus request wins; otherwise the focused element's string Tag is used, such as
        // "filter:starred" on the Starred chip.
        var wanted = _pendingFocus
            ?? (_root.IsKeyboardFocusWithin ? System.Windows.Input.Keyboard.FocusedElement as System.Windows.FrameworkElement : null)?.Tag as string;
        // `Draw` replaces the header and cards, so the element that held focus is discarded.
        Draw();
        if (wanted is not null)
        {
            RestoreFocus(wanted);
        }
    }

    /// <summary>Adds an ephemeral "Converting" placeholder card showing the given source audiobook cover; returns its token.</summary>
    public Guid BeginPendingConversion(string title, System.Windows.Media.ImageSource? cover)
    {
        // The token also becomes the placeholder book's Id, which `UpdatePendingConversion` and
        // `CoverFor` match on.
        var work = new PendingConversion(Guid.NewGuid(), title, 0);
        _pending.Add((work, cover));
        // A full reload makes the placeholder card appear and updates the count line.
        Reload();
        return work.Token;
    }

    /// <summary>Moves a pending placeholder's fill to the fraction (0–1).</summary>
    public void UpdatePendingConversion(Guid token, double fraction)
    {
        // Unknown or already ended tokens are ignored.
        var i = _pending.FindIndex(p => p.Work.Token == token);
        if (i < 0)
        {
            return;
        }
        // For example, 1.3 becomes 1 and -0.2 becomes 0.
        var clamped = Math.Clamp(fraction, 0, 1);
        // Keeps the new fraction in `_pending`, so a later `Reload` that recomputes the books does
        // not reset the fill.
        _pending[i] = (_pending[i].Work with { Fraction = clamped }, _pending[i].Cover);
        // Patches the snapshot without calling `Draw`, so each progress tick does not rebuild
        // every card.
        _books = _books.Select(b => b.Id != token ? b : b with
        {
            ConvertingFraction = clamped,
            Meta = LibraryShelfContent.ConvertingText(clamped)
        }).ToArray();
        // The card is absent when the placeholder is not drawn under the current filter or before
        // the first build.
        if (_pendingCards.TryGetValue(token, out var card))
        {
            card.SetConversion(clamped);
        }
    }

    /// <summary>Replaces a pending placeholder with its real entry (called once the conversion is saved).</summary>
    public void EndPendingConversion(Guid token)
    {
        // Removes every match; an unknown token still causes a reload.
        _pending.RemoveAll(p => p.Work.Token == token);
        Reload();
    }

    /// <summary>
    /// Merges store entries with pending work; `Reload` is passed to the shared duration lookup as
    /// its callback.
    /// </summary>
    private IReadOnlyList<LibraryBook> ComputeBooks()
        => LibraryShelfContent.Books(
            _entries(), _pending.Select(p => p.Work), System.IO.File.Exists,
            path => AudiobookDurations.Shared.Duration(path, Reload));

    private void Draw()
    {
        // The header and content borders are null until `Build`.
        if (_header is null || _content is null)
        {
            return;
        }
        _header.Child = Header();
        // Cleared first because every card is recreated; stale entries would point at cards no
        // longer shown.
        _pendingCards.Clear();
        var books = VisibleBooks;
        // An empty store differs from a filter that hides everything: with three unstarred books
        // under Starred, `_books.Count` is 3 but `books` is empty, so the no-starred state shows.
        if (_books.Count == 0)
        {
            ShowCentred(EmptyLibrary());
            return;
        }
        if (books.Count == 0)
        {
            ShowCentred(NoStarredBooks());
            return;
        }
        // After an empty state both are null, so a new panel and scroller are built.
        if (_shelf is null || _scroller is null)
        {
            _shelf = new LibraryShelfPanel { Margin = KrLayout.All(24) };
            _scroller = new ScrollViewer
            {
                Content = _shelf,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            // Not focusable, so Tab moves straight to the cards.
            _scroller.Focusable = false;
        }
        _content.Child = _scroller;
        _shelf.Children.Clear();
        foreach (var book in books)
        {
            // `RevealsActionsFor` keeps one card's trailing actions open across the rebuild.
            var card = new LibraryBookCard(book, CoverFor(book), _actions, RevealsActionsFor == book.Id);
            if (book.IsConverting)
            {
                _pendingCards[book.Id] = card;
            }
            _shelf.Children.Add(card);
        }
    }

    private void ShowCentred(FrameworkElement state)
    {
        // Dropping the shelf makes `Draw` build a new one when books return.
        _scroller = null;
        _shelf = null;
        state.HorizontalAlignment = HorizontalAlignment.Center;
        state.VerticalAlignment = VerticalAlignment.Center;
        state.MaxWidth = EmptyStateWidth + 64;
        // A scroller of its own lets a tall state scroll in a short window; `Draw` calls this only
        // after checking `_content`.
        _content!.Child = new ScrollViewer
        {
            Content = state,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false
        };
    }

    private System.Windows.Media.ImageSource? CoverFor(LibraryBook book)
    {
        if (book.IsConverting)
        {
            // With no match, the default tuple yields a null cover and the generated cover is
            // used.
            return _pending.FirstOrDefault(p => p.Work.Token == book.Id).Cover
                ?? BookCovers.Image(null, book.Title);
        }
        if (book.CoverPath is { } path)
        {
            DateTime written;
            try
            {
                // A missing file and an unreadable file both record `MinValue`; if a readable file
                // later appears, its write time differs and the image is reloaded.
                written = System.IO.File.Exists(path) ? System.IO.File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
            {
                written = DateTime.MinValue;
            }
            // A hit needs an identical timestamp, so replacing the image file on disk invalidates
            // the entry.
            if (_covers.TryGetValue(path, out var cached) && cached.Written == written)
            {
                return cached.Image;
            }
            var image = BookCovers.Image(path, book.Title);
            // Overwrites any stale entry for the same path.
            _covers[path] = (written, image);
            return image;
        }
        return BookCovers.Image(null, book.Title);
    }

    // MARK: Drop

    /// <summary>True while the drop-to-convert overlay is shown.</summary>
    public bool ShowsDropTarget
    {
        get => _showsDropTarget;
        set
        {
            // Avoids restarting the fade when the same value is set again, as when DragEnter
            // bubbles up from each child the pointer crosses.
            if (_showsDropTarget == value)
            {
                return;
            }
            _showsDropTarget = value;
            // Before `Build` there is no overlay; the flag is still stored and becomes the initial
            // visibility in `AttachDrop`.
            if (_dropHighlight is not null)
            {
                KrMotion.Fade(_dropHighlight, value);
            }
        }
    }

    private void AttachDrop(System.Windows.Controls.Grid root)
    {
        root.AllowDrop = true;
        _dropHighlight = DropHighlight();
        _dropHighlight.Visibility = _showsDropTarget ? Visibility.Visible : Visibility.Collapsed;
        // Spans the title and the shelf so the overlay covers the whole page while held.
        System.Windows.Controls.Grid.SetRowSpan(_dropHighlight, 3);
        root.Children.Add(_dropHighlight);
        root.DragEnter += (_, e) => ShowsDropTarget = Accepts(e);
        // Sets the effect on every move; the return value is not needed here.
        root.DragOver += (_, e) => Accepts(e);
        root.DragLeave += (_, e) =>
        {
            var point = e.GetPosition(root);
            // DragLeave also fires when the pointer moves onto a child, so only a position on or
            // past an edge hides the overlay; at width 800, X 400 keeps it and X 800 hides it.
            if (point.X <= 0 || point.Y <= 0 || point.X >= root.ActualWidth || point.Y >= root.ActualHeight)
            {
                ShowsDropTarget = false;
            }
        };
        root.Drop += (_, e) =>
        {
            // Hidden before the data check, so the overlay never remains after any drop.
            ShowsDropTarget = false;
            if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                return;
            }
            // Marked handled only for file drops, which are the only drops converted.
            e.Handled = true;
            DocumentDrop.HandleConvert(e.Data, _actions.ConvertFile, _actions.RefuseDrop);
        };
    }

    private static bool Accepts(System.Windows.DragEventArgs e)
    {
        var accepts = e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop);
        // Copy shows the copy cursor; `Handled` stops other elements from overriding the effect.
        e.Effects = accepts ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None;
        e.Handled = true;
        return accepts;
    }

    private static System.Windows.FrameworkElement DropHighlight()
    {
        // In high contrast mode, system brushes replace the accent tint and the surface layer is
        // skipped.
        var highContrast = KrTheme.IsHighContrast;
        // Not hit-testable, so drag events go to the elements beneath; its children paint in order
        // as tint, surface, dashed outline, then label.
        var overlay = new LibraryDecor { Margin = KrLayout.All(12), IsHitTestVisible = false };
        overlay.Children.Add(new System.Windows.Controls.Border
        {
            CornerRadius = KrLayout.Round(18),
            Background = highContrast ? SystemColors.WindowBrush : KrColors.Tint(KrColor.Accent, 0.92)
        });
        if (!highContrast)
        {
            overlay.Children.Add(new System.Windows.Controls.Border
            {
                CornerRadius = KrLayout.Round(18),
                Background = KrColors.Brush(KrColor.SurfaceOverlay)
            });
        }
        overlay.Children.Add(new System.Windows.Shapes.Rectangle
        {
            RadiusX = 18,
            RadiusY = 18,
            Stroke = highContrast ? SystemColors.HighlightBrush : KrColors.Brush(KrColor.AccentStroke),
            StrokeThickness = 2,
            StrokeDashArray = [4, 3]
        });
        var content = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        var ink = highContrast ? SystemColors.WindowTextBrush : KrColors.Brush(KrColor.AccentText);
        content.Children.Add(new KrGlyph("\uE896", KrType.Size(KrTextStyle.SubtitleStrong) * 1.4, ink) { Margin = KrLayout.Below(8) });
        var label = KrType.Text(Loc.L("Drop to convert to an audiobook"), KrTextStyle.BodyStrong, KrColor.AccentText);
        // Reassigned so that in high contrast mode the label uses the system window text brush
        // instead of the accent colour.
        label.Foreground = ink;
        label.TextAlignment = TextAlignment.Center;
        content.Children.Add(label);
        overlay.Children.Add(content);
        return overlay;
    }

    // MARK: Header & filters

    private FrameworkElement Header()
    {
        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(MainPages.PageTitle(Loc.L("Library")));
        ((FrameworkElement)titles.Children[0]).Margin = new Thickness(0);
        // The count line appears only when there are books.
        if (_books.Count > 0)
        {
            titles.Children.Add(KrType.Text(LibraryShelfContent.CountLine(_books), KrTextStyle.Caption, KrColor.TextSecondary));
        }

        var grid = new System.Windows.Controls.Grid { Margin = KrLayout.Pad(24, 16) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.Children.Add(titles);

        // The empty library shows only the title, because its empty state carries its own convert
        // button.
        if (_books.Count == 0)
        {
            return grid;
        }

        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        actions.Children.Add(FilterChips());
        var convert = new KrButton(Loc.L("Convert a file to audiobook"), KrButtonKind.Primary, KrButtonSize.Regular, "\uE710")
        {
            Margin = KrLayout.Before(12),
            Tag = "convert"
        };
        convert.Click += (_, _) => _actions.Convert();
        actions.Children.Add(convert);
        grid.Children.Add(actions);

        // Drop the actions to a second row once they no longer fit beside the title.
        grid.SizeChanged += (_, e) => { if (e.WidthChanged) { Relayout(); } };
        void Relayout()
        {
            // Measured with unlimited space to get natural widths regardless of the current row.
            titles.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            actions.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // `ActualWidth` already excludes the margins, so a grid 552 wide has 552 available, and
            // titles 200 plus 16 plus actions 320 gives 536, which fits; at 512 wide the actions
            // move to row 1 across both columns.
            var fits = titles.DesiredSize.Width + 16 + actions.DesiredSize.Width
                <= grid.ActualWidth;
            System.Windows.Controls.Grid.SetRow(actions, fits ? 0 : 1);
            System.Windows.Controls.Grid.SetColumn(actions, fits ? 1 : 0);
            System.Windows.Controls.Grid.SetColumnSpan(actions, fits ? 1 : 2);
            actions.HorizontalAlignment = fits ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            actions.Margin = fits ? KrLayout.Before(16) : KrLayout.Above(12);
        }
        // Runs once immediately; `ActualWidth` is 0 before layout, so the actions start on the
        // second row until the first SizeChanged.
        Relayout();
        return grid;
    }

    private KrGroupPanel FilterChips()
    {
        var chips = new KrGroupPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        System.Windows.Automation.AutomationProperties.SetName(chips, Loc.L("Show"));
        // A new group name for each header build, so chips from different builds never share a
        // group.
        var group = "library-filter-" + Guid.NewGuid().ToString("N");
        // `IsChecked` is set before the Checked handlers are attached, so building the chips never
        // calls `SetFilter`.
        var all = new LibraryChip(Loc.L("All"), null, group, false, null)
        {
            IsChecked = Filter == LibraryFilter.All,
            Tag = FilterAllKey,
            Margin = KrLayout.After(4)
        };
        var starred = new LibraryChip(Loc.L("Starred"), "\uE735", group, false, null)
        {
            IsChecked = Filter == LibraryFilter.Starred,
            Tag = FilterStarredKey
        };
        // The tags double as focus keys, so focus returns to the rebuilt chip.
        all.Checked += (_, _) => SetFilter(LibraryFilter.All, FilterAllKey);
        starred.Checked += (_, _) => SetFilter(LibraryFilter.Starred, FilterStarredKey);
        chips.Children.Add(all);
        chips.Children.Add(starred);
        return chips;
    }

    /// <summary>Sets the filter and redraws.</summary>
    public void SetFilter(LibraryFilter filter, string? focusKey = null)
    {
        // Checking the filter that is already active does nothing.
        if (Filter == filter)
        {
            return;
        }
        Filter = filter;
        // Before `Build` the filter is only stored; `Build` draws with it.
        if (_root is null)
        {
            return;
        }
        // Deferred so the chip's Checked handler finishes before the header is rebuilt.
        _root.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            Draw();
            if (focusKey is not null)
            {
                RestoreFocus(focusKey);
            }
        });
    }

    // MARK: Empty states

    private FrameworkElement EmptyLibrary()
    {
        var state = new KrEmptyState(
            "\uE8F1",
            Loc.L("Your library is empty"),
            Loc.L("Star a document in Recent Documents (hold Shift), or convert a PDF, EPUB or Word file to an audiobook. You can also drop one here."),
            Loc.L("Convert a file to audiobook"));
        state.ActionButton.Click += (_, _) => _actions.Convert();
        // Same tag as the header's convert button, for focus restoration.
        state.ActionButton.Tag = "convert";
        return state;
    }

    private FrameworkElement NoStarredBooks()
    {
        var state = new KrEmptyState(
            "\uE734",
            Loc.L("No starred books"),
            Loc.L("Star a book to keep it here."),
            Loc.L("Show All"));
        // Focus goes to the All chip because this button disappears with the redraw.
        state.ActionButton.Click += (_, _) => SetFilter(LibraryFilter.All, FilterAllKey);
        return state;
    }

    private void RestoreFocus(string key)
    {
        // Stored so that a `Reload` before the queued call keeps this target; Loaded priority runs
        // after layout, when the new controls exist. If several requests are queued, the last key
        // wins and later calls find nothing.
        _pendingFocus = key;
        _root?.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            FocusPending);
    }

    private static IEnumerable<System.Windows.Controls.Control> Controls(System.Windows.DependencyObject root)
    {
        // Depth-first over the logical tree, parent before descendants; panels are searched but
        // not returned, and non-DependencyObject children such as strings are skipped.
        foreach (var child in System.Windows.LogicalTreeHelper.GetChildren(root))
        {
            if (child is System.Windows.Controls.Control c)
            {
                yield return c;
            }
            if (child is System.Windows.DependencyObject d)
            {
                foreach (var inner in Controls(d))
                {
                    yield return inner;
                }
            }
        }
    }

    private void FocusPending()
    {
        var wanted = _pendingFocus;
        if (wanted is null || _root is null)
        {
            return;
        }
        // Cleared before searching, so a failed search is not retried.
        _pendingFocus = null;
        var tagged = Controls(_root).Where(c => c.Tag is string).ToList();
        // The prefix before the first colon plus ":open", so "abc:star" gives "abc:open"; a tag
        // with no colon such as "convert" gives ":open".
        var cover = wanted[..Math.Max(0, wanted.IndexOf(':'))] + ":open";
        // Tries the exact tag, then the same card's open control, then the first enabled tagged
        // control.
        var sibling = tagged.FirstOrDefault(c => Equals(c.Tag, wanted))
            ?? tagged.FirstOrDefault(c => Equals(c.Tag, cover))
            ?? tagged.FirstOrDefault(c => c.IsEnabled);
        if (sibling is null)
        {
            return;
        }
        sibling.Focus();
    }
}
