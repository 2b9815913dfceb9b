/*
 * Highlighting a selection on screen: the words read aloud are matched to the walked lines'
 * boxes, a word left unboxed keeps the line it sits in whole, the plan routes the read to the
 * screen only when enough of them are boxed and the boxes follow the words, the walk reports an
 * empty holder as its own outcome, and boxes walked before a scroll are moved by the shift
 * measured since.
 */
using LorvoLix.Core.Highlight;
using LorvoLix.Core.Models;

namespace LorvoLix.Core.Tests.Highlight;

public sealed class SelectionHighlightTests
{
    static WalkedWord Line(string text, double x, double y) => new(text, new RectD(x, y, 40, 10));

    [Fact]
    public void SpokenWordsTakeTheBoxesOfTheWalkedWordsTheyMatch()
    {
        // "brave" is read but was never walked; "wrld" is a misread "world".
        var walked = new[] { Line("Hello", 0, 0), Line("new", 50, 0), Line("wrld", 100, 0) };

        var placement = SelectionHighlightPlan.Arrange("Hello, brave new world!", walked);

        Assert.Equal(["Hello", "brave", "new", "world"], placement.Words.Select(w => w.Text));
        Assert.Equal(new RectD(0, 0, 40, 10), placement.Words[0].Bounds);
        Assert.True(placement.Words[1].Bounds.IsEmpty);
        Assert.Equal(new RectD(50, 0, 40, 10), placement.Words[2].Bounds);
        Assert.Equal(new RectD(100, 0, 40, 10), placement.Words[3].Bounds);
        // The spoken word at offset 17 ("world") reports the walked line it came from.
        Assert.Equal(2, placement.WalkedAt[17]);
        // The unboxed "brave" leaves the words around it on one line, so the sentence is one band.
        Assert.Single(new ScreenHighlightLayout(placement.Words).SentenceRects(new TextRange(0, 23)));
    }

    [Theory]
    [InlineData(3, false, SelectionHighlightRoute.OnScreen)]
    [InlineData(2, false, SelectionHighlightRoute.ReadingPane)]
    [InlineData(5, true, SelectionHighlightRoute.ReadingPane)]
    public void TheScreenIsUsedOnlyWhenEnoughWordsHaveBoxesThatFollowThem(
        int boxed, bool stacked, SelectionHighlightRoute route)
    {
        var words = new[] { "one", "two", "three", "four", "five" };
        var walked = words.Select((w, i) => i < boxed
            ? Line(w, stacked ? 0 : i * 50, 0)
            : new WalkedWord(w, RectD.Zero)).ToArray();
        var walk = new SelectionWalkResult(SelectionWalkOutcome.Completed, walked, 12);

        var decision = SelectionHighlightPlan.Decide("one two three four five", walk);

        Assert.Equal(route, decision.Route);
    }

    [Fact]
    public void AHolderWithNoLinesEndsTheWalkAsNoTextAtTheCursor()
    {
        var empty = new SelectionWordWalk(new Lines(), "some text");
        empty.Run();
        Assert.Equal(SelectionWalkOutcome.NoTextAtCursor, empty.Snapshot().Outcome);

        // A holder with lines stops as soon as their letters cover the text read.
        var source = new Lines("first line ", "second", "third");
        var walk = new SelectionWordWalk(source, "first line second");
        walk.Run();
        var result = walk.Snapshot();
        Assert.Equal(SelectionWalkOutcome.Completed, result.Outcome);
        Assert.Equal(["first line", "second"], result.Words.Select(w => w.Text));
    }

    [Fact]
    public void BoxesWalkedBeforeAScrollAreMovedByTheShiftSince()
    {
        var tracker = new SelectionBoxTracker();
        // Word 0 was walked with no shift, word 1 after the page had moved 10 points up.
        var walk = new SelectionWalkResult(SelectionWalkOutcome.Completed,
            [Line("a", 100, 200), Line("b", 100, 300)], 5)
        {
            WalkShifts = [new WalkShift(1, 0, -10)],
            Shift = new PageShift(0, -25, Stamp: 1),
        };

        var placed = tracker.Place(walk);

        Assert.Equal(new RectD(100, 175, 40, 10), placed[0].Bounds);
        Assert.Equal(new RectD(100, 285, 40, 10), placed[1].Bounds);
    }

    /// <summary>A holder reporting fixed lines, each with one box.</summary>
    sealed class Lines(params string[] lines) : ISelectionWordSource
    {
        int _at = -1;
        string _current = "";

        public bool MoveNext()
        {
            if (++_at >= lines.Length) return false;
            _current = lines[_at];
            return true;
        }

        public string CurrentText() => _current;

        public void TrimCurrentEnd(int characters) => _current = _current[..^characters];

        public IReadOnlyList<RectD> CurrentBounds() => [new RectD(0, _at * 20, 10 * _current.Length, 12)];
    }
}
