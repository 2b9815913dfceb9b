/*
 * Gates, records and uploads telemetry. Capture and CaptureCrash check consent and spool room,
 * then append rows tagged with the current account to the queue; crashes also wait for the disk
 * write. A 15-minute timer, Start and ApplyPreference all call Flush, which fires FlushAsync.
 * FlushAsync prunes held-back events, reads a batch, fetches a token, drops rows from other
 * accounts, fits the rows into one request, uploads it and removes what the server settled.
 * _uploading keeps at most one upload in flight, and _retryNotBeforeTicks makes flushes stand down
 * after a transient refusal.
 */
namespace LorvoLix.Core.Telemetry;

using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Licensing;
using LorvoLix.Core.Updates;

using System.Globalization;

/// <summary>
/// Usage and crash telemetry: records events and crashes into the local
/// spool, and uploads them in batches on a timer while consent is granted
/// and an upload route is available.
///
/// Every public method on this type is safe to call from anywhere: nothing
/// here throws, and nothing records unless telemetry is on.
/// </summary>
public sealed class TelemetryService : IDisposable
{
    /// <summary>
    /// Key under which the install identifier lives in the secret store. ApplyPreference overwrites
    /// it with null when consent is withdrawn.
    /// </summary>
    public const string InstallIdAccount = "LorvoLix.TelemetryInstallId";

    /// <summary>How often a spool flushes, while it has something to send.</summary>
    public static readonly TimeSpan UploadInterval = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Most events per batch; crashes per batch are capped separately by MaxCrashesPerSession.
    /// </summary>
    public const int BatchSize = 50;

    /// <summary>Without an upload route, recording stops once the spool holds this many rows, because nothing would ever drain it.</summary>
    public const int UnroutedSpoolLimit = 50;

    public const int MaxCrashesPerSession = 5;

    /// <summary>
    /// Most events kept while the server does not yet accept their names. PruneHeld drops the
    /// oldest beyond this.
    /// </summary>
    public const int MaxHeldEvents = 100;

    private readonly Func<TelemetryConsent> _consent;

    private readonly ISecretStore _secrets;

    private readonly TelemetryQueue _queue;

    private readonly TelemetryUploader? _uploader;

    private readonly Func<bool> _hasUploadRoute;

    /// <summary>
    /// Diagnostic processes never collect, whatever the consent says.
    /// </summary>
    public bool CanCollect => !_isDiagnosticMode && _consent() == TelemetryConsent.Granted;

    public bool HasUploadRoute => _uploader is not null && _hasUploadRoute();

    /// <summary>
    /// Example: with no route and 50 rows already spooled, further Capture and CaptureCrash calls
    /// record nothing until a route appears.
    /// </summary>
    public bool CanSpool => CanCollect && (HasUploadRoute || _queue.Count < UnroutedSpoolLimit);

    /// <summary>Already-buffered rows the flush cap left for the next tick.</summary>
    public int PendingCount => _queue.Count;

    /// <summary>The event names the server has advertised so far.</summary>
    public IReadOnlySet<string> ServerEventNames => _queue.ServerEventNames;

    private readonly IConnectivity _connectivity;

    private readonly IClock _clock;

    private readonly Action<string>? _log;

    private readonly string _appVersion;

    private readonly string _osVersion;

    private readonly TelemetryDevice _device;

    private readonly object _gate = new();

    /// <summary>
    /// Ordinal set of crash signatures seen in this process. Like _crashesThisSession, it is
    /// guarded by _gate and never persisted, so both reset on restart.
    /// </summary>
    private readonly HashSet<string> _crashSignaturesThisSession = new(StringComparer.Ordinal);

    private readonly bool _isDiagnosticMode;

    private readonly Func<string?>? _currentOwner;

    private int _crashesThisSession;

    private string? _installId;

    private Timer? _timer;

    /// <summary>
    /// Holds 0 or 1, flipped by Interlocked in FlushAsync.
    /// </summary>
    private int _uploading;

    /// <summary>The clock tick before which upload attempts stand down -- set from a transient refusal's RetryAfter, read on every flush. Ticks, because volatile read/write needs a primitive.</summary>
    private long _retryNotBeforeTicks;

    public TelemetryService(
        Func<TelemetryConsent> consent,
        ISecretStore secrets,
        TelemetryQueue? queue = null,
        TelemetryUploader? uploader = null,
        Func<bool>? hasUploadRoute = null,
        IConnectivity? connectivity = null,
        string? appVersion = null,
        string? osVersion = null,
        bool? isDiagnosticMode = null,
        IClock? clock = null,
        Action<string>? log = null,
        Func<string?>? currentOwner = null,
        TelemetryDevice? device = null)
    {
        _currentOwner = currentOwner;
        _consent = consent;
        _secrets = secrets;
        _queue = queue ?? new TelemetryQueue();
        _uploader = uploader;
        // Without a supplied route check, a route exists exactly when an uploader was given.
        _hasUploadRoute = hasUploadRoute ?? (() => uploader is not null);
        _connectivity = connectivity ?? new AlwaysOnlineConnectivity();
        _clock = clock ?? new SystemClock();
        _log = log;
        _appVersion = TelemetryContract.Version(appVersion ?? DefaultAppVersion());
        _osVersion = TelemetryContract.Version(osVersion ?? DefaultOsVersion());
        _device = device ?? TelemetryDevice.Current;
        // Dependencies default to the real clock, connectivity and device, so callers need pass
        // only consent and the secret store.
        _isDiagnosticMode = isDiagnosticMode ?? TelemetryGate.IsDiagnosticProcess;
    }

    public static string DefaultAppVersion()
    {
        return WireAppVersion(AppVersion.OfAssembly(typeof(TelemetryService).Assembly));
    }

    public static string AppBuild() => AppBuild(AppVersion.OfAssembly(typeof(TelemetryService).Assembly));

    /// <summary>The build number -- the fourth assembly-version field. An unparseable version reads as "dev".</summary>
    public static string AppBuild(AppVersion version) => version == default(AppVersion) ? "dev" : version.Build.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The exact MAJOR.MINOR.PATCH.BUILD wire string, or "dev" for an unparseable assembly version.</summary>
    public static string WireAppVersion(AppVersion version)
    {
        return version == default(AppVersion)
            ? "dev"
            : string.Create(CultureInfo.InvariantCulture, $"{version.Major}.{version.Minor}.{version.Patch}.{version.Build}");
    }

    public static string DefaultOsVersion()
    {
        var version = Environment.OSVersion.Version;
        // Example: an OS version of 10.0.22631 yields "Windows 10.0.22631".
        return $"Windows {version.Major}.{version.Minor}.{version.Build}";
    }

    private bool IsSendable(TelemetryEvent item, IReadOnlySet<string> accepted) =>
        TelemetryEventNames.IsSendable(item.Name, accepted);

    /// <summary>
    /// Starts the flush timer and resumes delivery if a previous run left
    /// anything spooled. A no-op when telemetry may not collect.
    /// </summary>
    public void Start()
    {
        // Start checks CanCollect rather than CanSpool, so a full unrouted spool still starts the
        // timer.
        if (!CanCollect)
        {
            return;
        }

        // Flush runs immediately rather than after a full interval, so rows left by an earlier run
        // go out at startup.
        StartTimer();
        Flush();
    }

    /// <summary>
    /// Reacts to the setting changing. Off stops uploads and the usage timer
    /// and clears everything spooled and the install id, so nothing spooled
    /// while off can ever be sent. On starts both again.
    /// </summary>
    public void ApplyPreference()
    {
        if (_isDiagnosticMode)
        {
            return;
        }

        // Granted consent takes the same path as Start; diagnostic mode was already ruled out
        // above, so CanCollect would hold here.
        if (_consent() == TelemetryConsent.Granted)
        {
            StartTimer();
            Flush();
            return;
        }

        StopTimer();
        // Clearing empties the spool, and the queued write then deletes the file. FlushToDisk
        // waits up to five seconds for that deletion.
        _queue.Clear();
        _queue.FlushToDisk();
        lock (_gate)
        {
            _installId = null;
        }

        // The cached id was forgotten above, so the next InstallId read goes back to the store,
        // which now holds null under this key.
        _secrets.Set(null, InstallIdAccount);
    }

    /// <summary>One final flush and a drained spool write, best-effort, before the app exits.</summary>
    public void Shutdown()
    {
        StopTimer();
        // The final flush is fire-and-forget; only the queue's file write is awaited, for up to
        // two seconds.
        Flush();
        _queue.FlushToDisk(TimeSpan.FromSeconds(2));
    }

    public void Dispose() => StopTimer();

    /// <summary>Records one non-crash event, when consent is granted.</summary>
    public void Capture(string name, Dictionary<string, string>? properties = null)
    {
        // Consent and spool room are checked before the name, so nothing is logged while telemetry
        // is off.
        if (!CanSpool)
        {
            return;
        }

        if (!TelemetryEventNames.IsAllowed(name))
        {
            _log?.Invoke($"Telemetry event refused: the name is not in the server's closed set.");
            return;
        }

        _queue.Append(TelemetryEvent.Create(name, properties, _clock.UtcNow, owner: CurrentOwner()));
    }

    private string? CurrentOwner()
    {
        // A throwing owner callback yields an ownerless row instead of losing the event.
        try { return _currentOwner?.Invoke(); }
        catch { return null; }
    }

    /// <summary>
    /// Records one crash, when consent is granted, straight to disk: every
    /// caller is about to die, or the process is already broken. Capped per
    /// session, and each crash signature is recorded once per session.
    /// </summary>
    public void CaptureCrash(Exception error, TelemetryCrashKind kind)
    {
        if (!CanSpool)
        {
            return;
        }

        if (error is null)
        {
            return;
        }

        var crash = CrashReportFactory.FromException(error, kind, _clock.UtcNow, owner: CurrentOwner());
        if (crash is null)
        {
            return;
        }

        // The cap is checked before the signature is added, so once five crashes are recorded,
        // later signatures are not remembered. A repeated signature does not count toward the cap.
        lock (_gate)
        {
            if (_crashesThisSession >= MaxCrashesPerSession)
            {
                return;
            }

            if (!_crashSignaturesThisSession.Add(crash.Signature))
            {
                return;
            }

            _crashesThisSession++;
        }

        _queue.Append(crash);
        // Blocks for up to two seconds, so the crash reaches disk before a dying process exits.
        _queue.FlushToDisk(TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Sends whatever the spool holds, if anything: re-checks consent, a route,
    /// and connectivity, takes a token only when there is something to send,
    /// and sends at most one batch. Events go before crashes within the batch.
    /// </summary>
    public void Flush() => _ = FlushAsync();

    public async Task FlushAsync(CancellationToken ct = default)
    {
        try
        {
            // These checks call delegates and services that may throw, hence the try; any failure
            // just skips this flush.
            if (!CanCollect || _uploader is null || !HasUploadRoute || !_connectivity.IsOnline)
            {
                return;
            }

            // Example: a RetryAfter of 60 seconds received at time T sets the mark to T plus 60
            // seconds in UTC ticks, and every flush before then returns here.
            if (_clock.UtcNow.UtcTicks < Volatile.Read(ref _retryNotBeforeTicks))
            {
                return;
            }
        }
        catch (Exception exception)
        {
            _log?.Invoke($"Telemetry flush skipped: {exception.GetType().Name}");
            return;
        }

        // The timer fires again while an upload is still in flight.
        if (Interlocked.CompareExchange(ref _uploading, 1, 0) != 0)
        {
            return;
        }

        var flushAgain = false;
        try
        {
            // One snapshot of accepted names serves the pruning, both batch reads and the
            // flushAgain comparison, so they agree for the whole flush.
            var accepted = _queue.ServerEventNames;
            // Held-back rows past the cap are pruned before a batch is read.
            var pruned = _queue.PruneHeld(e => !IsSendable(e, accepted), MaxHeldEvents);
            if (pruned > 0)
            {
                _log?.Invoke($"Telemetry: dropped {pruned} held-back rows over the cap.");
            }
            // This first read ignores owners; it only decides whether a token is worth fetching.
            var batch = _queue.Batch(BatchSize, MaxCrashesPerSession, null, e => IsSendable(e, accepted));
            if (batch.Events.Count == 0 && batch.Crashes.Count == 0)
            {
                return;
            }

            string? token;
            try
            {
                token = await _uploader.AccessTokenAsync(ct).ConfigureAwait(false);
            }
            catch (TelemetryUploadException)
            {
                // An unusable sign-in retries next time; the batch stays queued.
                _log?.Invoke("Telemetry upload deferred; the batch stays queued.");
                return;
            }

            // The token's subject identifies the signed-in account. When it yields null, no rows
            // are dropped here, and the second batch below keeps only ownerless rows.
            var account = SupabaseSession.SubjectOf(token);
            if (account is not null)
            {
                var dropped = _queue.DropForeign(account);
                if (dropped > 0)
                {
                    _log?.Invoke($"Telemetry: dropped {dropped} rows recorded under another account.");
                }
            }

            // Only ownerless rows and rows owned by this account are uploaded. Rows under another
            // account were already dropped when an account was known.
            batch = _queue.Batch(BatchSize, MaxCrashesPerSession, o => o is null || string.Equals(o, account, StringComparison.Ordinal), e => IsSendable(e, accepted));
            if (batch.Events.Count == 0 && batch.Crashes.Count == 0)
            {
                return;
            }

            // Removal below uses the request's own Ids, not the batch's, so any batch rows the
            // request leaves out stay queued.
            var request = TelemetryBatch.Fitting(InstallId, _appVersion, _osVersion, _device, batch.Events, batch.Crashes);
            if (request is null)
            {
                DropOldest(batch);   // one row that will not fit even an empty batch
                return;
            }

            // settled means the server is done with this request, either by accepting it or by
            // refusing it for good; both remove its rows.
            var settled = false;
            IReadOnlySet<string>? advertised = null;
            try
            {
                advertised = await _uploader.UploadAsync(request, token!, ct).ConfigureAwait(false);
                settled = true;
            }
            catch (TelemetryUploadException refused) when (refused.IsPermanent)
            {
                // The server will refuse this batch every time: drop it rather than
                // jam the buffer, so later batches can flow.
                _log?.Invoke($"Telemetry batch permanently refused ({refused.StatusCode}); dropping it rather than retrying.");
                settled = true;
            }
            catch (TelemetryUploadException refused)
            {
                // Transient: keep the batch and stand down until the server's RetryAfter, if it gave one.
                if (refused.RetryAfter is { } wait)
                {
                    Volatile.Write(ref _retryNotBeforeTicks, (_clock.UtcNow + wait).UtcTicks);
                }
                _log?.Invoke("Telemetry upload deferred; the batch stays queued.");
            }
            catch (OperationCanceledException)
            {
            }

            // A transient refusal or a cancellation leaves settled false, so the rows stay for a
            // later flush.
            if (settled)
            {
                _queue.Remove(request.EventIds, request.CrashIds);
            }

            // Advertised names are set only on a successful upload, so a refused upload leaves the
            // stored names unchanged.
            if (advertised is not null)
            {
                _queue.SetServerEventNames(advertised);
                // Newly advertised names may release events held back so far:
                // flush again while the spool still holds such an event.
                flushAgain = advertised.Except(accepted).Any()
                    && _queue.Events.Any(e => advertised.Contains(e.Name) && !accepted.Contains(e.Name));
            }
        }
        catch (Exception exception)
        {
            _log?.Invoke($"Telemetry flush failed: {exception.GetType().Name}");
        }
        finally
        {
            Interlocked.Exchange(ref _uploading, 0);
        }

        // The repeat runs after _uploading is reset, so it can take the upload slot. It stops once
        // no newly advertised name matches a spooled event.
        if (flushAgain)
        {
            await FlushAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Drops one row -- the first crash, else the first event -- so a batch
    /// that no longer fits is never retried unchanged.
    /// </summary>
    private void DropOldest((IReadOnlyList<TelemetryEvent> Events, IReadOnlyList<TelemetryCrash> Crashes) pending)
    {
        if (pending.Crashes.Count > 0)
        {
            _queue.Remove(new HashSet<string>(StringComparer.Ordinal), new HashSet<string>(new[] { pending.Crashes[0].Id }, StringComparer.Ordinal));
            return;
        }

        if (pending.Events.Count > 0)
        {
            _queue.Remove(new HashSet<string>(new[] { pending.Events[0].Id }, StringComparer.Ordinal), new HashSet<string>(StringComparer.Ordinal));
        }
    }

    /// <summary>
    /// The random per-installation identifier the server uses for counting
    /// events, read out of the protected secret store and minted on first use.
    /// </summary>
    public string InstallId
    {
        get
        {
            lock (_gate)
            {
                // A cached id is returned without touching the secret store; a null or empty cache
                // falls through.
                if (_installId is { Length: > 0 })
                {
                    return _installId;
                }

                var stored = _secrets.Get(InstallIdAccount);
                // A stored value that fails the identifier check is replaced, not reused.
                if (TelemetryContract.IsIdentifier(stored))
                {
                    return _installId = stored!;
                }

                var created = TelemetryContract.NewIdentifier();
                // The id is created and stored inside the lock, so two threads racing here mint
                // only one id.
                _secrets.Set(created, InstallIdAccount);
                return _installId = created;
            }
        }
    }

    private void StartTimer()
    {
        lock (_gate)
        {
            // ??= keeps a single timer. The first tick comes one interval after start, since Start
            // and ApplyPreference already flush at once themselves.
            _timer ??= new Timer(_ => Flush(), null, UploadInterval, UploadInterval);
        }
    }

    private void StopTimer()
    {
        Timer? timer;
        lock (_gate)
        {
            // Swapping the field under the lock means concurrent StopTimer calls dispose the timer
            // only once.
            timer = _timer;
            _timer = null;
        }

        timer?.Dispose();
    }
}
