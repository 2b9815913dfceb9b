/*
 * Picks the text recognizer for each capture. The local engine is used unless the user chose the
 * cloud engine, the license grants cloud OCR and the factory yields a hosted recognizer; in that
 * case the hosted one is wrapped together with a fallback. Effective reports the same decision for
 * display, and Resolve builds the recognizer it describes, both running the same three checks in
 * the same order. SettingsDrivenTextRecognizer reruns Resolve on every property read and every
 * recognition, reading fresh settings through its provider, so nothing is cached between captures.
 */
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Licensing;
using LorvoLix.Core.Settings;

namespace LorvoLix.Core.Ocr.Cloud;

/// <summary>
/// Decides which recognizer the app uses for the whole active run, in one place:
/// the cloud provider only when the user picked it, holds <see cref="PremiumFeature.CloudOcr"/>
/// and the proxy client could actually be built; otherwise the available local engine. It also
/// builds the recognizer itself when <b>Cloud (premium)</b> is chosen — with the local fallback
/// when that provider fails at runtime — so callers needn't know any of that.
/// </summary>
public static class OcrEngineSelector
{
    /// <summary>
    /// The engine the settings and entitlement would really run, ignoring the per-call failover.
    /// Lets the UI show what's actually in effect rather than echo the raw pick.
    /// </summary>
    public static OcrEngineKind Effective(AppSettings settings, ILicense license, Func<ICloudTextRecognizer?>? makeHosted = null)
    {
        if (settings.OcrEngine != OcrEngineKind.CloudPremium) return OcrEngineKind.OnDevice;
        if (!license.IsEntitled(PremiumFeature.CloudOcr)) return OcrEngineKind.OnDevice;
        // Invoking the factory is the only way to learn whether a hosted recognizer can be built,
        // so this call constructs one just to test it for null and then discards it.
        return makeHosted?.Invoke() is not null ? OcrEngineKind.CloudPremium : OcrEngineKind.OnDevice;
    }

    public static ITextRecognizer Resolve(
        AppSettings settings,
        ILicense license,
        ITextRecognizer local,
        Func<ICloudTextRecognizer?>? makeHosted = null,
        IConnectivity? connectivity = null,
        ITextRecognizer? hostedFallback = null,
        Action<Exception>? onHostedFailure = null)
    {
        if (settings.OcrEngine != OcrEngineKind.CloudPremium) return local;
        if (!license.IsEntitled(PremiumFeature.CloudOcr)) return local;          // tier revoked
        var hosted = makeHosted?.Invoke();
        // The wrapper gets hostedFallback as its fallback when one is supplied, and the local
        // engine otherwise. A null factory, or a factory that returns null, skips wrapping
        // entirely and returns the local engine.
        return hosted is null ? local : new FallbackTextRecognizer(hosted, hostedFallback ?? local, license, connectivity, onHostedFailure);
    }
}

/// <summary>
/// An <see cref="ITextRecognizer"/> that asks <see cref="OcrEngineSelector.Resolve"/> on <b>every</b>
/// recognition, so a change to the settings or the entitlement mid-session is picked up on the
/// very next capture instead of the next launch.
/// </summary>
public sealed class SettingsDrivenTextRecognizer : ITextRecognizer
{
    private readonly ITextRecognizer _local;
    private readonly Func<Settings.AppSettings> _settingsProvider;
    private readonly Licensing.ILicense _license;
    private readonly Func<ICloudTextRecognizer?>? _makeHosted;
    private readonly IConnectivity? _connectivity;
    private readonly ITextRecognizer? _hostedFallback;
    private readonly Action<Exception>? _onHostedFailure;

    public SettingsDrivenTextRecognizer(
        ITextRecognizer local,
        Func<Settings.AppSettings> settingsProvider,
        Licensing.ILicense license,
        Func<ICloudTextRecognizer?>? makeHosted = null,
        IConnectivity? connectivity = null,
        ITextRecognizer? hostedFallback = null,
        Action<Exception>? onHostedFailure = null)
    {
        _local = local;
        _settingsProvider = settingsProvider;
        _license = license;
        _makeHosted = makeHosted;
        _connectivity = connectivity;
        _hostedFallback = hostedFallback;
        _onHostedFailure = onHostedFailure;
    }

    /// <summary>
    /// Delegate, not a stored value: a cached name would go stale as soon as the settings or
    /// the entitlement changed.
    /// </summary>
    public string EngineName => Current().EngineName;

    public Task<Models.RecognizedText> RecognizeAsync(Models.CaptureResult capture, CancellationToken ct = default)
        => Current().RecognizeAsync(capture, ct);

    /// <summary>
    /// Each call builds a new wrapper and, through makeHosted, possibly a new hosted recognizer. If
    /// the settings change between an EngineName read and a RecognizeAsync call, the two can
    /// resolve to different engines.
    /// </summary>
    private ITextRecognizer Current()
        => OcrEngineSelector.Resolve(_settingsProvider(), _license, _local, _makeHosted, _connectivity, _hostedFallback, _onHostedFailure);
}
