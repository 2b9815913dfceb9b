/*
 * Drives one SelectionWordWalk in short slices on a worker, reposting itself after each slice so
 * queued measure and release work can run in between. StartAsync posts the first slice once and
 * waits briefly on Over, and AnswerAsync may then wait longer for a first word. Each slice first
 * reads the holder frame (first slice only) or remeasures an anchor word, records the current
 * shift as a run from the current word count, then walks. It publishes a snapshot when the
 * interval has passed or the shift stamp has changed. The frame, shift and runs are shared with
 * Current under _gate.
 */
namespace LorvoLix.Core.Highlight;

using LorvoLix.Core.Models;
using LorvoLix.Core.Support;

/// <summary>
/// One begin-to-last walk for one click: walks forward from the start on a queue, shares walked
/// words with whoever asks, snapshots the running path ~4/second, and publishes a last snapshot
/// when it finishes. While it walks it also measures how far words have moved from their walked
/// boxes and reports that as the shift later words are placed with.
/// </summary>
public sealed class SelectionWalkJob {
    private readonly ISelectionWordSource _source;
    private readonly SelectionWordWalk _walk;
    private readonly SerialWorker _worker;
    private readonly TimeSpan _interval;
    private readonly TimeSpan _slice;
    private readonly TimeSpan _budget;
    /// <summary>
    /// _over completes once, and TrySetResult lets every end path call it without checking.
    /// RunContinuationsAsynchronously keeps awaiting callers from running inline on the worker
    /// thread that completes it.
    /// </summary>
    private readonly TaskCompletionSource _over = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _firstWords = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object _gate = new();

    /// <summary>
    /// Holds the newest requested index, or -1 when none is pending; MeasureNow swaps it back to
    /// -1, so each request is served at most once.
    /// </summary>
    private int _measureWanted = -1;
    private int _measureQueued; // one MeasureNow at a time; the latest index wins
    private RectD? _frame;     // holder rect read once, on the worker, then published under _gate
    /// <summary>
    /// Set to 1 by the first StartAsync, so only one caller posts the first slice; Stop reads it to
    /// settle Over for a job that never started.
    /// </summary>
    private int _started;
    /// <summary>
    /// Starts at -1, which no word count can equal, so the first Publish always reports, even with
    /// zero words.
    /// </summary>
    private int _publishedWords = -1;
    private TimeSpan _publishedAt = TimeSpan.Zero;

    /// <summary>The shift stamp of the last published snapshot: a snapshot whose shift stamp has
    /// not changed and whose word count is the same has nothing new to say.</summary>
    private int _publishedStamp;
    // The shift and the runs read under the gate; publication facts, same for every reader.
    private PageShift _shift;
    /// <summary>
    /// Shift runs, each starting at a word index; KeepShiftForNextWords drops runs at or past a new
    /// run's start before adding it, so starts stay ascending with the newest run last.
    /// </summary>
    private readonly List<WalkShift> _walkShifts = [];

    /// <summary>The first walked word with a box, once known: the point the shift is measured at.</summary>
    private int _anchor = -1;
    /// <summary>
    /// The next word index MeasureAnchor checks; it only moves forward, so each walked word is
    /// examined once.
    /// </summary>
    private int _anchorScan;

    public SelectionWalkJob(ISelectionWordSource source, string readText, SerialWorker worker,
        int? maxWords = null, TimeSpan? budget = null, TimeSpan? interval = null, TimeSpan? slice = null) {
        _source = source;
        _worker = worker;
        _budget = budget ?? SelectionWordWalk.Budget;
        _walk = new SelectionWordWalk(source, readText, maxWords, _budget);
        _interval = interval ?? SnapshotInterval;
        _slice = slice ?? Slice;
    }

    /// <summary>Called on the worker with each published snapshot.</summary>
    public Action<SelectionWalkResult>? OnSnapshot { get; set; }

    /// <summary>Called on the worker with one word's measured box.</summary>
    public Action<WordMeasurement>? OnMeasured { get; set; }

    /// <summary>Finishes once an answer can no longer change, or the job has stopped.</summary>
    public Task Over => _over.Task;

    /// <summary>True once Stop ran.</summary>
    public bool IsStopped => _walk.IsStopped;

    /// <summary>Starts the walk if nothing else has, waits up to the decision budget
    /// (<see cref="DecisionBudget"/> by default) for it to end, and returns whatever it has; an
    /// unfinished walk keeps going and shares its words with later callers.</summary>
    public async Task<SelectionWalkResult> StartAsync(TimeSpan? decisionBudget = null) {
        // Exchange returns the old value, so only the first of concurrent callers posts the
        // initial slice; later callers just wait and read Current.
        if (Interlocked.Exchange(ref _started, 1) == 0)
            _worker.Post(() => Continue(first: true));
        // Whichever comes first ends the wait, and nothing throws on timeout: an undecided walk
        // comes back with a Walking outcome and its partial path.
        await Task.WhenAny(_over.Task, Task.Delay(decisionBudget ?? DecisionBudget)).ConfigureAwait(false);
        return Current();
    }

    /// <summary>Starts the walk and, when it is still walking without any words after the decision
    /// budget, waits further until it has a first word, stops, or the walk budget has passed.</summary>
    public async Task<SelectionWalkResult> AnswerAsync(TimeSpan? decisionBudget = null) {
        SelectionWalkResult result = await StartAsync(decisionBudget).ConfigureAwait(false);
        // Returns at once when the walk has decided, already has words, or was stopped; only an
        // empty, still-walking result waits on _firstWords, for at most one more walk budget.
        if (result.Outcome != SelectionWalkOutcome.Walking || result.Words.Count > 0 || IsStopped)
            return result;
        await Task.WhenAny(_firstWords.Task, Task.Delay(_budget)).ConfigureAwait(false);
        return Current();
    }

    /// <summary>The walk's answer right now: the path walked so far, walking or not, under the
    /// shift the measures have reached it with.</summary>
    public SelectionWalkResult Current() {
        lock (_gate)
            return _walk.Snapshot() with { Frame = _frame, WalkShifts = [.._walkShifts], Shift = _shift };
    }

    /// <summary>Ends the walk and releases the holder on the worker. Idempotent; the walk's words
    /// stay readable.</summary>
    public void Stop() {
        if (_walk.IsStopped) return;
        _walk.Stop();
        // Releases any AnswerAsync caller waiting for a first word that will now never arrive.
        _firstWords.TrySetResult();
        // Nothing will drive an unstarted job after this, so it cannot end on its own.
        if (Volatile.Read(in _started) == 0) _over.TrySetResult();
        // Release runs on the worker, the same place the walk's own reads of the source happen.
        _worker.Post(Release);
    }

    /// <summary>Asks for one walked word's bounds, read fresh from the source on the worker; a
    /// newer request replaces one not yet served.</summary>
    public void Measure(int index) {
        if (index < 0 || _walk.IsStopped) return;
        Interlocked.Exchange(ref _measureWanted, index);
        // Only the caller that flips _measureQueued from 0 to 1 posts MeasureNow; for example,
        // Measure(3) then Measure(7) before the worker runs gives one post, and it reads index 7.
        if (Interlocked.Exchange(ref _measureQueued, 1) == 0) _worker.Post(MeasureNow);
    }

    private void MeasureNow() {
        // The flag is cleared before the index is taken, so a Measure that arrives after this
        // point posts a fresh MeasureNow instead of being lost.
        Volatile.Write(ref _measureQueued, 0);
        int index = Interlocked.Exchange(ref _measureWanted, -1);
        if (index < 0 || _walk.IsStopped) return;
        RectD box;
        RectD? frame;
        try {
            box = SelectionHighlightPlan.LineBox(_source.BoundsAgain(index));
            frame = _source.HolderFrame();
        } catch (Exception) {
            return; // holder gone (viewer closed): caller gets no bounds and keeps it unplaced
        }
        if (_walk.IsStopped) return; // the job ended under the read; no late report
        // ShiftFrom may also move the job's shift from this fresh box; its result is null when
        // there was nothing to measure or the shift moved by one unit or less.
        var measurement = new WordMeasurement(index, box, frame) { Shift = ShiftFrom(index, box) };
        try { OnMeasured?.Invoke(measurement); } catch (Exception) { } // a broken drawer must not stall moves
    }

    private void Continue(bool first) {
        // Every path that ends the walk settles _over, which releases StartAsync waiters and Over
        // observers.
        if (_walk.IsStopped) { _over.TrySetResult(); return; }
        // The first slice reads the holder frame once; later slices instead remeasure the anchor
        // word to track scrolling.
        if (first) ReadFrame(); else MeasureAnchor();
        if (_walk.IsStopped) { _over.TrySetResult(); return; }
        // Records the current shift for words from the current count on, before this slice walks
        // them.
        KeepShiftForNextWords();
        bool finished = _walk.RunSlice(_slice);
        // Stopped under the slice: the holder is going away, so the next answer is not a result for
        // this click.
        if (_walk.IsStopped) { _over.TrySetResult(); return; }
        if (finished) {
            Publish();
            _firstWords.TrySetResult();
            _over.TrySetResult();
            return;
        }
        // An unfinished walk that already has words releases AnswerAsync without waiting for the
        // end.
        if (_walk.Count > 0) _firstWords.TrySetResult();
        // Publishes when the snapshot interval has passed since the last delivered snapshot or
        // when a measure has bumped the shift stamp; Publish still skips a snapshot with neither
        // new words nor a new stamp.
        if (_walk.Elapsed - _publishedAt >= _interval || _shift.Stamp != _publishedStamp) Publish();
        _worker.Post(() => Continue(first: false));
    }

    /// <summary>Looks for the first walked word with a box until one is known, then measures the
    /// shift from its walked box to where it is now.</summary>
    private void MeasureAnchor() {
        // Returns without measuring if the walk has not yet reached a word with a non-empty box.
        while (_anchor < 0) {
            WalkedWord? word = _walk.WordAt(_anchorScan);
            if (word is null) return;                        // not walked that far yet
            if (!word.Bounds.IsEmpty) _anchor = _anchorScan; // grounded word: its box says where scroll left it
            _anchorScan++;
        }
        RectD now;
        // A failing read leaves the shift unchanged for this slice.
        try { now = SelectionHighlightPlan.LineBox(_source.BoundsAgain(_anchor)); } catch (Exception) { return; }
        // The returned value is discarded; the updated _shift is what KeepShiftForNextWords and
        // Publish pick up.
        ShiftFrom(_anchor, now);
    }

    /// <summary>The new shift a word's current box gives against its walked box, or null when there
    /// is nothing to measure or the shift has not moved by more than a unit.</summary>
    private PageShift? ShiftFrom(int index, RectD now) {
        if (now.IsEmpty) return null;
        WalkedWord? word = _walk.WordAt(index);
        RectD anchorBox;
        if (word is null || (anchorBox = word.Bounds).IsEmpty) return null;
        lock (_gate) {
            PointD shiftNow = ShiftAtWalk(index);
            // For example, with no runs, a walked box at Y 100 and a current box at Y 60 give
            // deltaY = 0 + 60 - 100 = -40.
            double deltaX = shiftNow.X + now.X - anchorBox.X, deltaY = shiftNow.Y + now.Y - anchorBox.Y;
            // Changes of at most one unit on both axes are ignored, so jitter does not bump the
            // stamp and trigger extra snapshots.
            if (Math.Abs(deltaX - _shift.X) <= 1 && Math.Abs(deltaY - _shift.Y) <= 1) return null;
            // The stamp grows on every accepted change, so Publish can tell a moved snapshot from
            // an unchanged one.
            _shift = new PageShift(deltaX, deltaY, _shift.Stamp + 1);
            return _shift;
        }
    }

    /// <summary>Runs the newest measured shift forward over words the walk has not resolved yet:
    /// one run from the current word to the end, dropping whatever it supersedes.</summary>
    private void KeepShiftForNextWords() {
        lock (_gate) {
            PointD unstamped = ShiftAtWalk(int.MaxValue);
            // Nothing is added when the shift at the end of the runs already equals the current
            // shift.
            if (unstamped.X == _shift.X && unstamped.Y == _shift.Y) return;
            int from = _walk.Count;
            _walkShifts.RemoveAll(run => run.From >= from);
            _walkShifts.Add(new WalkShift(from, _shift.X, _shift.Y));
        }
    }

    private PointD ShiftAtWalk(int index) => WalkShift.At(_walkShifts, index);

    /// <summary>Releases the source's holder; errors are ignored.</summary>
    private void Release() {
        try { _source.Release(); } catch (Exception) { }
    }

    private void ReadFrame() {
        RectD? frame;
        // A throwing holder counts as having no frame, so the walk still runs.
        try { frame = _source.HolderFrame(); } catch (Exception) { frame = null; }
        lock (_gate) _frame = frame;
    }

    private void Publish() {
        SelectionWalkResult result = Current();
        // A move under an unchanged word count (the same words, scrolled a frame further) is still
        // news.
        if (result.Outcome == SelectionWalkOutcome.Walking && result.Words.Count == _publishedWords) {
            if (result.Shift.Stamp == _publishedStamp) return;
        }
        // These are recorded only when a snapshot is actually sent, so the interval checked in
        // Continue counts from the last delivered snapshot.
        _publishedWords = result.Words.Count;
        _publishedStamp = result.Shift.Stamp;
        _publishedAt = _walk.Elapsed;
        // Handler errors are swallowed so a failing subscriber cannot break the worker's slice
        // loop.
        try { OnSnapshot?.Invoke(result); } catch (Exception) { }
    }

    /// <summary>How long a fresh click waits for a first answer by default.</summary>
    public static readonly TimeSpan DecisionBudget = TimeSpan.FromMilliseconds(150);

    /// <summary>Snapshot interval while a walk runs.</summary>
    public static readonly TimeSpan SnapshotInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>The walk advances in slices small enough that Stop waits one out quickly.</summary>
    public static readonly TimeSpan Slice = TimeSpan.FromMilliseconds(40);
}
