/*
 * Reads a holder's lines forward through ISelectionWordSource, keeping each line's trimmed text
 * and combined box until the letters kept cover the text being read back. RunSlice is the unit of
 * work: it advances line by line until a stopping rule fires or its time slice runs out, and End
 * keeps only the first outcome reached. The word list and the outcome sit under a lock, so Count,
 * WordAt and Snapshot can read from other threads while one thread steps. SelectionWalkResult
 * carries a snapshot together with the shift runs and frame that a caller attaches.
 */
namespace LorvoLix.Core.Highlight;

using System.Diagnostics;
using LorvoLix.Core.Models;

/// <summary>
/// What the page's own holder can say about itself: lines and each line's boxes, reporting each
/// line once.
/// </summary>
public interface ISelectionWordSource {
    /// <summary>Advances to the next reported line; false once the holder has reported them all.</summary>
    bool MoveNext();

    /// <summary>The current line's text; empty reads are possible and expected.</summary>
    string CurrentText();

    /// <summary>Removes the given number of whitespace characters from the end of the current line.</summary>
    void TrimCurrentEnd(int characters);

    /// <summary>The current line's boxes; must not change until MoveNext succeeds again.</summary>
    IReadOnlyList<RectD> CurrentBounds();

    /// <summary>A fresh read of one walked line's boxes, under the page's current scroll.</summary>
    IReadOnlyList<RectD> BoundsAgain(int index) => [];

    /// <summary>The holder's rectangle, or null when unknown.</summary>
    RectD? HolderFrame() => null;

    /// <summary>Releases the holder. Called after the walk has stopped; must tolerate double calls.</summary>
    void Release() { }
}

/// <summary>
/// One walked line: its text with trailing whitespace cleared, and the box the line's bounds
/// make up. Bounds is empty when the holder knows no box for the line.
/// </summary>
public sealed record WalkedWord(string Text, RectD Bounds);

/// <summary>
/// A walk's answer: its outcome, the words walked so far and the elapsed time, with the holder's
/// frame and the shifts measured along the way.
/// </summary>
public sealed record SelectionWalkResult(
    SelectionWalkOutcome Outcome,
    IReadOnlyList<WalkedWord> Words,
    long ElapsedMs) {
    /// <summary>
    /// Defaults to an empty list, so a result built without runs still has a list to pass to
    /// WalkShift.At.
    /// </summary>
    public IReadOnlyList<WalkShift> WalkShifts { get; init; } = [];
    public PageShift Shift { get; init; }

    /// <summary>The holder's rectangle as read by the job; null when none was read.</summary>
    public RectD? Frame { get; init; }

    public PointD ShiftAtWalk(int index) => WalkShift.At(WalkShifts, index);
}

/// <summary>
/// The first walk for a selection gesture: one holder, read lines forward from the start until
/// the words cover the text being read. Lives on one worker thread only: construct and
/// run there; Stop, Count, WordAt and Snapshot are safe from other threads.
/// </summary>
/// <remarks>
/// Lines are added until their letters cover the text, bounded by a line cap (by default twice
/// the text's own words) and a wall-clock budget.
/// </remarks>
public sealed class SelectionWordWalk {
    /// <summary>The walk never exceeds this many lines, whatever the selection.</summary>
    public const int MaxWords = 3000;

    /// <summary>However short the selection, the default cap is at least this many lines.</summary>
    public const int MinCap = 300;

    /// <summary>
    /// Guards _words and _outcome, the state other threads read through Count, WordAt and Snapshot.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<WalkedWord> _words = [];
    private readonly ISelectionWordSource _source;
    private readonly Stopwatch _clock = new();
    private readonly int _targetLetters, _limit;
    private readonly TimeSpan _budget;
    private readonly Func<TimeSpan>? _elapsed;
    private SelectionWalkOutcome? _outcome;
    /// <summary>
    /// Volatile so that a Stop on another thread is seen by the stepping thread without a lock.
    /// </summary>
    private volatile bool _stopped;
    /// <summary>
    /// _letters sums the letters of the lines kept; _walked counts those lines against the cap.
    /// </summary>
    private int _letters, _walked;
    /// <summary>
    /// Stays true until MoveNext first succeeds, so a holder with no lines at all ends as
    /// NoTextAtCursor rather than Completed.
    /// </summary>
    private bool _first = true;

    /// <summary>The cap a text walk runs with: twice its own words, within
    /// <see cref="MinCap"/> and under <see cref="MaxWords"/>.</summary>
    public static int CapFor(string readText) =>
        Math.Min(MaxWords, Math.Max(MinCap, 2 * SelectionHighlightPlan.WordCount(readText)));

    /// <param name="source">the line enumerator</param>
    /// <param name="readText">the text currently being read back (the walk stops when its letters
    /// are covered)</param>
    /// <param name="maxWords">the line limit; null uses <see cref="CapFor"/></param>
    /// <param name="budget">the wall-clock budget; null uses <see cref="Budget"/></param>
    /// <param name="elapsed">the clock the budget is measured on: null is the walk's own stopwatch,
    /// which starts on its first slice</param>
    public SelectionWordWalk(ISelectionWordSource source, string readText, int? maxWords = null,
                             TimeSpan? budget = null, Func<TimeSpan>? elapsed = null) {
        _source = source;
        // At least 1, so a text with no letters still needs one line with letters before the walk
        // completes.
        _targetLetters = Math.Max(1, WordBoxAligner.LetterCount(readText));
        // With the default cap, a 40-word text gives max(300, 80) = 300 lines, and a 2000-word
        // text gives min(3000, 4000) = 3000.
        _limit = maxWords ?? CapFor(readText);
        _budget = budget ?? Budget;
        _elapsed = elapsed;
    }

    /// <summary>How long the walk may run before it reports what it has.</summary>
    public static readonly TimeSpan Budget = TimeSpan.FromSeconds(4);

    /// <summary>Time since the walk's first slice ran, on the clock the walk was built with.</summary>
    public TimeSpan Elapsed => _elapsed?.Invoke() ?? _clock.Elapsed;

    /// <summary>Words walked so far; may grow while the walk runs.</summary>
    public int Count { get { lock (_gate) return _words.Count; } }

    /// <summary>The word at an index if the walk has reached it, else null.</summary>
    public WalkedWord? WordAt(int index) {
        lock (_gate)
            return index >= 0 && index < _words.Count ? _words[index] : null;
    }

    /// <summary>Asks the walk to stop after its current word. Idempotent; the walk's words stay
    /// readable.</summary>
    public void Stop() => _stopped = true;

    /// <summary>True once <see cref="Stop"/> ran; reading it never waits on the walk's thread.</summary>
    public bool IsStopped => _stopped;

    /// <summary>The answer now: words walked so far, flagged walking until the walk has decided,
    /// and its own elapsed time; callable any time, from any thread.</summary>
    public SelectionWalkResult Snapshot(SelectionWalkOutcome unfinished = SelectionWalkOutcome.Walking) {
        lock (_gate) {
            // An undecided walk reports the caller's chosen unfinished outcome, Walking by
            // default.
            SelectionWalkOutcome outcome = _outcome ?? unfinished;
            return new SelectionWalkResult(outcome, _words.ToArray(), (long)Elapsed.TotalMilliseconds);
        }
    }

    /// <summary>Runs the walk until a <see cref="SelectionWalkOutcome"/> is reached. Never throws
    /// into the caller: a broken holder ends the walk as Failed with the words walked so far.</summary>
    public void Run() {
        // An infinite slice makes RunSlice loop until it decides, so one call runs the whole walk.
        do { } while (!RunSlice(Timeout.InfiniteTimeSpan));
    }

    /// <summary>Runs until the walk decides or ``slice`` of wall time has gone, whichever comes
    /// first: true when decided. Stop() still lands within one word.</summary>
    public bool RunSlice(TimeSpan slice) {
        // The stopwatch starts on the first slice rather than at construction, so time spent
        // queued beforehand does not count against the budget; an injected clock is used as given.
        if (!_clock.IsRunning) _clock.Start();
        TimeSpan sliceStart = Elapsed;
        try {
            do {
                // A stop returns true without recording an outcome, so Snapshot keeps reporting
                // the unfinished outcome.
                if (_stopped) return true; // the caller decided this walk is no longer wanted
                // The cap and the budget are checked before another line is read, so a walk that
                // hits both reports Capped.
                if (_walked >= _limit) return End(SelectionWalkOutcome.Capped);
                if (Elapsed >= _budget) return End(SelectionWalkOutcome.TimedOut);
                // Running out of lines after at least one line was reported counts as Completed,
                // even when the letters were not covered.
                if (!_source.MoveNext()) return End(_first ? SelectionWalkOutcome.NoTextAtCursor : SelectionWalkOutcome.Completed);
                _first = false;
                if (Step()) return End(SelectionWalkOutcome.Completed);
            } while (slice == Timeout.InfiniteTimeSpan || Elapsed - sliceStart < slice);
            return false;
        } catch (Exception) {
            // Any exception from the source ends the walk as Failed and keeps the words already
            // added.
            return End(SelectionWalkOutcome.Failed);
        }
    }

    /// <returns>true when the target letters are reached.</returns>
    private bool Step() {
        string raw = _source.CurrentText() ?? string.Empty;
        int letters = WordBoxAligner.LetterCount(raw);
        // Lines without letters are skipped: they are not kept and do not count toward the cap.
        if (letters == 0) return false;
        int trailing = TrailingSpaces(raw);
        // The holder's own line is trimmed before its bounds are read; the kept text is trimmed
        // separately with TrimEnd.
        if (trailing > 0) _source.TrimCurrentEnd(trailing);
        RectD bounds = SelectionHighlightPlan.LineBox(_source.CurrentBounds());
        lock (_gate) _words.Add(new WalkedWord(raw.TrimEnd(), bounds));
        _letters += letters;
        _walked++;
        // For example, with a target of 50 letters and lines of 30 and 25 letters, _letters is 55
        // after the second line, so the walk completes with two lines.
        return _letters >= _targetLetters;
    }

    /// <summary>The whitespace at the end of the text, counted so that a CRLF pair counts as one.</summary>
    public static int TrailingSpaces(string text) {
        int n = 0;
        for (int i = text.Length - 1; i >= 0 && char.IsWhiteSpace(text[i]);) {
            // A \r\n pair steps back two characters but counts once; for example, "ab \r\n" gives
            // 2, one for the pair and one for the space.
            i -= text[i] == '\n' && i > 0 && text[i - 1] == '\r' ? 2 : 1;
            n++;
        }
        return n;
    }

    private bool End(SelectionWalkOutcome outcome) {
        // ??= keeps the first outcome, so a later End cannot overwrite it, yet every caller still
        // gets true.
        lock (_gate) _outcome ??= outcome;
        return true;
    }
}
