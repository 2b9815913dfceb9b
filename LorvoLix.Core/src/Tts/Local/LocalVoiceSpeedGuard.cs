/*
 * Adds up compute time and audio length for real-time sentences after a warm-up sample. Once at
 * least eight seconds of audio are measured, it compares their ratio with a fixed ceiling. A
 * too-slow verdict is stamped with the time and saved as JSON at the state path, and AllowsLocal
 * refuses reading until that stamp is a week old. A fast measurement after the verdict has expired
 * clears it and deletes the file. All state is read and written under one lock, and the file is
 * read once, in the constructor.
 */
using System.Text.Json;

namespace LorvoLix.Core.Tts.Local;

/// <summary>
/// Decides, from real lines, whether this computer can read locally.
///
/// <para><b>Why it exists.</b> A simple Windows home PC was measured running
/// the same model at 1.38 seconds of compute per second of speech. It would
/// have spent every reading apologising with silence cuts. So the first
/// thing measured on real hardware is whether the hardware can do it, and
/// the answer is recorded rather than re-measured on every read.</para>
///
/// <para><b>What it measures.</b> Nothing but our own synthesis loop:
/// compute time against the seconds of audio it produced. It reads no clock
/// of the network and no log of the proxy, so it cannot be confused by
/// either.</para>
///
/// <para><b>The verdict is remembered, and is not permanent.</b> A machine's
/// performance is not stable: a laptop on battery, a browser in the
/// background, a video playing. So the record carries WHEN it was taken, and
/// after <see cref="RecheckAfter"/> the guard measures again - a computer
/// that was busy the first time does not keep the likely-to-be-misleading
/// memory of being slow forever. Until that re-measure the decision is the
/// same, because re-proving slowness costs the reader the whole first
/// sentence again, which is exactly the pause this exists to never show.</para>
/// </summary>
public sealed class LocalVoiceSpeedGuard
{
    /// <summary>Use the local voice only while it renders faster than real
    /// time - below 1.0, with a margin kept free for callbacks and
    /// preprocessing. A computer rendering at 0.95x would technically keep
    /// up, but only by coincidence of one sentence's length; the next one
    /// costs more than that and every reader pays the difference in
    /// pauses.</summary>
    public const double MaxRealTimeFactor = 0.70;

    /// <summary>The first verdict is not trusted to its first sample: 8 s of
    /// audio is several sentences, enough that one of them landing on a slow
    /// patch cannot be the whole verdict.</summary>
    public const double MinAudioSecondsForVerdict = 8.0;

    /// <summary>
    /// Samples skipped before the measurements start. The first synthesis
    /// includes ONNX Runtime's one-time setup - measured at roughly 5 s on a
    /// machine that then renders at 0.17x - which read as a permanently slow
    /// computer. Excluding startup from the verdict repairs that mistake.
    /// </summary>
    public const int WarmupSyntheses = 1;

    /// <summary>
    /// Compared against the injected _now, so the clock given at construction decides when a
    /// verdict expires.
    /// </summary>
    public static readonly TimeSpan RecheckAfter = TimeSpan.FromDays(7);

    private readonly string _statePath;
    private readonly Func<DateTimeOffset> _now;
    private readonly Action<string>? _log;
    private readonly object _gate = new();

    /// <summary>
    /// Counts every call to Record, including skipped samples; only the first WarmupSyntheses calls
    /// are excluded by it.
    /// </summary>
    private int _seen;
    /// <summary>
    /// Totals for this process only; they are never saved, and a restart begins measuring from
    /// zero.
    /// </summary>
    private double _synthesisSeconds;
    private double _audioSeconds;
    /// <summary>
    /// Set only by a too-slow verdict, here or from the file; null means no verdict stands.
    /// </summary>
    private DateTimeOffset? _tooSlowAt;
    private double? _recordedFactor;

    public LocalVoiceSpeedGuard(string? statePath, Func<DateTimeOffset>? now = null,
                                Action<string>? log = null)
    {
        // A null path is kept: Load and Save then return at once and the verdict lives only in
        // memory.
        _statePath = statePath!;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _log = log;
        Load();
    }

    /// <summary>True until a substantial sample says this computer is too
    /// slow, and again once that verdict is older than
    /// <see cref="RecheckAfter"/>.</summary>
    public bool AllowsLocal
    {
        get
        {
            lock (_gate)
            {
                // Example: a verdict stamped on day 0 refuses reading on day 6; from day 7 reading
                // is allowed again and new samples decide.
                return _tooSlowAt is not { } wasSlowAt || _now() - wasSlowAt >= RecheckAfter;
            }
        }
    }

    /// <summary>Compute seconds per second of speech: measured so far in this
    /// run, or else the recorded one. Observable from a test and a report.</summary>
    public double? RealTimeFactor
    {
        get
        {
            // Once any audio has been measured in this run its ratio wins; before that the saved
            // factor, or null.
            lock (_gate)
                return _audioSeconds > 0 ? _synthesisSeconds / _audioSeconds : _recordedFactor;
        }
    }

    /// <summary>
    /// Records one sentence's cost. Returns <c>true</c> exactly once per
    /// verdict change - when this sample tips the guard into refusing.
    /// </summary>
    public bool Record(TimeSpan synthesis, double audioSeconds)
    {
        lock (_gate)
        {
            _seen++;
            // Skips warm-up samples, audio lengths that are zero, negative or NaN (the negated
            // comparison rejects NaN) and negative durations.
            if (_seen <= WarmupSyntheses || !(audioSeconds > 0) || synthesis < TimeSpan.Zero) return false;

            _synthesisSeconds += synthesis.TotalSeconds;
            _audioSeconds += audioSeconds;
            // Example: samples of 3 s and 4 s of audio total 7 s, so no verdict yet; a third of 2
            // s brings it to 9 s and the ratio is judged.
            if (_audioSeconds < MinAudioSecondsForVerdict) return false;

            var factor = _synthesisSeconds / _audioSeconds;
            // Example: 6.3 s of compute over 9 s of audio is 0.70, not above the ceiling; 6.4 s
            // gives about 0.71, too slow.
            var isTooSlow = factor > MaxRealTimeFactor;
            var validUntil = _tooSlowAt is { } at ? at + RecheckAfter : (DateTimeOffset?)null;
            // A verdict still within its week is left alone either way, so repeated slow samples
            // neither restamp it nor log again.
            var tooSlowStillValid = validUntil is { } until && _now() < until;

            if (isTooSlow && !tooSlowStillValid)
            {
                _tooSlowAt = _now();
                _recordedFactor = factor;
                Save();
                _log?.Invoke($"[local-tts] too slow on this PC (real time factor {factor:0.00}); reading through the proxy");
                return true;
            }

            // Clears only a verdict that exists and has expired; the totals keep accumulating from
            // the start of the run.
            if (!isTooSlow && _tooSlowAt is not null && !tooSlowStillValid)
            {
                _tooSlowAt = null;
                _recordedFactor = null;
                Save();
            }

            return false;
        }
    }

    // The models directory says "is the model here"; this file answers the
    // companion question, "does this machine read it fast enough?"
    private void Load()
    {
        if (_statePath is null) return;
        try
        {
            if (!File.Exists(_statePath)) return;
            // A JSON null yields null state and so no verdict; unreadable or malformed files are
            // logged and ignored below.
            var state = JsonSerializer.Deserialize<State>(File.ReadAllText(_statePath));
            _tooSlowAt = state?.TooSlowAt;
            _recordedFactor = state?.RealTimeFactor;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            _log?.Invoke("[local-tts] speed verdict unreadable, measuring again: " + e.GetType().Name);
        }
    }

    private void Save()
    {
        if (_statePath is null) return;
        try
        {
            var directory = Path.GetDirectoryName(_statePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            if (_tooSlowAt is null)
            {
                // Fast again: the old complaint must not be honoured by a
                // future restart after the machine was measured healthy.
                if (File.Exists(_statePath)) File.Delete(_statePath);
                return;
            }

            // The whole file is rewritten, replacing any earlier verdict.
            File.WriteAllText(_statePath, JsonSerializer.Serialize(new State(_tooSlowAt, _recordedFactor)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log?.Invoke("[local-tts] speed verdict not saved: " + e.GetType().Name);
        }
    }

    /// <summary>
    /// The JSON shape on disk: TooSlowAt and RealTimeFactor, both nullable.
    /// </summary>
    private sealed record State(DateTimeOffset? TooSlowAt, double? RealTimeFactor);
}
