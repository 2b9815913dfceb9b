/*
 * Keeps one acoustic model loaded on demand and shared by every read. Synthesis runs one at a time
 * through a one-slot semaphore, while a separate lock guards load, release and dispose. Synthesize
 * checks availability, counts itself in flight, stamps the idle clock, takes the serial gate,
 * loads the model if needed and renders sentence by sentence, reporting timings to the speed guard
 * for real-time reads. A one-shot timer, re-armed on every use, calls ReleaseIfIdle; it backs off
 * while any read is in flight or either gate is held, re-arms for the remainder if use was too
 * recent, and otherwise disposes the components and forces a compacting collection. A failed load
 * is remembered, so later reads fail at once with the same reason.
 */
using System.Diagnostics;
using System.Runtime;
using LorvoLix.Core.Tts.Local.Synthesis;
using LorvoLix.Core.Tts.Local.Text;

namespace LorvoLix.Core.Tts.Local;

/// <summary>
/// Where the acoustic model lives between reads.
///
/// The model is 0.5 GB. Holding it resident while nobody is reading cannot
/// be the answer: every reader would pay the memory cost to keep a slow
/// machine fast while it is idle. So the model loads on the first line, and
/// is let go again once nobody has read for <see cref="IdleRelease"/>.
///
/// <para><b>Why five minutes.</b> The release only ever falls in a long gap:
/// playback stopped, or a pause. Five minutes is long enough that a listener
/// leaving the room for a coffee keeps the warm model; short enough that the
/// memory is back before they notice. It is a constructor parameter, not a
/// product promise - one number is all it costs to change. What it
/// deliberately <i>is</i> not: the smallest interval that beats reloading,
/// which would tax a 45-second pause with another 4.1 s of loading. The idle
/// clock only counts while no read is in flight, so the release fires only
/// when the reading stops.</para>
/// </summary>
public sealed class LocalVoiceRuntime : IDisposable
{
    /// <summary>
    /// Used when the constructor gets no idleRelease; passing Timeout.InfiniteTimeSpan instead
    /// means no timer is created and the model stays until Dispose.
    /// </summary>
    public static readonly TimeSpan DefaultIdleRelease = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Bounded wait at dispose so <see cref="Dispose"/> cannot hang app
    /// shutdown behind a synthesis that is still running. If the serial gate
    /// does not come free in time, the model is disposed anyway.
    /// </summary>
    private static readonly TimeSpan DisposeWait = TimeSpan.FromSeconds(2);

    private readonly LocalVoiceModelStore _store;
    private readonly LocalVoiceLoader? _loader;
    private readonly Func<TimeSpan> _clock;
    private readonly Action<string>? _log;
    /// <summary>
    /// Null when IdleRelease is infinite; Arm then returns at once and nothing is ever released by
    /// time.
    /// </summary>
    private readonly System.Threading.ITimer? _idleTimer;
    /// <summary>
    /// Guards _components, _loadFailure, _loadFailureReason and _disposed; Load, IsLoaded,
    /// TryRelease and DisposeComponents all take it.
    /// </summary>
    private readonly object _loadGate = new();
    /// <summary>
    /// One slot, so only one synthesis touches the model at a time; TryRelease takes it with a zero
    /// wait so a release never runs beside a read.
    /// </summary>
    private readonly SemaphoreSlim _serial = new(1, 1);

    // Read from other threads without the load gate: the idle timer asks
    // whether anyone is reading, and a request adds to it after asking
    // whether the voice is available. A count — a synthesis queueing on
    // the serial gate is a reader too, and must not be raced by a timer.
    private int _inFlight;
    /// <summary>
    /// Ticks of _clock's elapsed time at the last MarkUsed, kept in a long so it can be written and
    /// read across threads; TryRelease subtracts it from the current clock to get the idle gap.
    /// </summary>
    private long _lastUseTicks;
    private LocalVoiceComponents? _components;
    /// <summary>
    /// The first load error, kept as the inner exception of every later refusal; nothing clears it.
    /// </summary>
    private Exception? _loadFailure;
    /// <summary>
    /// Volatile because the availability properties read it without the load gate; null until a
    /// load fails.
    /// </summary>
    private volatile string? _failedReason;
    private string _loadFailureReason = "load_failed";
    private bool _disposed;
    /// <summary>
    /// Only TryRelease increments it, with Interlocked; Load reads it to say whether a load is a
    /// reload.
    /// </summary>
    private int _releases;

    /// <summary>
    /// store and guard are required; a null loader is allowed and makes the voice report not_built.
    /// clock and timerFactory replace the stopwatch and the system timer.
    /// </summary>
    public LocalVoiceRuntime(
        LocalVoiceModelStore store,
        LocalVoiceLoader?  loader,
        LocalVoiceSpeedGuard guard,
        Action<string>?    log = null,
        Func<TimeSpan>?    clock = null,
        TimeSpan?          idleRelease = null,
        Func<TimerCallback, System.Threading.ITimer>? timerFactory = null)
    {
        _store  = store  ?? throw new ArgumentNullException(nameof(store));
        Guard   = guard  ?? throw new ArgumentNullException(nameof(guard));
        _loader = loader;
        _log    = log;

        // Relative to creation, not to the process: a Stopwatch reading of 9
        // seconds is 2.4 days after a reboot.
        var origin = Stopwatch.GetTimestamp();
        _clock = clock ?? (() => Stopwatch.GetElapsedTime(origin));

        IdleRelease = idleRelease ?? DefaultIdleRelease;
        if (IdleRelease != Timeout.InfiniteTimeSpan)
        {
            // Zero or negative is rejected; only InfiniteTimeSpan, tested above, may switch the
            // release off.
            if (IdleRelease <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(idleRelease));
            // The timer is created disarmed - MarkUsed arms it - and a test
            // that needs a minute of pacing without a minute of waiting
            // passes a factory that fires on command.
            _idleTimer = (timerFactory ?? SystemTimer)(_ => ReleaseIfIdle());
        }
    }

    /// <summary>
    /// Created with due time and period both infinite, so it never fires until Arm calls Change.
    /// </summary>
    private static System.Threading.ITimer SystemTimer(TimerCallback callback)
        => TimeProvider.System.CreateTimer(callback, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

    /// <summary>How long the model waits without a reader before letting
    /// go. <see cref="Timeout.InfiniteTimeSpan"/> turns the release off.</summary>
    public TimeSpan IdleRelease { get; }

    /// <summary>True while the model is resident.</summary>
    public bool IsLoaded
    {
        get
        {
            // Read under the lock so the answer agrees with a Load or release running at the same
            // moment.
            lock (_loadGate) return _components is not null;
        }
    }

    /// <summary>How many times the model has been let go. A test pins that
    /// the release ran; a report pairs this with the memory trace.</summary>
    public int Releases => Volatile.Read(ref _releases);

    /// <summary>Reads waiting on or inside the model. Exposed so a test can
    /// see that the idle clock does not run during a read - the property the
    /// release depends on.</summary>
    internal int RequestsInFlight => Volatile.Read(ref _inFlight);
    public LocalVoiceSpeedGuard Guard { get; }
    public LocalVoiceModelStore Store => _store;

    /// <summary>Why the voice is not usable right now, or <c>null</c> when it
    /// is. The names are the persisted fallback reasons.</summary>
    public string? UnavailableReason
    {
        get
        {
            // Structural reasons (not built, model missing, load failed) are returned ahead of
            // too_slow, so the speed verdict never hides them.
            var reason = UnavailableIgnoringSpeed;
            if (reason is not null) return reason;
            if (!Guard.AllowsLocal) return "too_slow";
            return null;
        }
    }

    /// <summary>Like <see cref="UnavailableReason"/> except for one thing:
    /// it does not consult the speed verdict. A verdict declines READING, not
    /// rendering — a book being converted in the background offline is not
    /// waiting on anyone. Reading still asks <see cref="UnavailableReason"/>,
    /// so nothing is lost for anyone the guard means to protect.</summary>
    public string? UnavailableIgnoringSpeed
    {
        get
        {
            // Checked first: without a loader the state of the store does not matter.
            if (_loader is null) return "not_built";
            if (!_store.IsReady) return "model_missing";
            // Null unless a load has failed; once set it stays, so the voice reports load_failed
            // or model_missing for the rest of this runtime's life.
            return _failedReason;
        }
    }

    /// <summary>True when a read can be served locally right now.</summary>
    public bool CanReadOffline => UnavailableReason is null;

    /// <summary>True when the last load attempt failed, so a fallback needs a
    /// reason rather than a wait.</summary>
    public bool LoadFailed => _failedReason is not null;

    /// <summary>True when the voice can render, leaving the speed verdict
    /// out of it.</summary>
    public bool CanRender => UnavailableIgnoringSpeed is null;

    /// <summary>
    /// Loads the model ahead of the first sentence, on a background thread,
    /// so a reader who opens the app and presses play hears the voice
    /// instead of waiting for it to load.
    /// </summary>
    public Task Preload() => Task.Run(() =>
    {
        // Not built, not installed, or failed before: there is nothing to
        // load, and the load would only re-discover it.
        if (UnavailableReason is not null) return;

        try
        {
            Load();
        }
        catch (LocalVoiceException)
        {
            // Recorded by Load() already; the read falls back and says why.
        }
        catch (ObjectDisposedException)
        {
            // The runtime was disposed. Nobody will read this model.
        }
        finally
        {
            // The load ran on a background thread; the idle clock starts from
            // when it finished, not from when it was asked for.
            MarkUsed();
        }
    });

    /// <summary>
    /// Renders one line of plain Hebrew to 44.1 kHz mono float PCM.
    ///
    /// <para>Serialised: the model sessions are not re-entrant and two lines
    /// on the CPU is not faster than one, so this is one at a time. The
    /// token is checked before each sentence and handed to the model inside
    /// it - a line the reader has skipped is worth stopping on.</para>
    /// </summary>
    /// <param name="realTime">False for renders nobody is waiting on - the
    /// warm-up and an admin audition. They must not feed the speed verdict:
    /// on a small notebook the audition alone, recorded as a sample, would
    /// decide <see cref="LocalVoiceSpeedGuard.AllowsLocal"/> for everyone.</param>
    /// <param name="english">The voice this line is pitched for. English
    /// wants the higher style; a mismatch is mild but audible, so the caller —
    /// which knows what it is reading — says which.</param>
    public float[] Synthesize(string text, bool male, float speed, CancellationToken ct,
                              bool realTime = true, bool english = false)
    {
        ArgumentNullException.ThrowIfNull(text);

        // A warm-up or audition passes realTime false, so it is admitted even while the speed
        // guard refuses reading.
        var unavailable = realTime ? UnavailableReason : UnavailableIgnoringSpeed;
        if (unavailable is not null)
        {
            throw new LocalVoiceException(unavailable, $"The local voice is not available: {unavailable}", null);
        }

        // The outer finally always undoes this, even when the wait below is cancelled or the load
        // throws.
        Interlocked.Increment(ref _inFlight);
        // The idle clock restarts from the END of a read as well as its
        // start: stamped only here, a five-minute sentence would be
        // released the instant it finished.
        MarkUsed();
        try
        {
            // Cancellation while queued throws here, before the inner try, so a read that never
            // held the semaphore never releases it.
            _serial.Wait(ct);
            try
            {
                // Load runs inside the serial gate, so TryRelease, which needs that gate, cannot
                // dispose the components between loading and rendering.
                return SynthesizeLoaded(Load(), text, male, speed, ct, realTime, english);
            }
            finally
            {
                MarkUsed();
                _serial.Release();
            }
        }
        finally
        {
            Interlocked.Decrement(ref _inFlight);
        }
    }

    /// <summary>
    /// The loaded read, split from the admission checks and the gates
    /// around it.
    /// </summary>
    private float[] SynthesizeLoaded(
        LocalVoiceComponents components, string text, bool male, float speed,
        CancellationToken ct, bool realTime, bool english)
    {
        // A null style is reported as load_failed, the same reason as a model loaded with no
        // styles.
        var voice = LocalVoiceMapping.StyleFor(components.Model.Voices, male, english)
                 ?? throw new LocalVoiceException("load_failed", "The local voice has no voice styles.", null);

        IReadOnlyList<LocalSentence> sentences;
        try
        {
            // Any front-end error except cancellation becomes synth_failed with the original as
            // inner exception.
            sentences = components.FrontEnd.Prepare(text);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            throw new LocalVoiceException("synth_failed", "The local voice could not prepare the text.", e);
        }

        var audio = new List<float[]>(sentences.Count);
        foreach (var s in sentences)
        {
            ct.ThrowIfCancellationRequested();
            audio.Add(SynthesizeOne(components.Model, s, voice, speed, realTime, ct));
        }

        // An empty sentence list yields an empty array, since Concatenate sums zero lengths.
        return Concatenate(audio);
    }

    private float[] SynthesizeOne(ILocalAcousticModel model, LocalSentence sentence,
                                  string voice, float speed, bool realTime,
                                  CancellationToken ct)
    {
        var began = _clock();
        float[] pcm;
        try
        {
            pcm = model.Synthesize(sentence, voice, speed, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A cancellation out of ONNX Runtime is an outcome, not a fault.
            // Let it reach the caller so it is not reported as a failure.
            throw;
        }
        catch (Exception e)
        {
            // Any other exception, including a cancellation not raised by this token, becomes
            // synth_failed.
            throw new LocalVoiceException("synth_failed", "The local voice could not read a sentence.", e);
        }

        // Audio length assumes 44100 samples per second. Example: 88200 samples rendered in 1.4 s
        // records 1.4 s against 2.0 s of audio, a factor of 0.7.
        if (realTime) Guard.Record(_clock() - began, (double)pcm.Length / LocalVoice.SampleRate);
        return pcm;
    }

    private static float[] Concatenate(List<float[]> parts)
    {
        // A single part is returned as it is, without a copy.
        if (parts.Count == 1) return parts[0];
        var total = parts.Sum(p => p.Length);
        var output = new float[total];
        var offset = 0;
        // Example: parts of 3 and 5 samples give an 8-sample array, the second part copied in at
        // offset 3.
        foreach (var part in parts)
        {
            part.CopyTo(output, offset);
            offset += part.Length;
        }

        return output;
    }

    /// <summary>
    /// Runs entirely under the load gate, so concurrent callers wait and the loader is called only
    /// once per resident model.
    /// </summary>
    private LocalVoiceComponents Load()
    {
        lock (_loadGate)
        {
            // After dispose this throws ObjectDisposedException, which Preload swallows and
            // Synthesize passes up.
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_components is not null) return _components;
            // A remembered failure is rethrown as a fresh LocalVoiceException with the stored
            // reason; the loader is not tried again.
            if (_loadFailure is not null)
            {
                throw new LocalVoiceException(_loadFailureReason, "The local voice did not load.", _loadFailure);
            }

            var began = _clock();
            try
            {
                // Both callers check availability first, and that check returns not_built when the
                // loader is null.
                var loaded = _loader!.Invoke(_store.ModelsDirectory);
                // A model with no voice styles is disposed and turned into a load failure, so no
                // read reaches style selection with nothing to choose from.
                if (loaded.Model.Voices.Count == 0)
                {
                    loaded.Dispose();
                    throw new InvalidDataException("the acoustic model has no voice styles");
                }

                _components = loaded;
                _log?.Invoke($"[local-tts] model loaded in {(_clock() - began).TotalSeconds:0.0} s{(Releases > 0 ? " (again, after an idle release)" : "")}");
                return loaded;
            }
            catch (Exception e)
            {
                // The failure is recorded three ways: the exception for rethrowing, the reason
                // name, and the volatile copy the availability properties read. The store is also
                // marked suspect.
                _loadFailure = e;
                _loadFailureReason = FallbackReasonFor(e);
                _failedReason = _loadFailureReason;
                _store.MarkSuspect();
                _log?.Invoke($"[local-tts] model did not load ({_loadFailureReason}): {e.GetType().Name}: {e.Message}");
                throw new LocalVoiceException(_loadFailureReason, "The local voice did not load.", e);
            }
        }
    }

    /// <summary>The persisted reason name for a load failure: "model_missing"
    /// when the failure says the model is missing, because that is the fact
    /// worth repairing on; "load_failed" for anything else.</summary>
    internal static string FallbackReasonFor(Exception error)
        => error is LorvoLix.Core.Tts.Local.Synthesis.LocalVoiceUnavailableException { Reason: "model_missing" }
            ? "model_missing"
            : "load_failed";

    /// <summary>
    /// Restarts the idle clock and re-arms the timer for a full idle period.
    /// </summary>
    private void MarkUsed()
    {
        // Arm then pushes the timer's due time a full IdleRelease past this stamp.
        Volatile.Write(ref _lastUseTicks, _clock().Ticks);
        Arm(IdleRelease);
    }

    private void Arm(TimeSpan due)
    {
        // Nothing to arm when release is off, and nothing is re-armed after dispose.
        if (_idleTimer is null || Volatile.Read(ref _disposed)) return;
        try
        {
            // The period is infinite, so each arming fires at most once; TryRelease re-arms it
            // when it fires too early.
            _idleTimer.Change(due, Timeout.InfiniteTimeSpan);
        }
        catch (ObjectDisposedException)
        {
            // The timer outlives our dispose by a whisker; nothing to arm.
        }
    }

    /// <summary>
    /// Lets the model go if nobody is reading it. Internal so a test can call
    /// it deterministically; the timer calls it on its own schedule.
    /// </summary>
    internal void ReleaseIfIdle()
    {
        // Only an actual release pays for the collection below; a declined attempt returns at
        // once.
        if (!TryRelease()) return;

        // Blocking, and ONLY here - after the release has returned and the
        // gates are free again; paid on the background thread, where nobody
        // is waiting on a sentence.
        //
        // Compacting is what actually gives the memory back: freeing is not
        // returning, and without the forced, compacting collect the released
        // model survives in the heap - a report that says "released" while
        // Task Manager says otherwise, which is the failure this exists to
        // prevent. Never in Dispose: app shutdown would pay for it for
        // nothing.
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        // The CompactOnce mode set above applies to this blocking collection, which compacts the
        // large object heap once; afterwards the setting goes back to default.
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced,
                   blocking: true, compacting: true);
    }

    /// <summary>The release itself. It gives up rather than waits: a read in
    /// flight, a read holding the serial gate, or anyone holding the load gate
    /// means the model is in use. Under both gates the count and the idle time
    /// are checked again, and a timer that fired early is re-armed for the
    /// remainder.</summary>
    private bool TryRelease()
    {
        // A cheap check before touching either gate.
        if (Volatile.Read(ref _inFlight) > 0) return false;
        // Zero-timeout wait: a read holding the gate means give up, never block the timer thread.
        if (!_serial.Wait(0)) return false;

        try
        {
            // TryEnter rather than lock, so a load in progress makes the release back off instead
            // of waiting for it.
            if (!Monitor.TryEnter(_loadGate)) return false;
            try
            {
                // Checked again under both gates, because a read may have counted itself in after
                // the first check.
                if (_disposed || _components is null || Volatile.Read(ref _inFlight) > 0) return false;

                // Example: last use stamped at 10 min, clock now at 13 min, IdleRelease 5 min:
                // idle is 3 min, so the timer is re-armed for 2 min and nothing is released.
                var idle = _clock() - TimeSpan.FromTicks(Volatile.Read(ref _lastUseTicks));
                if (idle < IdleRelease)
                {
                    Arm(IdleRelease - idle);
                    return false;
                }

                // Disposed while both gates are held, so no read is using these components.
                _components.Dispose();
                _components = null;
                Interlocked.Increment(ref _releases);
                // Measured from the END of the last read, not the start: stamped
                // at its start, an eight-minute render ends eight minutes after
                // it asked, and this line would report a gap the model never
                // rested through.
                _log?.Invoke($"[local-tts] model released after {idle.TotalMinutes:0.#} min unused; the next read loads it again");
                return true;
            }
            finally { Monitor.Exit(_loadGate); }
        }
        finally { _serial.Release(); }
    }

    public void Dispose()
    {
        // The timer goes first so it cannot fire into a half-disposed
        // runtime; the serial wait is bounded so a read still running cannot
        // hang shutdown.
        _idleTimer?.Dispose();
        // gateTaken records whether the gate was actually taken, so the finally releases it only
        // when it is held.
        var gateTaken = _serial.Wait(DisposeWait);
        try
        {
            DisposeComponents();
        }
        finally
        {
            if (gateTaken) _serial.Release();
        }
    }

    /// <summary>Marks the runtime disposed and lets the model go, under the
    /// load gate, once.</summary>
    private void DisposeComponents()
    {
        lock (_loadGate)
        {
            // Later calls return here, so Dispose can be called more than once.
            if (_disposed) return;
            // Set under the gate: any Load after this throws ObjectDisposedException, and
            // TryRelease declines.
            _disposed = true;
            _components?.Dispose();
            _components = null;
        }
    }
}
