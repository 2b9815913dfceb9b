/*
 * Reads the foreground control's selected text through UI Automation on a shared serial worker.
 * When the focused control has no selection, it falls back to the nearest enclosing Document that
 * has one, and it gives up with null once a fixed time budget runs out. The returned Result keeps
 * the live range and the element holding it. StartWalk hands these to a word source that moves one
 * cursor word by word and clones every word it measures, so bounds can be read again later.
 * ToScreen then puts each word's physical bounds onto a single display, in that display's DIPs.
 * Every UI Automation call, the walk's included, must run on Worker.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using LorvoLix.Core.Highlight;
using LorvoLix.Core.Models;
using LorvoLix.Core.Support;

namespace LorvoLix.App.Platform;

/// <summary>
/// Reads the focused control's selected text (and, where the window exposes
/// it, where the selection is) through UI Automation, then walks that
/// selection word by word to learn where each one is.
/// </summary>
/// <remarks>
/// Every UI Automation call goes through the shared <see cref="Worker"/>.
/// </remarks>
internal static class SelectionGeometry
{
    /// <summary>
    /// How long a reading of the focused window may take overall.
    /// </summary>
    private static readonly TimeSpan TextBudget = TimeSpan.FromMilliseconds(700);

    /// <summary>
    /// How long the worker is given before the read is asked on a spare thread.
    /// </summary>
    private static readonly TimeSpan SparePatience = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// How far up from a control that refuses selection patterns the walk
    /// goes, to find its enclosing page.
    /// </summary>
    private const int MaxDocumentHops = 40;

    /// <summary>The UI Automation / COM worker.</summary>
    public static SerialWorker Worker { get; } = new("LorvoLix UI Automation");

    /// <summary>
    /// The selection found in the foreground window, or <c>null</c> when there
    /// isn't one — no focused control, our own process, or a focus
    /// structure that carries no text.
    /// </summary>
    public static async Task<Result?> CurrentSelectionAsync()
    {
        // Used only to log how long a successful read took.
        var clock = Stopwatch.StartNew();
        // Cancelled only when the overall budget runs out; `using` disposes it on every return
        // path.
        using var late = new CancellationTokenSource();
        // Going by SparePatience, a read the worker hasn't taken up within 200 ms is asked on a
        // spare thread, and movedToSpare logs that.
        var read = Worker.RunOrSpare(
            () => ReadSelection(),
            SparePatience,
            late.Token,
            movedToSpare: () => Diagnostics.Log(
                "[selection] the UI Automation worker is busy; asking on a spare thread"));

        // The read races a 700 ms delay. If the delay wins, the read is no longer awaited and the
        // caller gets null even if the read finishes later.
        if (await Task.WhenAny(read, Task.Delay(TextBudget)).ConfigureAwait(true) != read)
        {
            late.Cancel();
            Diagnostics.Log(
                "[selection] UI Automation did not answer in time; copying with Ctrl+C");
            return null;
        }

        Selection? selection;
        // Any failure in the read, COM errors included, is logged and turned into null rather than
        // thrown.
        try { selection = await read.ConfigureAwait(true); }
        catch (Exception ex)
        {
            Diagnostics.Log($"[selection] UI Automation failed: {ex.Message}");
            return null;
        }
        if (selection is null) return null;

        Diagnostics.Log($"[selection] UI Automation: text in {clock.ElapsedMilliseconds} ms");
        // The fields are reordered from the private Selection into the public Result.
        return new Result(selection.Text, selection.Range, selection.Holder);
    }

    /// <summary>
    /// Starts walking the selection's words on the shared worker. The caller
    /// owns the job.
    /// </summary>
    public static SelectionWalkJob StartWalk(Result selection) =>
        new(
            new UiaWordSource(selection.Range, selection.Holder),
            selection.Text,
            Worker);

    /// <summary>
    /// Where a walk's words are right <em>now</em>: each visible word's physical
    /// bounds expressed in the DIPs of the display that holds the first visible
    /// word; words elsewhere get an empty box.
    /// </summary>
    public static WordBoxes ToScreen(SelectionWalkResult walk)
    {
        // Any exception while placing boxes gives an empty word list on the display under the
        // cursor. This includes `First` finding no single display that holds a word.
        try { return OnScreen(walk, walk.Frame); }
        catch (Exception ex)
        {
            Diagnostics.Log($"[selection] word boxes could not be placed: {ex.GetType().Name}");
            return new WordBoxes(walk with { Words = Array.Empty<WalkedWord>() },
                WindowsDisplayGeometry.DisplayIdUnderCursor());
        }
    }

    private static WordBoxes OnScreen(SelectionWalkResult walk, RectD? frame)
    {
        // Each display id is paired with its physical bounds so the matching display's id can be
        // recovered later.
        var displays = WindowsDisplayGeometry.DisplayIds
            .Select(id => (id, Bounds: ToRectD(
                WindowsDisplayGeometry.PhysicalBounds(id))))
            .ToArray();
        var bounds = displays.Select(d => d.Bounds).ToArray();
        int? home = null;
        var words = new WalkedWord[walk.Words.Count];
        for (var i = 0; i < words.Length; i++)
        {
            var word = walk.Words[i];
            // Visibility is tested against the frame and every display at once, but the display
            // that owns the word is chosen from the word's own bounds alone.
            var on = SelectionHighlightPlan.IsVisible(word.Bounds, frame, bounds)
                // The display holding the word's own extent, without the frame.
                ? displays.First(d => SelectionHighlightPlan.IsVisible(
                    word.Bounds, null, [d.Bounds])).id
                : (int?)null;
            // Only the first visible word fixes the home display. For words found on displays 1,
            // 2, 1, home is 1: the second word gets RectD.Zero and the third is converted.
            home ??= on;
            // The physical box is rounded outward to whole pixels, then converted to the home
            // display's DIPs.
            words[i] = on is int id && id == home
                ? word with { Bounds = WindowsDisplayGeometry.PhysicalToDip(
                    ToRectangle(word.Bounds), id) }
                : word with { Bounds = RectD.Zero };
        }
        // When no word is visible, home stays null and the display under the cursor is used.
        return new WordBoxes(walk with { Words = words },
            home ?? WindowsDisplayGeometry.DisplayIdUnderCursor());
    }

    private static Selection? ReadSelection()
    {
        // The focused element of the whole desktop, in whatever process it lives.
        var focused = AutomationElement.FocusedElement;
        if (focused is null)
        {
            Diagnostics.Log("[selection] UI Automation: no focused element");
            return null;
        }
        // Never reach into our own windows.
        if (focused.Current.ProcessId == Environment.ProcessId) return null;

        // A selection on the focused control itself always wins over one on an enclosing page.
        var direct = SelectionOf(focused);
        if (direct is not null) return direct;

        // The focused control has no selection of its own: look for one on
        // an enclosing Document.
        var page = PageSelection(focused);
        Diagnostics.Log(
            $"[selection] UI Automation: the focused {focused.Current.ControlType.ProgrammaticName} "
            + "has no selected text; web-page selection "
            + (page is null ? "none" : "found"));
        return page;
    }

    /// <summary>The selection <c>element</c>'s TextPattern reports, if any.</summary>
    private static Selection? SelectionOf(AutomationElement element)
    {
        // A selection counts only if the element has a TextPattern that supports selection and
        // reports non-blank text. Only the first range is used.
        if (!element.TryGetCurrentPattern(TextPattern.Pattern, out var pattern)) return null;
        var text = (TextPattern)pattern;
        if (text.SupportedTextSelection == SupportedTextSelection.None) return null;
        var ranges = text.GetSelection();
        if (ranges.Length == 0) return null;
        // -1 asks for the range's full text with no length limit.
        var selected = ranges[0].GetText(-1);
        // A whitespace-only selection counts as none, which lets ReadSelection go on to look for a
        // page selection.
        return string.IsNullOrWhiteSpace(selected)
            ? null
            : new Selection(ranges[0], selected, element);
    }

    /// <summary>The selection of the Document <c>focused</c> sits inside, if any.</summary>
    private static Selection? PageSelection(AutomationElement focused)
    {
        // Climbs at most MaxDocumentHops parents in the control view and stops at the desktop
        // root. Only Document ancestors are asked, and the nearest one with a selection wins.
        var walker = TreeWalker.ControlViewWalker;
        var climb = focused;
        for (var hop = 0; hop < MaxDocumentHops; hop++)
        {
            climb = walker.GetParent(climb);
            if (climb is null || climb == AutomationElement.RootElement) return null;
            if (climb.Current.ControlType != ControlType.Document) continue;
            var page = SelectionOf(climb);
            if (page is not null) return page;
        }
        return null;
    }

    /// <summary>
    /// The control's rectangle as the window stands now, in physical pixels
    /// like every other screen rectangle here — <c>null</c> when it reports
    /// none or refuses to say.
    /// </summary>
    private static RectD? FrameOf(AutomationElement element)
    {
        // Reading Current can throw once the element is gone; any exception becomes null. Empty,
        // non-positive or infinite-width rectangles also give null.
        try
        {
            var b = element.Current.BoundingRectangle;
            return b.IsEmpty || b.Width <= 0 || b.Height <= 0 || double.IsInfinity(b.Width)
                ? null
                : new RectD(b.X, b.Y, b.Width, b.Height);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// An ArgumentException from the range is treated as no rectangles; other exceptions still
    /// propagate.
    /// </summary>
    private static Rect[] BoundingRectangles(TextPatternRange range)
    {
        try { return range.GetBoundingRectangles(); }
        catch (ArgumentException) { return Array.Empty<Rect>(); }
    }

    /// <summary>
    /// Hands out a selection's words one at a time through UI Automation.
    /// </summary>
    /// <remarks>
    /// Mutable COM state; every method runs on the shared worker. One range
    /// cursor is moved word by word, and each word whose bounds are read keeps
    /// its own clone so its bounds can be read again later.
    /// </remarks>
    private sealed class UiaWordSource : ISelectionWordSource
    {
        /// <summary>
        /// The selection range is only cloned and compared against; the walk never moves it.
        /// </summary>
        private readonly TextPatternRange selection;
        private readonly AutomationElement holder;
        /// <summary>
        /// Extents this source has cloned and handed to the walk —
        /// <see cref="BoundsAgain"/> re-reads them — in walk order.
        /// </summary>
        private readonly List<TextPatternRange> _kept = new List<TextPatternRange>();
        private TextPatternRange? _word; // one cursor, moved word by word
        private bool _lastWasEmpty; // the last word read was empty; the next move expands to a whole word

        public UiaWordSource(TextPatternRange selection, AutomationElement holder)
        {
            this.selection = selection;
            this.holder = holder;
        }

        public RectD? HolderFrame() => FrameOf(holder);

        /// <summary>
        /// The first call builds the cursor from the selection's start. Later calls step it one
        /// word, and it returns false when it can't move or when its start reaches the selection's
        /// end. For a selection of one word, the first call returns true; the next move starts at
        /// or past the end and returns false.
        /// </summary>
        public bool MoveNext()
        {
            if (_word is null)
            {
                // A private cursor: collapsed to the selection's start, then
                // widened to its first word.
                _word = selection.Clone();
                // Moving End onto Start collapses the clone to an empty range at the selection's
                // start.
                _word.MoveEndpointByRange(TextPatternRangeEndpoint.End, _word, TextPatternRangeEndpoint.Start);
                _word.MoveEndpointByUnit(TextPatternRangeEndpoint.End, TextUnit.Word, 1);
            }
            else
            {
                // Move returns the number of units actually moved, so 0 means the text has no
                // further word.
                if (_word.Move(TextUnit.Word, 1) == 0) return false;
                // After an empty word, the moved range is widened to a whole word so it doesn't
                // stay empty.
                if (_lastWasEmpty) _word.ExpandToEnclosingUnit(TextUnit.Word);
            }
            // The walk ends once the word starts at or beyond the selection's end.
            return _word.CompareEndpoints(TextPatternRangeEndpoint.Start, selection, TextPatternRangeEndpoint.End) < 0;
        }

        /// <summary>
        /// This sets _lastWasEmpty, so CurrentText must be called before the next MoveNext for the
        /// empty-word expansion to take effect.
        /// </summary>
        public string CurrentText()
        {
            var text = _word?.GetText(-1) ?? string.Empty;
            _lastWasEmpty = text.Length == 0;
            return text;
        }

        /// <summary>
        /// Shrinks the live cursor itself, so a later CurrentBounds measures and keeps the trimmed
        /// extent. It does nothing before the first MoveNext.
        /// </summary>
        public void TrimCurrentEnd(int characters) =>
            _word?.MoveEndpointByUnit(TextPatternRangeEndpoint.End, TextUnit.Character, -characters);

        /// <summary>
        /// The current word's bounds; a clone of the cursor goes into the kept
        /// list so the bounds can be read again.
        /// </summary>
        public IReadOnlyList<RectD> CurrentBounds()
        {
            // Before the first MoveNext, nothing is measured and nothing is kept.
            if (_word is null) return Array.Empty<RectD>();
            var ours = Rects(_word);
            // Every call appends one clone, so BoundsAgain indices follow the order of
            // CurrentBounds calls; calling twice for one word adds two entries.
            _kept.Add(_word.Clone());
            return ours;
        }

        /// <returns>
        /// The current bounds of the word kept at <paramref name="index"/>, or
        /// none when there is no such word.
        /// </returns>
        public IReadOnlyList<RectD> BoundsAgain(int index)
        {
            // An out-of-range index gives an empty list rather than throwing.
            if (index < 0 || index >= _kept.Count) return Array.Empty<RectD>();
            return Rects(_kept[index]);
        }

        /// <summary>
        /// Drops every clone this source made and the cursor.
        /// </summary>
        public void Release()
        {
            // TrimExcess also frees the list's capacity. With _word null, a later MoveNext would
            // start again from the selection's start.
            _kept.Clear();
            _kept.TrimExcess();
            _word = null;
        }

        /// <summary>
        /// Each UI Automation Rect is copied field by field into a RectD; a failed read gives an
        /// empty array.
        /// </summary>
        private static RectD[] Rects(TextPatternRange range) =>
            BoundingRectangles(range).Select(r => new RectD(r.X, r.Y, r.Width, r.Height)).ToArray();
    }

    /// <summary>
    /// Converts between display rectangles and <see cref="RectD"/>.
    /// </summary>
    private static RectD ToRectD(Rectangle r) =>
        new(r.X, r.Y, r.Width, r.Height);

    /// <summary>
    /// Rounds outward so the box never shrinks: X 10.4 and Right 20.2 become left 10 and right 21,
    /// a width of 11.
    /// </summary>
    private static Rectangle ToRectangle(RectD r) =>
        Rectangle.FromLTRB(
            (int)Math.Floor(r.X), (int)Math.Floor(r.Y),
            (int)Math.Ceiling(r.Right), (int)Math.Ceiling(r.Bottom));

    /// <summary>
    /// A walk whose words carry their boxes in the DIPs of one display.
    /// <see cref="DisplayId"/> is the display of the first visible word, or
    /// the one under the cursor when none is visible (<see cref="ToScreen"/>).
    /// </summary>
    public sealed record WordBoxes(SelectionWalkResult Walk, int DisplayId);

    /// <summary>
    /// A selection: its text, the live range, and the element holding it.
    /// </summary>
    public sealed record Result(string Text, TextPatternRange Range, AutomationElement Holder);

    /// <summary>
    /// The same three values as Result, in a different order; CurrentSelectionAsync maps them by
    /// name.
    /// </summary>
    private sealed record Selection(TextPatternRange Range, string Text, AutomationElement Holder);
}
