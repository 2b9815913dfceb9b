/*
 * Wraps a primary and a local recognizer behind one interface. The primary is tried first, and an
 * empty result or any exception other than a cancellation sends the same capture to the local
 * recognizer. A cloud primary is skipped when connectivity reports offline and the license grants
 * OfflineFirst. Fallbacks are recorded on the read probe, and every failure except NoText is also
 * passed to the onFallback callback.
 */
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Licensing;
using LorvoLix.Core.Models;
using LorvoLix.Core.Telemetry;

namespace LorvoLix.Core.Ocr.Cloud;

/// <summary>
/// Runs the primary recognizer, and on any failure or empty result falls back to the local
/// one — unless the primary is a cloud provider, the machine is offline and the license
/// grants offline-first, in which case it goes straight to the local one.
/// </summary>
public sealed class FallbackTextRecognizer : ITextRecognizer
{
    private readonly ITextRecognizer _primary;
    private readonly ITextRecognizer _local;
    private readonly ILicense _license;
    private readonly IConnectivity _connectivity;
    private readonly Action<Exception>? _onFallback;

    public string EngineName => $"{_primary.EngineName} → {_local.EngineName}";

    public FallbackTextRecognizer(
        ITextRecognizer primary,
        ITextRecognizer local,
        ILicense license,
        IConnectivity? connectivity = null,
        Action<Exception>? onFallback = null)
    {
        _primary = primary;
        _local = local;
        _license = license;
        // Connectivity defaults to AlwaysOnlineConnectivity when none is given.
        _connectivity = connectivity ?? new AlwaysOnlineConnectivity();
        _onFallback = onFallback;
    }

    public async Task<RecognizedText> RecognizeAsync(
        CaptureResult capture, CancellationToken ct = default)
    {
        // Checked on every call, so going online or offline takes effect on the next recognition.
        if (SkipPrimary)
        {
            return await _local.RecognizeAsync(capture, ct).ConfigureAwait(false);
        }
        try
        {
            var text = await _primary.RecognizeAsync(capture, ct).ConfigureAwait(false);
            if (!text.IsEmpty)
            {
                return text;
            }
            // An empty primary result is probed with a null exception, and onFallback is not
            // called for it.
            OcrReadProbe.Current?.FellBack(OcrFallbackToken.Local, null);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // A "no text" result is not an outage, and is not worth announcing.
            if ((ex as OcrException)?.Kind != OcrFailure.NoText)
            {
                _onFallback?.Invoke(ex);
            }
            OcrReadProbe.Current?.FellBack(OcrFallbackToken.Local, ex);
        }
        // Failures of the local recognizer are not caught here and reach the caller.
        return await _local.RecognizeAsync(capture, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Don't even try primary-first. Only applies to a cloud provider; a local primary
    /// always gets the first attempt regardless of connectivity.
    /// </summary>
    private bool SkipPrimary =>
        _primary is ICloudTextRecognizer &&
        !_connectivity.IsOnline &&
        _license.IsEntitled(PremiumFeature.OfflineFirst);
}
