/*
 * Runs the one-time benchmark that decides dictation tiers. It returns a matching stored ruling
 * when there is one. Otherwise it waits out an optional start delay, downloads the sample probe
 * with retries, waits until the machine may be used, then times the processor and, when present,
 * the graphics card. Every wait goes through the injected delay and every transcription through
 * the injected run callback, and the class keeps no mutable state of its own beyond the file on
 * disk. The ruling is saved, the probe files are removed and one summary line is logged, while
 * cancellation from the caller's token ends any step and yields null.
 */
namespace LorvoLix.Core.Dictation;

/// <summary>
/// One timed run the speed check asks the transcriber for.
/// </summary>
/// <param name="ProbePath">The path of the downloaded probe file to transcribe.</param>
/// <param name="Gpu">True when the run is meant for the graphics card, false when it is meant for the processor.</param>
/// <param name="Threads">How many processor workers the transcriber runs on.</param>
public sealed record DictationProbeRequest(string ProbePath, bool Gpu, int Threads);

/// <summary>
/// Measures how fast this machine transcribes the benchmark clip and keeps the ruling on file.
/// "May run" is asked every time, not decided once. <c>OperationCanceledException</c> from the
/// caller's token means the app is leaving.
/// </summary>
/// <param name="run">
/// One timed run of the transcriber on the probe file, returning its elapsed time and what it used,
/// or <c>null</c> when it failed.
/// </param>
/// <param name="mayRun">
/// Whether the check is allowed to use the machine right now, so the yardstick is measured on a
/// machine that is not busy.
/// </param>
/// <param name="hardware"><see cref="DictationHardware"/> — eligibility and the measurement's target.</param>
/// <param name="hasGpu">Whether there is an accelerated transcriber to ask about.</param>
/// <param name="delay"><see cref="Task.Delay(TimeSpan, CancellationToken)"/> by default — the waits' clock, and a seam.</param>
public sealed class DictationSpeedChecker(
    DictationModelStore store,
    string resultPath,
    string? device,
    Func<bool> mayRun,
    Func<DictationProbeRequest, CancellationToken, Task<DictationProbeRun?>> run,
    DictationHardware hardware,
    bool hasGpu,
    Action<string>? log = null,
    Func<TimeSpan, CancellationToken, Task>? delay = null)
{
    /// <summary>How long to wait before asking again when the machine may not be used.</summary>
    public static readonly TimeSpan NotNowDelay = TimeSpan.FromMinutes(5);

    private readonly DictationModelStore _store = store;
    private readonly string _resultPath = resultPath;
    private readonly string? _device = device;
    private readonly Func<bool> _mayRun = mayRun;
    private readonly Func<DictationProbeRequest, CancellationToken, Task<DictationProbeRun?>> _run = run;
    private readonly DictationHardware _hardware = hardware;
    private readonly bool _hasGpu = hasGpu;
    /// <summary>
    /// A null logger becomes a no-op, so every log call below can be made unconditionally.
    /// </summary>
    private readonly Action<string> _log = log ?? (_ => { });
    /// <summary>
    /// Task.Delay fits the delay signature as a method group, so without an injected clock the
    /// waits use real timers.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay = delay ?? Task.Delay;

    /// <summary>The ruling on file for this device and model files, or null.</summary>
    public DictationSpeedResult? Result => DictationSpeedResult.Load(_resultPath, _device);

    /// <summary>
    /// The ruling — on file, else measured now, else null (not eligible, or cancelled). Ineligible
    /// hardware never runs.
    /// <para>
    /// Removes the <see cref="DictationModel.SpeedProbe"/> files once finished.
    /// </para>
    /// </summary>
    public async Task<DictationSpeedResult?> EnsureAsync(TimeSpan startDelay, CancellationToken ct = default)
    {
        // Ineligible hardware returns before the file is even read, so no reading is ever taken or
        // returned for it.
        if (!DictationTierSelector.Eligible(_hardware)) return null;
        // Result rereads the file on every call, so a ruling saved by an earlier run skips
        // everything after this.
        if (Result is { } on) return on;
        try
        {
            // A zero or negative start delay skips the wait entirely.
            if (startDelay > TimeSpan.Zero) await _delay(startDelay, ct).ConfigureAwait(false);
            var probe = await ProbeAsync(ct).ConfigureAwait(false);
            while (!_mayRun()) await _delay(NotNowDelay, ct).ConfigureAwait(false);
            // The may-run gate is checked once before timing begins, not again between the
            // processor and graphics runs.
            var (cpu, threads) = await CpuAsync(probe, ct).ConfigureAwait(false);
            // The graphics run is given the unclamped physical core count, unlike the processor
            // runs.
            DictationProbeRun? gpu = _hasGpu
                ? await RunAsync(new DictationProbeRequest(probe, true, _hardware.PhysicalCores), ct).ConfigureAwait(false)
                : null;
            var result = new DictationSpeedResult(1, _device!,
                cpu, threads, gpu?.Gpu is not null ? gpu.Seconds : null, gpu?.Gpu);
            // A failed save is only logged. The result is still returned, and the next call will
            // measure again because nothing is on file.
            try { result.Save(_resultPath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log("[dictation] the speed check's result could not be kept: " + ex.Message);
            }
            // The probe files are removed even when saving failed, but not when cancellation or
            // another exception escaped earlier.
            _store.Remove(DictationModel.SpeedProbe);
            // The summary names the first tier of the ladder built from this result.
            _log($"[dictation] speed check: processor {Describe(cpu, false)} ({threads} threads), "
                + $"graphics {(result.Gpu is null ? "none" : result.Gpu + " " + Describe(result.GpuSeconds, true))} "
                + $"→ {DictationTiers.Name(DictationTierSelector.Ladder(_hardware, result)[0])}");
            return result;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return null; }
    }

    /// <summary>
    /// The standard clip's file beside the downloaded model files, waiting out the network. It
    /// retries rather than gives up.
    /// </summary>
    private async Task<string> ProbeAsync(CancellationToken ct)
    {
        var model = DictationModel.SpeedProbe;
        // The loop has no exit other than a successful download or a cancellation thrown by the
        // delay or the store.
        for (var attempt = 0; ; attempt++)
        {
            if (_mayRun())
            {
                try
                {
                    // A false return from the store is not an error. It falls through to the same
                    // backoff as an exception.
                    if (await _store.EnsureAsync(model, null, ct).ConfigureAwait(false))
                        return Path.Combine(_store.Folder(model), model.Files[0].Name);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _log($"[dictation] the speed probe did not download ({ex.GetType().Name}: {ex.Message})");
                }
            }
            var backoff = DictationPrefetcher.RetryDelays;
            // Attempts count up even while the machine is busy, and the index is clamped to the
            // last entry. With three delays, attempt 5 uses the third one. When the machine may
            // not run, the five-minute wait is used instead.
            await _delay(_mayRun() ? backoff[Math.Min(attempt, backoff.Length - 1)] : NotNowDelay, ct)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The processor's ruling: the physical core count, and the logical one too when there are
    /// more — the faster of the two wins.
    /// </summary>
    private async Task<(double? Seconds, int Threads)> CpuAsync(string probe, CancellationToken ct)
    {
        // Both counts are clamped to 1..16. For example, with 8 physical and 16 logical cores it
        // times 8 threads and then 16, and if those take 5.0 s and 4.1 s the result is (4.1, 16).
        var real = Math.Clamp(_hardware.PhysicalCores, 1, 16);
        var logical = Math.Clamp(_hardware.Cores, 1, 16);
        var best = (await RunAsync(new DictationProbeRequest(probe, false, real), ct).ConfigureAwait(false))?.Seconds;
        var threads = real;
        // The logical run happens only when there are more logical than physical cores. It also
        // wins when the first run failed and gave null, and if both runs fail the result is (null,
        // real).
        if (logical > real
            && (await RunAsync(new DictationProbeRequest(probe, false, logical), ct).ConfigureAwait(false))?.Seconds is { } more
            && (best is null || more < best))
        { best = more; threads = logical; }
        return (best, threads);
    }

    /// <summary>One timed run — a failure is logged and gives no reading.</summary>
    private async Task<DictationProbeRun?> RunAsync(DictationProbeRequest request, CancellationToken ct)
    {
        // Cancellation passes through unlogged so EnsureAsync can return null, and any other
        // failure becomes a null reading.
        try { return await _run(request, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log("[dictation] the speed probe failed (" + (request.Gpu ? "graphics" : "processor") + "): " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Times print with two decimals, and a missing time prints as "did not finish".
    /// </summary>
    private static string Describe(double? seconds, bool gpu) => seconds is { } s
        ? $"{s:0.00} s, predicted {DictationSpeedCheck.PredictedRealTime(s, gpu):0.00}× real time"
        : "did not finish";
}
