using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Models;

namespace LorvoLix.Core.Telemetry;

/// What Latin repair did to a statement: the text statistics before the repair and how
/// many characters it repaired.
public sealed record OcrLatinRepairRecord(OcrTextStats? StatsBefore, int Repaired);

/// The ambient record an engine leaves about itself for the read in flight: which engine
/// produced the text, which fallback won and why, its confidence and any Latin repair.
/// It flows through AsyncLocal, so no public engine result type has to carry it.
public sealed class OcrReadProbe
{
    private static readonly AsyncLocal<OcrReadProbe?> Bound = new();

    private readonly object _gate = new();
    private OcrEngineToken? _engine;
    private double? _confidence;
    private OcrFallbackToken _fallback;
    private string? _primaryError;
    private OcrLatinRepairRecord? _latinRepair;

    public static OcrReadProbe? Current => Bound.Value;

    public OcrEngineToken? Engine
    {
        get { lock (_gate) return _engine; }
    }

    public double? MeanConfidence
    {
        get { lock (_gate) return _confidence; }
    }

    public OcrFallbackToken Fallback
    {
        get { lock (_gate) return _fallback; }
    }

    public string? PrimaryError
    {
        get { lock (_gate) return _primaryError; }
    }

    public OcrLatinRepairRecord? LatinRepair
    {
        get { lock (_gate) return _latinRepair; }
    }

    public void Recorded(OcrEngineToken engine, double? meanConfidence, OcrLatinRepairRecord? latinRepair = null)
    {
        lock (_gate)
        {
            _engine = engine;
            _confidence = meanConfidence;
            _latinRepair = latinRepair;
        }
    }

    /// One-shot: the first fallback and its cause are kept.
    public void FellBack(OcrFallbackToken fallback, Exception? because)
    {
        lock (_gate)
        {
            if (_fallback != OcrFallbackToken.None) return;
            _fallback = fallback;
            _primaryError = because is null ? "no_text" : OcrMeasurement.Code(because);
        }
    }

    // Binds this probe for the read and restores the prior one afterwards, so a nested
    // bind cannot leak into the outer bind's later reads.
    internal async Task<T> BindAsync<T>(Func<Task<T>> read)
    {
        var previous = Bound.Value;
        Bound.Value = this;
        try { return await read().ConfigureAwait(false); }
        finally { Bound.Value = previous; }
    }
}

/// What the engine said when asked to read the text: EMPTY is the engine's no-text
/// outcome, OK is a recognized statement, ERROR is a failure.
public sealed record OcrMeasurement(
    OcrMeasurement.Result Outcome,
    OcrTextStats? Stats,
    // Which engine produced this statement, which fallback won and why, read once per
    // measured read from the ambient OcrReadProbe.
    OcrEngineToken? Engine,
    OcrFallbackToken Fallback,
    string? PrimaryError,
    double? MeanConfidence,
    long Milliseconds,
    string? Error)
{
    /// How many characters Latin repair changed, when it ran.
    public int? LatinRepaired { get; init; }

    public enum Result
    {
        /// The engine ran and the screen had text.
        Ok,
        /// The engine's no-text outcome — meaningful, not "failed".
        Empty,
        /// The engine threw.
        Error,
    }

    public const string NoTextCode = "no_text";
    public const string RequestFailedCode = "request_failed";
    public const string EngineUnavailableCode = "engine_unavailable";

    /// Every error code an OCR measurement can carry.
    public static readonly IReadOnlyList<string> Codes =
    [
        NoTextCode,
        RequestFailedCode,
        EngineUnavailableCode,
        "insufficient_credits",
        "unauthorized",
        "rate_limited",
        "provider_error",
        "network",
        "timeout",
        "other",
    ];

    public static string Code(Exception error) => error switch
    {
        OcrException { Kind: OcrFailure.NoText } => NoTextCode,
        OcrException { Kind: OcrFailure.BundleMissing or OcrFailure.RecognizerUnavailable } => EngineUnavailableCode,
        OcrException => RequestFailedCode,
        ProxyException => PricingTelemetry.FallbackCause(error).Item1,
        OperationCanceledException or TimeoutException => "timeout",
        _ => "other",
    };
}

/// Observes a text recognizer without changing a single statement: what the product
/// hears is exactly what it would hear unmeasured — same statement, same NoText failure,
/// same exception. The stopwatch wraps the recognize call and nothing else.
///
/// The engine's own answers (engine, fallback, confidence and the repair record)
/// arrive through an ambient OcrReadProbe, never through the recognizer's public
/// return types.
public sealed class MeasuredTextRecognizer : ITextRecognizer
{
    private readonly ITextRecognizer _inner;
    private readonly Action<OcrMeasurement> _onMeasured;
    private readonly Func<long> _clock;

    public MeasuredTextRecognizer(
        ITextRecognizer inner, Action<OcrMeasurement> onMeasured, Func<long>? clockMs = null)
    {
        _inner = inner;
        _onMeasured = onMeasured;
        _clock = clockMs ?? (() => Environment.TickCount64);
    }

    public string EngineName => _inner.EngineName;

    public async Task<RecognizedText> RecognizeAsync(CaptureResult capture, CancellationToken ct = default)
    {
        var probe = new OcrReadProbe(); // same-flow continuations inherit the ambient AsyncLocal
        var started = _clock();
        try
        {
            var text = await probe.BindAsync(() => _inner.RecognizeAsync(capture, ct)).ConfigureAwait(false);
            if (!ct.IsCancellationRequested)
            {
                var repair = probe.LatinRepair;
                Report(new OcrMeasurement(
                    OcrMeasurement.Result.Ok,
                    repair?.StatsBefore ?? OcrNoiseClassifier.Stats(text.Text),
                    probe.Engine, probe.Fallback, probe.PrimaryError,
                    probe.MeanConfidence, Elapsed(started), Error: null)
                { LatinRepaired = repair?.Repaired });
            }
            return text;
        }
        catch (Exception error) when (!ct.IsCancellationRequested)
        {
            var noText = error is OcrException { Kind: OcrFailure.NoText };
            Report(new OcrMeasurement(
                noText ? OcrMeasurement.Result.Empty : OcrMeasurement.Result.Error,
                null,
                probe.Engine, probe.Fallback, probe.PrimaryError, probe.MeanConfidence,
                Elapsed(started),
                Error: noText ? null : OcrMeasurement.Code(error)));
            throw; // unchanged: empty text is the engine's NoText, errors stay errors
        }
    }

    private long Elapsed(long started) => Math.Max(0, _clock() - started);

    private void Report(OcrMeasurement measurement)
    {
        // A failing observer must never block or break the user's action.
        try { _onMeasured(measurement); }
        catch { }
    }
}
