/*
 * Runs queued delegates one at a time, in arrival order, on a single long-lived background thread.
 * Run and RunOrSpare wrap a delegate so its result or exception lands on a TaskCompletionSource.
 * Loop stamps _busySince around each job, which lets RunOrSpare see how long the thread has been
 * held. RunOrSpare also starts a timer task: if the job has not begun once its patience is used
 * up, the task claims a shared flag and runs the job on a one-off thread, and a per-call flag
 * makes sure only one side runs it. Dispose stops new adds, while jobs already queued still run.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace LorvoLix.Core.Support;

/// <summary>
/// A FIFO thread that runs queued jobs one at a time, until disposed.
///
/// COM objects (RCWs) are tied to the thread that created them, so any COM
/// object worth keeping needs a thread it owns for its whole life. This type
/// is that thread.
///
/// Two rules:
///   1. No idle loop. GetConsumingEnumerable BLOCKS on an empty queue; dispose the worker
///      and it ends (thread and all).
///   2. A stuck call MOVES, it is not stopped: a job that cannot start in time
///      behind such a call may be given a spare thread (see RunOrSpare) while
///      this one keeps serving.
/// </summary>
public sealed class SerialWorker : IDisposable
{
    /// <summary>
    /// The default BlockingCollection is backed by a ConcurrentQueue, which gives the FIFO order;
    /// Post adds to it, Loop consumes it and Dispose completes adding.
    /// </summary>
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;
    private readonly string _name;
    // Written by the worker as it starts a job, read by anyone, any time.
    // Volatile rather than a lock: the reader only wants a recent-enough
    // answer, a lock around every job would serialise the one thing this
    // type exists to do. Zero when idle; stopwatch ticks (Stopwatch.GetTimestamp)
    // while a job is running.
    private long _busySince;
    // The single spare line: at most one job runs on a spare thread at a time.
    private int _spareInUse;
    private readonly Action<string>? _log;

    public SerialWorker(string name, Action<string>? log = null)
    {
        _name = name;
        _log = log;
        _thread = new Thread(Loop) { IsBackground = true, Name = name };
        // TrySetApartmentState only takes effect before the thread starts, so it must precede
        // Start.
        if (OperatingSystem.IsWindows()) _thread.TrySetApartmentState(ApartmentState.MTA);
        _thread.Start();
    }

    /// <summary>True when the current thread IS this worker's thread —
    /// i.e. already running on it, so queueing onto it again would deadlock
    /// or recurse in an unintended way.</summary>
    public bool IsCurrentThread => ReferenceEquals(Thread.CurrentThread, _thread);

    /// <summary>How long the current job has been running for, or zero when
    /// the thread is idle (or has only just been handed its first job).
    /// Diagnostics only — a caller must tolerate this being stale by however
    /// long it takes to read the answer.</summary>
    public TimeSpan BusyFor
    {
        get
        {
            // Read once into a local so the zero check and the elapsed time use the same value;
            // reading twice could see the worker clear the field in between and compute an elapsed
            // time from a zero timestamp.
            var since = Volatile.Read(ref _busySince);
            return since == 0 ? TimeSpan.Zero : Stopwatch.GetElapsedTime(since);
        }
    }

    /// <summary>Queue fire-and-forget work. Runs strictly FIFO, one at a time.</summary>
    public void Post(Action work) => TryPost(work);

    // Queues the job and reports whether it was queued (false once the worker is disposed).
    private bool TryPost(Action work)
    {
        try { _queue.Add(work); return true; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Queue work and await the result. If <paramref name="skip"/> is already
    /// cancelled by the time the job reaches the front, the job is dropped and
    /// the task is cancelled — a cancelled wait does not leave dead work
    /// running behind it. Once a job has STARTED it runs to completion: it's
    /// fast, and a half-applied op is more confusing than wasted CPU.
    /// </summary>
    public Task<T> Run<T>(Func<T> work, CancellationToken skip = default)
    {
        // RunContinuationsAsynchronously stops the caller's await continuation from running inline
        // on the worker thread inside TrySetResult, where it would hold up every later job.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!TryPost(() =>
        {
            // The token is checked when the job reaches the front, not when it is queued;
            // cancelling after work has begun changes nothing.
            if (skip.IsCancellationRequested) { done.TrySetCanceled(skip); return; }
            // Exceptions from work go to the task, so Loop's catch only ever sees failures from
            // plain Post actions.
            try { done.TrySetResult(work()); }
            catch (Exception ex) { done.TrySetException(ex); }
        })) done.TrySetException(new ObjectDisposedException(_name));
        return done.Task;
    }

    /// <summary>
    /// As <see cref="Run{T}"/>, but the answer need not come from the queue's
    /// own thread. Runs on the dedicated thread when it's free; if the job is
    /// still not STARTED once <paramref name="patience"/> has passed (counting
    /// the time the job currently running there has already taken), and the
    /// spare line is free, it runs on a fresh thread instead.
    ///
    /// A job cannot run twice: both sides take a gate flag, only the side that
    /// wins runs the delegate.
    /// </summary>
    public Task<T> RunOrSpare<T>(Func<T> work, TimeSpan patience,
        CancellationToken skip = default, Action? movedToSpare = null)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Per-call gate, 0 until one side claims the job; Interlocked.Exchange returns the old
        // value, so exactly one side sees 0 and runs it.
        int taken = 0;

        void FromDedicated()
        {
            if (skip.IsCancellationRequested) { done.TrySetCanceled(skip); return; }
            try { done.TrySetResult(work()); }
            catch (Exception ex) { done.TrySetException(ex); }
        }

        if (!TryPost(() =>
        {
            // If the spare side has already claimed the job, this queued entry does nothing when
            // its turn comes.
            if (Interlocked.Exchange(ref taken, 1) == 0) FromDedicated();
        }))
        {
            done.TrySetException(new ObjectDisposedException(_name));
            return done.Task;
        }

        async Task MoveWhenStuck()
        {
            // Wait out what is left of `patience`, counting the time the job
            // currently running on the dedicated thread has already taken.
            var rest = patience - BusyFor;
            // BusyFor is read once, when RunOrSpare is called. With patience 2 s and a current job
            // running 1.5 s, the wait is 0.5 s. If the current job has run 3 s, rest is negative
            // and the check happens at once. On an idle thread the full patience is waited. Jobs
            // queued ahead but not yet started are not counted.
            if (rest > TimeSpan.Zero) await Task.Delay(rest).ConfigureAwait(false);
            // A cheap early exit; a cancelled skip token never gets a spare thread.
            if (Volatile.Read(ref taken) == 1 || skip.IsCancellationRequested) return;
            // Claims the single spare line; if another call's spare job still holds it, this job
            // simply stays queued.
            if (Interlocked.Exchange(ref _spareInUse, 1) == 1) return;
            // The gate is claimed only after the line, so a call that loses the race hands the
            // line straight back.
            if (Interlocked.Exchange(ref taken, 1) == 1)
            {  // queue side won the race while we were setting the line up
                Volatile.Write(ref _spareInUse, 0);
                return;
            }
            // Invoked on the timer's pool thread, only when the job really is moving, before the
            // spare thread starts.
            try { movedToSpare?.Invoke(); }
            catch (Exception ex)
            {
                try { _log?.Invoke($"[{_name}] movedToSpare callback failed: {ex}"); } catch (Exception) { }
            }
            StartSpare(() =>
            {
                // FromDedicated re-checks skip, so a cancellation between the claim and the start
                // still cancels the task; the finally frees the line whatever the outcome.
                try { FromDedicated(); }
                finally { Volatile.Write(ref _spareInUse, 0); }
            });
        }

        // Runs alongside the queued entry; the caller's task depends only on done, whichever side
        // sets it.
        _ = MoveWhenStuck();

        return done.Task;
    }

    /// <summary>
    /// Loop drains the jobs already queued and then ends; a running job is not interrupted, and
    /// later Post calls are ignored because Post swallows the InvalidOperationException from Add,
    /// while later Run and RunOrSpare calls fail their task with ObjectDisposedException.
    /// </summary>
    public void Dispose() => _queue.CompleteAdding();

    // Runs one job on a fresh background thread, set up like the worker's own.
    private void StartSpare(Action work)
    {
        // A background thread does not keep the process alive; it ends after its one job.
        var t = new Thread(() => { work(); }) { IsBackground = true, Name = _name + " (spare)" };
        if (OperatingSystem.IsWindows()) t.TrySetApartmentState(ApartmentState.MTA);
        t.Start();
    }

    // No idle loop: the consuming enumeration BLOCKS until a job arrives, runs it, blocks again.
    // Dispose completes the adding side, the loop ends after its last job,
    // and the thread ends with it — no sleep, no poll, no retirement timer.
    private void Loop()
    {
        // The enumeration removes each job as it yields it, and ends once adding is complete and
        // the queue is empty.
        foreach (var job in _queue.GetConsumingEnumerable())
        {
            // Stamped before the job so BusyFor counts the current job's time; the finally clears
            // it even when the job throws.
            Volatile.Write(ref _busySince, Stopwatch.GetTimestamp());
            try { job(); }
            catch (Exception ex)
            {
                // a job OWNS its own error policy (Run's TCS carries throws to
                // its caller); what reaches here is a fire-and-forget op's
                // failure — visible in the log, never silently dropped
                try { _log?.Invoke($"[{_name}] a job failed: {ex}"); } catch (Exception) { } // a failing logger must not end the thread
            }
            finally { Volatile.Write(ref _busySince, 0); }
        }
    }
}
