/*
 * The host's hourly timer calls TickAsync, which skips the pass when checking is off or a check is
 * already running. Otherwise it runs the injected check, records the time the check reports, and
 * passes an available update to OfferOrHoldAsync. That method either offers the update now or
 * parks it in Held while reading is in progress. Held is cleared and offered only when the host
 * calls ReadingStateChangedAsync after reading stops.
 */
using System;
using System.Threading.Tasks;

namespace LorvoLix.Core.Updates;

/// <summary>
/// Runs the periodic update check, and holds a found update until the reading
/// finishes — so a window never appears over the letters.
///
/// Why hold rather than postpone: a finished reading is a natural pause, and
/// reading is the thing the student came here to do. The window waits for it,
/// instead of the update patiently retrying every hour.
///
/// The host gives the scheduler three things it cannot decide itself: the
/// check, when it last ran, and whether reading is in progress. Behaviour has
/// to be testable without a clock; the real timer lives in the host.
/// </summary>
public sealed class UpdateScheduler
{
    /// <summary>
    /// How often the host's timer calls <see cref="TickAsync"/>.
    /// </summary>
    public static readonly TimeSpan TickInterval = TimeSpan.FromHours(1);

    /// <summary>
    /// Here it is always called with false as its second argument, and with whatever _lastCheck
    /// returns, null included, as its first.
    /// </summary>
    private readonly Func<DateTimeOffset?, bool, Task<UpdateCheckResult>> _check;
    private readonly Func<DateTimeOffset?> _lastCheck;
    private readonly Action<DateTimeOffset> _recordCheck;
    private readonly Func<bool> _enabled;
    private readonly Func<bool> _isReading;
    private readonly Func<UpdateManifest, Task> _offer;

    // Another check may be running while the timer ticks; two checks at once
    // is never wanted.
    private readonly Func<bool> _otherCheckRunning;
    private readonly Action<string> _log;

    /// <summary>
    /// The required delegates are stored without null checks, so a null one fails only when a tick
    /// or a hold first calls it; the two optional ones get do-nothing defaults.
    /// </summary>
    public UpdateScheduler(
        Func<DateTimeOffset?, bool, Task<UpdateCheckResult>> check,
        Func<DateTimeOffset?> lastCheck,
        Action<DateTimeOffset> recordCheck,
        Func<bool> enabled,
        Func<bool> isReading,
        Func<UpdateManifest, Task> offer,
        Func<bool>? otherCheckRunning = null,
        Action<string>? log = null)
    {
        _check = check;
        _lastCheck = lastCheck;
        _recordCheck = recordCheck;
        _enabled = enabled;
        _isReading = isReading;
        _offer = offer;
        _otherCheckRunning = otherCheckRunning ?? (() => false);
        _log = log ?? (_ => { });
    }

    /// <summary>Is a check in flight right now? (The tick must not overlap itself.)</summary>
    public bool IsChecking { get; private set; }

    /// <summary>
    /// The update the student is holding, if any. Held because reading was in
    /// progress when it was found; offered again the moment it stops.
    /// </summary>
    public UpdateManifest? Held { get; private set; }

    /// <summary>
    /// One pass of the timer: should we check, and what came back.
    /// Returns null when nothing was checked at all (switched off or already
    /// busy) — the caller logs outcomes, and silence is not one.
    /// </summary>
    public async Task<UpdateCheckOutcome?> TickAsync()
    {
        // The guards short-circuit, so _otherCheckRunning is only asked when checking is on and
        // this scheduler is idle; null tells the caller that nothing was checked, as distinct from
        // an outcome.
        if (!_enabled() || IsChecking || _otherCheckRunning())
            return null;

        // Set before the first await, so a tick that starts while this one still awaits the check
        // or the offer sees it and returns null.
        IsChecking = true;
        try
        {
            var result = await _check(_lastCheck(), false);

            // The check time is recorded only when the result carries one; a result without a time
            // leaves the previous record in place.
            if (result.CheckedAt is { } at)
                _recordCheck(at);

            if (result.Outcome == UpdateCheckOutcome.UpdateAvailable && result.Update is { } update)
                await OfferOrHoldAsync(update);

            return result.Outcome;
        }
        finally
        {
            // Cleared even when the check or the offer throws; the exception still reaches the
            // caller, and the next tick can run.
            IsChecking = false;
        }
    }

    private async Task OfferOrHoldAsync(UpdateManifest manifest)
    {
        if (_isReading())
            Hold(manifest);
        else
            await _offer(manifest);
    }

    /// <summary>
    /// Keep the update for later: reading is in progress, and the window does
    /// not open over the page. The student asked to "listen"; leaving reading
    /// to announce an update would answer that request with the wrong thing.
    /// </summary>
    public void Hold(UpdateManifest manifest)
    {
        if (Held is null || manifest.Version > Held.Version)
            Held = manifest;

        _log($"[update] {Held.Version} held until the reading finishes");
    }

    /// <summary>
    /// Call when reading stops or completes. If an update is held, it is offered
    /// now — and only now, so the release notes do not cover the page.
    /// </summary>
    public async Task ReadingStateChangedAsync()
    {
        if (Held is not { } pending || _isReading())
            return;

        // Cleared before the offer is awaited, so a second call during the offer finds nothing to
        // offer; if the offer throws, the update is no longer held.
        Held = null;
        _log($"[update] the reading finished; offering {pending.Version}");
        await _offer(pending);
    }
}
