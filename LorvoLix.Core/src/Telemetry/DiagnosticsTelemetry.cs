/*
 * Builds the property dictionaries of the diagnostics events: a read that completed or was
 * cancelled, an OCR statement, a refused hotkey, a missing permission and an unexpected failure in
 * an import or an export. Every value is a token or a bucket, so no text, name or path is carried;
 * an error is named by its exception type alone.
 */
using System.Globalization;
using LorvoLix.Core.Settings;

namespace LorvoLix.Core.Telemetry;

/// <summary>The diagnostics events' payloads, and the tokens they are written in.</summary>
public static class DiagnosticsTelemetry
{
    /// <summary>Boundaries for a duration in milliseconds.</summary>
    public static readonly int[] MillisecondEdges = [1, 250, 500, 1000, 2000, 5000, 10000, 30000];

    /// <summary>A permission the app asks Windows for.</summary>
    public enum Permission
    {
        Microphone,
    }

    /// <summary>What Windows answered for a permission.</summary>
    public enum PermissionStatus
    {
        Granted,
        Denied,
    }

    /// <summary>What a read was asked for, fixed at the request and carried by each of its events.</summary>
    /// <param name="Kind">The read's kind, as the shell names it.</param>
    /// <param name="Engine">The voice engine's token.</param>
    /// <param name="OcrEngine">The OCR setting's token.</param>
    /// <param name="Speed">The speech rate's token.</param>
    public sealed record ReadContext(string Kind, string Engine, string OcrEngine, string Speed)
    {
        public static ReadContext From(string kind, AppSettings settings) => new(
            kind, TelemetryTokens.Engine(settings.TtsEngine), OcrSettingToken(settings.OcrEngine), SpeedToken(settings));
    }

    public static string Token(Permission permission) => permission.ToString().ToLowerInvariant();

    public static string Token(PermissionStatus status) => status == PermissionStatus.Denied ? "denied" : "granted";

    /// <summary>The OCR engine the settings choose.</summary>
    public static string OcrSettingToken(OcrEngineKind engine) => TelemetryTokens.OcrEngine(engine);

    /// <summary>The chosen engine's speech rate, to one decimal: "0.5".</summary>
    public static string SpeedToken(AppSettings settings) =>
        Math.Round(settings.SpeechRateFor(settings.TtsEngine), 1, MidpointRounding.AwayFromZero)
            .ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>
    /// The front app's token for a read, or null: it is recorded only when
    /// <see cref="TelemetrySwitches.FrontmostApp"/> is on, the caller allows it, and the name is a
    /// plain token.
    /// </summary>
    public static string? FrontApp(string? processName, bool allowed)
    {
        if (!TelemetrySwitches.FrontmostApp || !allowed || processName is null) return null;
        var token = processName.Trim().ToLowerInvariant();
        return TelemetryContract.IsPayloadValue(token) ? token : null;
    }

    public static Dictionary<string, string> ReadCompleted(ReadContext context, VoiceRunStats? runs, long? firstAudioMs)
        => Read(context, runs, firstAudioMs);

    public static Dictionary<string, string> ReadCancelled(
        ReadContext context, ReadEndReason reason, VoiceRunStats? runs, long? firstAudioMs)
    {
        var properties = Read(context, runs, firstAudioMs);
        properties["reason"] = Snake(reason.ToString());
        return properties;
    }

    public static Dictionary<string, string> OcrPerformed(OcrMeasurement measurement, string kind)
    {
        var properties = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["kind"] = kind,
            ["outcome"] = Snake(measurement.Outcome.ToString()),
            ["fallback"] = Snake(measurement.Fallback.ToString()),
            ["ms"] = TelemetryBucket.Label((int)Math.Min(int.MaxValue, measurement.Milliseconds), MillisecondEdges),
        };
        if (measurement.Engine is { } engine) properties["engine"] = Snake(engine.ToString());
        if (measurement.PrimaryError is { } primary) properties["primary_error"] = primary;
        if (measurement.Error is { } error) properties["error"] = error;
        if (measurement.Stats is { } stats) properties["chars"] = TelemetryBucket.Characters(stats.Characters);
        // Confidence goes in tenths, so 87.3 reads "80".
        if (measurement.MeanConfidence is { } confidence)
            properties["confidence"] = (Math.Floor(Math.Clamp(confidence, 0, 100) / 10) * 10).ToString("0", CultureInfo.InvariantCulture);
        if (measurement.LatinRepaired is { } repaired) properties["latin_repaired"] = TelemetryBucket.Count(repaired);
        return properties;
    }

    public static Dictionary<string, string> HotkeyRefused(
        HotkeyAction action, Hotkey chord, int osStatus, bool keypad, bool isDuplicate) =>
        new(StringComparer.Ordinal)
        {
            ["action"] = HotkeyTelemetry.ActionToken(action),
            ["chord"] = HotkeyTelemetry.ChordToken(chord),
            ["os_status"] = osStatus.ToString(CultureInfo.InvariantCulture),
            ["keypad"] = TelemetryTokens.Flag(keypad),
            ["duplicate"] = TelemetryTokens.Flag(isDuplicate),
        };

    public static Dictionary<string, string> PermissionMissing(Permission permission, string action, PermissionStatus status) =>
        new(StringComparer.Ordinal)
        {
            ["permission"] = Token(permission),
            ["action"] = action,
            ["status"] = Token(status),
        };

    /// <summary>A document that could not be opened.</summary>
    public static Dictionary<string, string> ImportFailed(Exception error) => Failure("import", error);

    /// <summary>A reading that could not be saved as audio, with the engine that was speaking when given.</summary>
    public static Dictionary<string, string> ExportFailed(Exception error, TtsEngineKind? engine)
    {
        var properties = Failure("export", error);
        if (engine is { } kind) properties["engine"] = TelemetryTokens.Engine(kind);
        return properties;
    }

    private static Dictionary<string, string> Failure(string area, Exception error) =>
        new(StringComparer.Ordinal)
        {
            ["area"] = area,
            ["error"] = error.GetType().Name,
        };

    private static Dictionary<string, string> Read(ReadContext context, VoiceRunStats? runs, long? firstAudioMs)
    {
        var properties = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["kind"] = context.Kind,
            ["engine"] = context.Engine,
            ["ocr_engine"] = context.OcrEngine,
            ["speed"] = context.Speed,
        };
        if (runs is not null)
        {
            properties["runs"] = TelemetryBucket.Count(runs.Runs);
            properties["scripts"] = runs.Scripts;
            properties["voices"] = TelemetryBucket.Count(runs.Voices);
            properties["chars"] = TelemetryBucket.Characters(runs.Characters);
        }
        if (firstAudioMs is { } ms)
            properties["first_audio_ms"] = TelemetryBucket.Label((int)Math.Min(int.MaxValue, ms), MillisecondEdges);
        return properties;
    }

    /// <summary>"CaptureError" becomes "capture_error".</summary>
    private static string Snake(string name)
    {
        var text = new System.Text.StringBuilder(name.Length + 4);
        foreach (var c in name)
        {
            if (char.IsUpper(c) && text.Length > 0) text.Append('_');
            text.Append(char.ToLowerInvariant(c));
        }
        return text.ToString();
    }
}
