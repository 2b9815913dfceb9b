/*
 * Holds pending telemetry rows in memory and mirrors every change to one JSON file. Each mutation
 * takes the lock, edits the spool, trims it to the caps and enqueues a snapshot write. The writes
 * run one after another on the thread pool, each replacing the file through a temporary file, or
 * deleting it when nothing is left. Loading on construction drops stale rows, unknown server names
 * and overflow. The service reads batches, removes what an upload settled and prunes rows it
 * cannot send yet.
 */
namespace LorvoLix.Core.Telemetry;

using LorvoLix.Core.Licensing;

using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// The local spool of telemetry, a small JSON file under AppData
/// (telemetry.json) -- atomic write-then-rename, every failure swallowed.
///
/// Every read and write runs under one lock on the in-memory spool, because the
/// crash hook, the flush timer and the settings page can all call in from
/// different threads, and the file is the only copy that survives a crash.
///
/// File writes are chained on a background task, so two of them never
/// touch the file at once.
/// </summary>
public sealed class TelemetryQueue
{
    /// <summary>
    /// Caps enforced by TrimLocked and Load. Trimming drops from the front, so with 503 events the
    /// oldest 3 go.
    /// </summary>
    public const int MaxEvents = 500;

    public const int MaxCrashes = 25;

    /// <summary>
    /// Names are written camel-case and enums as strings, and reading ignores case, so a
    /// hand-edited file with other casing still loads.
    /// </summary>
    private static readonly JsonSerializerOptions FileOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private readonly string _path;

    private readonly object _gate = new();

    private readonly IClock _clock;

    /// <summary>
    /// Assigned only in the constructor; every other access edits it in place under _gate.
    /// </summary>
    private TelemetrySpool _spool;

    /// <summary>
    /// Tail of the write chain: each new write continues from it, and FlushToDisk waits on it.
    /// </summary>
    private Task _writes = Task.CompletedTask;

    public TelemetryQueue(string? path = null, IClock? clock = null)
    {
        _path = path ?? DefaultPath();
        _clock = clock ?? new SystemClock();
        // Load never throws, so a bad file cannot stop construction. The clock is read once here
        // to judge staleness.
        _spool = Load(_path, _clock.UtcNow);
    }

    public static string DefaultPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorvoLix", "telemetry.json");

    public string FilePath => _path;

    public IReadOnlyList<TelemetryEvent> Events

    {
        // Returns a copy, so callers can enumerate it without holding the lock while rows are
        // added.
        get { lock (_gate) return _spool.Events.ToArray(); }
    }

    public IReadOnlyList<TelemetryCrash> Crashes

    {
        get { lock (_gate) return _spool.Crashes.ToArray(); }
    }

    public int Count

    {
        get { lock (_gate) return _spool.Count; }
    }

    /// <summary>What the server has ever advertised, for the on-device string gate. A snapshot -- the caller reads it once per flush.</summary>
    public IReadOnlySet<string> ServerEventNames

    {
        get { lock (_gate) return new HashSet<string>(_spool.ServerEventNames, StringComparer.Ordinal); }
    }

    /// <summary>
    /// Remember what the server advertises, so the next flush can send an event
    /// held back earlier and no longer held. Written only when it changes --
    /// every flush would otherwise cost a disk write.
    /// </summary>
    public void SetServerEventNames(IEnumerable<string> names)
    {
        // Names outside the client's own advertised set are discarded. The list is also
        // deduplicated and sorted, so the equality check below writes nothing when the server
        // merely reorders the same names.
        var advertised = names
            .Where(TelemetryEventNames.Advertised.Contains)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();
        lock (_gate)
        {
            if (advertised.SequenceEqual(_spool.ServerEventNames, StringComparer.Ordinal))
            {
                return;
            }

            _spool.ServerEventNames = advertised;
            EnqueueWriteLocked();
        }
    }

    public void Append(TelemetryEvent item) => Mutate(spool => spool.Events.Add(item));

    public void Append(TelemetryCrash item) => Mutate(spool => spool.Crashes.Add(item));

    public void Append(IReadOnlyList<TelemetryEvent> items)
    {
        // An empty list returns before Mutate, so it costs no lock and no disk write.
        if (items.Count == 0)
        {
            return;
        }

        Mutate(spool => spool.Events.AddRange(items));
    }

    public void Append(IReadOnlyList<TelemetryCrash> items)
    {
        if (items.Count == 0)
        {
            return;
        }

        Mutate(spool => spool.Crashes.AddRange(items));
    }

    /// <summary>
    /// Up to the given limits in records, events then crashes, in spool
    /// order -- FIFO, so traffic flows oldest-first. Stale rows are dropped
    /// first. A row is returned only when <paramref name="mayCarry"/> accepts
    /// its owner, and an event only when <paramref name="isSendable"/> also
    /// accepts it; either check is skipped when not given.
    /// </summary>
    public (IReadOnlyList<TelemetryEvent> Events, IReadOnlyList<TelemetryCrash> Crashes) Batch(
        int eventLimit,
        int crashLimit,
        Func<string, bool>? mayCarry = null,
        Func<TelemetryEvent, bool>? isSendable = null)
    {
        lock (_gate)
        {
            // Stale rows are removed from the spool itself, not just filtered out, and only that
            // removal triggers a write. A read that drops nothing leaves the file alone.
            if (DropUnsendableLocked(_clock.UtcNow))
            {
                EnqueueWriteLocked();
            }

            // Filtering happens before Take, so rows a check rejects do not use up the limit, and
            // a negative limit yields nothing. Example: with limit 50, the first 10 events
            // rejected and the rest passing, events 11 to 60 are returned.
            var events = _spool.Events.Where(e => (mayCarry is null || mayCarry(e.Owner)) && (isSendable is null || isSendable(e))).Take(Math.Max(0, eventLimit)).ToArray();
            var crashes = _spool.Crashes.Where(c => mayCarry is null || mayCarry(c.Owner)).Take(Math.Max(0, crashLimit)).ToArray();
            return (events, crashes);
        }
    }

    /// <summary>Drops the rows recorded under an account other than <paramref name="account"/>; rows with no owner stay. Returns the count dropped.</summary>
    public int DropForeign(string? account)
    {
        var removed = 0;
        lock (_gate)
        {
            // Ownerless rows always stay. When account is null, every owned row counts as foreign
            // and goes.
            removed += _spool.Events.RemoveAll(e => IsForeign(e.Owner, account));
            removed += _spool.Crashes.RemoveAll(c => IsForeign(c.Owner, account));
            if (removed > 0)
            {
                EnqueueWriteLocked();
            }
        }

        return removed;
    }

    /// <summary>Drops the oldest held-back rows until at most <paramref name="maxHeld"/> remain. Returns the count dropped.</summary>
    public int PruneHeld(Func<TelemetryEvent, bool> isHeld, int maxHeld)
    {
        int excess;
        lock (_gate)
        {
            // Example: 130 held events and maxHeld 100 give an excess of 30. A negative maxHeld is
            // treated as 0.
            excess = _spool.Events.Count(isHeld) - Math.Max(0, maxHeld);
            if (excess <= 0)
            {
                return 0;
            }

            // RemoveAll tests rows front to back, so the countdown removes the first held rows,
            // the oldest, and leaves later held rows and every sendable row in place.
            var removed = _spool.Events.RemoveAll(e =>
            {
                if (excess <= 0 || !isHeld(e))
                {
                    return false;
                }

                excess--;
                return true;
            });
            // Reached only when something was removed, so the write always has a change to save.
            EnqueueWriteLocked();
            return removed;
        }
    }

    private static bool IsForeign(string? owner, string? account) =>
        owner is not null && !string.Equals(owner, account, StringComparison.Ordinal);

    /// <summary>Removes exactly what a successful upload returned. Anything recorded since the batch was read stays queued for the next one.</summary>
    public void Remove(IReadOnlySet<string> eventIds, IReadOnlySet<string> crashIds)
    {
        if (eventIds.Count == 0 && crashIds.Count == 0)
        {
            return;
        }

        Mutate(spool =>
        {
            if (eventIds.Count > 0)
            {
                spool.Events.RemoveAll(e => eventIds.Contains(e.Id));
            }

            if (crashIds.Count > 0)
            {
                spool.Crashes.RemoveAll(c => crashIds.Contains(c.Id));
            }
        });
    }

    /// <summary>
    /// ServerEventNames are cleared too, so turning telemetry off forgets what the server
    /// advertised. The now-empty spool makes the queued write delete the file.
    /// </summary>
    public void Clear() => Mutate(spool =>
    {
        spool.Events.Clear();
        spool.Crashes.Clear();
        spool.ServerEventNames.Clear();
    });

    /// <summary>
    /// Waits for the background writer to drain -- tests, and Shutdown, which
    /// must not exit with the write still queued.
    /// </summary>
    public void FlushToDisk(TimeSpan? timeout = null)
    {
        Task pending;
        lock (_gate)
        {
            // Only the chain as it stands at this moment is awaited; writes enqueued after this
            // line are not.
            pending = _writes;
        }

        try
        {
            // A timeout or a faulted write is swallowed. The default wait is five seconds.
            pending.Wait(timeout ?? TimeSpan.FromSeconds(5));
        }
        catch
        {
        }
    }

    private void Mutate(Action<TelemetrySpool> change)
    {
        lock (_gate)
        {
            change(_spool);
            // Trimming runs before the snapshot, so the file never holds more rows than the caps.
            TrimLocked();
            EnqueueWriteLocked();
        }
    }

    /// <summary>Drops the oldest rows past the caps, so the file stays bounded.</summary>
    private void TrimLocked()
    {
        if (_spool.Events.Count > MaxEvents)
        {
            _spool.Events.RemoveRange(0, _spool.Events.Count - MaxEvents);
        }

        if (_spool.Crashes.Count > MaxCrashes)
        {
            _spool.Crashes.RemoveRange(0, _spool.Crashes.Count - MaxCrashes);
        }
    }

    /// <summary>
    /// Both RemoveAll calls always run, because + evaluates both sides. The result is true when
    /// either list dropped something.
    /// </summary>
    private bool DropUnsendableLocked(DateTimeOffset now) =>
        _spool.Events.RemoveAll(e => !TelemetryContract.IsFreshTimestamp(e.Timestamp, now))
        + _spool.Crashes.RemoveAll(c => !TelemetryContract.IsFreshTimestamp(c.Timestamp, now)) > 0;

    /// <summary>
    /// Captures the spool under the lock -- so a queued write is a snapshot from
    /// when it was enqueued, never a list mutated afterwards -- and chains the
    /// write so two of them never touch the file at once.
    /// </summary>
    private void EnqueueWriteLocked()
    {
        var snapshot = new TelemetrySpool
        {
            Events = _spool.Events.ToList(),
            Crashes = _spool.Crashes.ToList(),
            ServerEventNames = _spool.ServerEventNames.ToList(),
        };
        var path = _path;
        // TaskContinuationOptions.None runs the write whether or not the previous one faulted, and
        // Write swallows its own failures, so the chain never stops. TaskScheduler.Default runs it
        // on the thread pool.
        _writes = _writes.ContinueWith(_ => Write(snapshot, path), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
    }

    private static void Write(TelemetrySpool spool, string path)
    {
        try
        {
            // Nothing left to remember: no file either -- a full flush leaves
            // nothing on the machine, not a file that says it has nothing in it.
            if (spool.IsEmpty)
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                return;
            }

            // The folder may not exist yet on first run.
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // The JSON goes to a sibling file, which is then moved over the target with overwrite.
            // A crash mid-write therefore leaves the previous file intact rather than a truncated
            // one.
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(spool, FileOptions));
            File.Move(temp, path, true);
        }
        catch
        {
        }
    }

    private static TelemetrySpool Load(string path, DateTimeOffset now)
    {
        TelemetrySpool spool;
        try
        {
            if (!File.Exists(path))
            {
                return new TelemetrySpool();
            }

            // A file holding the JSON literal null deserializes to null and loads as empty.
            spool = JsonSerializer.Deserialize<TelemetrySpool>(File.ReadAllText(path), FileOptions) ?? new TelemetrySpool();
        }
        catch
        {
            return new TelemetrySpool();
        }

        // Staleness is judged against the clock at construction, so rows that aged out while the
        // app was closed never reach a batch.
        spool.Events.RemoveAll(e => !TelemetryContract.IsFreshTimestamp(e.Timestamp, now));
        spool.Crashes.RemoveAll(c => !TelemetryContract.IsFreshTimestamp(c.Timestamp, now));
        // A null list from the file is treated as empty, and names no longer in the client's
        // advertised set are dropped.
        spool.ServerEventNames = (spool.ServerEventNames ?? []).Where(TelemetryEventNames.Advertised.Contains).Distinct(StringComparer.Ordinal).ToList();
        // The same caps as TrimLocked apply here, because a loaded file may hold more rows than
        // the caps allow.
        if (spool.Events.Count > MaxEvents)
        {
            spool.Events.RemoveRange(0, spool.Events.Count - MaxEvents);
        }

        if (spool.Crashes.Count > MaxCrashes)
        {
            spool.Crashes.RemoveRange(0, spool.Crashes.Count - MaxCrashes);
        }

        return spool;
    }
}
