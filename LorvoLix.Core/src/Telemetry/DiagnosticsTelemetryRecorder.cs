using LorvoLix.Core.Models;
using LorvoLix.Core.Settings;

namespace LorvoLix.Core.Telemetry;

/// Derives the one diagnostics event per read from the moments the shell reports —
/// how long the first speech took, how many runs the scripts produced — and holds the
/// open read until it ends or a new one supersedes it. Thread-safe.
public sealed class DiagnosticsTelemetryRecorder
{
    private readonly Action<string, Dictionary<string, string>> _capture;
    private readonly Func<long> _clockMs;
    private readonly object _gate = new();

    // Guarded by _gate.
    private OpenRead? _open;

    // Lifetime of the process: a repeated bad configuration yields one diagnostic,
    // while each distinct cause still gets its own.
    private readonly TelemetryDedupe<string> _reportedHotkeys = new();
    private readonly TelemetryDedupe<string> _reportedPermissions = new();

    public DiagnosticsTelemetryRecorder(
        Action<string, Dictionary<string, string>> capture,
        Func<long>? clockMs = null)
    {
        _capture = capture;
        _clockMs = clockMs ?? (() => Environment.TickCount64);
    }

    /// The open read's kind, for correlating the separately emitted OCR and TTS events
    /// with the same user action; null while nothing is being read.
    public string? OpenKind
    {
        get { lock (_gate) return _open?.Context.Kind; }
    }

    public void Requested(DiagnosticsTelemetry.ReadContext context)
    {
        lock (_gate)
        {
            EndOpenLocked(ReadEndReason.Superseded);
            _open = new OpenRead(context, _clockMs());
        }
    }

    /// A settled statement's run-up: the engine shows progress, the read is still in flight.
    public void NewReading()
    {
        lock (_gate)
        {
            if (_open is { Phase: Phase.Requested } openRead)
                openRead.Phase = Phase.Reading;
            else
                EndOpenLocked(ReadEndReason.Superseded);
        }
    }

    public void SpeechPlanned(IReadOnlyList<SpeechRun> runs)
    {
        lock (_gate)
        {
            if (_open is not { Phase: Phase.Reading } openRead || openRead.Runs is not null) return;
            openRead.Runs = VoiceRunStats.Of(runs);
        }
    }

    public void AudioStarted()
    {
        lock (_gate)
        {
            if (_open is not { Phase: Phase.Reading } openRead || openRead.FirstAudioMs is not null) return;
            openRead.FirstAudioMs = Math.Max(0, _clockMs() - openRead.RequestedAt);
        }
    }

    public void Finished()
    {
        lock (_gate)
        {
            if (_open is not { Phase: Phase.Reading } openRead) return;
            _open = null;
            _capture("read_completed",
                DiagnosticsTelemetry.ReadCompleted(openRead.Context, openRead.Runs, openRead.FirstAudioMs));
        }
    }

    public void Failed(ReadEndReason reason)
    {
        lock (_gate) EndOpenLocked(reason);
    }

    public void Stopped()
    {
        lock (_gate) EndOpenLocked(ReadEndReason.Stopped);
    }

    // Called with the monitor held.
    private void EndOpenLocked(ReadEndReason reason)
    {
        if (_open is not { } openRead) return;
        _open = null;
        _capture("read_cancelled", DiagnosticsTelemetry.ReadCancelled(
            openRead.Context, reason, openRead.Runs, openRead.FirstAudioMs));
    }

    /// Mirrors one settled OCR measurement while a read is open.
    public void Ocr(OcrMeasurement measurement)
    {
        if (OpenKind is not { } kind) return;
        _capture("ocr_performed", DiagnosticsTelemetry.OcrPerformed(measurement, kind));
    }

    /// Mirrors the hotkey shell's refused registrations and conflicts.
    public void HotkeyRefused(HotkeyAction action, Hotkey chord, int osStatus, bool keypad, bool isDuplicate)
    {
        var key = $"{HotkeyTelemetry.ActionToken(action)}|{HotkeyTelemetry.ChordToken(chord)}|{keypad}";
        if (!_reportedHotkeys.TryClaim(key)) return;
        _capture("hotkey_refused",
            DiagnosticsTelemetry.HotkeyRefused(action, chord, osStatus, keypad, isDuplicate));
    }

    /// Mirrors one refused action per permission for the process lifetime.
    public void PermissionMissing(DiagnosticsTelemetry.Permission permission, string action,
        DiagnosticsTelemetry.PermissionStatus status)
    {
        if (!_reportedPermissions.TryClaim(DiagnosticsTelemetry.Token(permission) + "|" + action)) return;
        _capture("permission_missing", DiagnosticsTelemetry.PermissionMissing(permission, action, status));
    }

    /// Mirrors an unexpected shell-level failure.
    public void ErrorOccurred(Dictionary<string, string> properties)
    {
        _capture("error_occurred", properties);
    }

    private enum Phase { Requested, Reading }

    private sealed class OpenRead(DiagnosticsTelemetry.ReadContext context, long requestedAt)
    {
        public DiagnosticsTelemetry.ReadContext Context { get; } = context;
        public long RequestedAt { get; } = requestedAt;
        public Phase Phase { get; set; }
        public VoiceRunStats? Runs { get; set; }
        public long? FirstAudioMs { get; set; }
    }
}
