/*
 * Chains two text recognizers. A read goes to the primary first, and only a primary failure that
 * is neither a requested cancellation nor a no-text answer builds the secondary through the
 * factory and tries again. An empty result from either engine surfaces as the no-text error, and
 * any other secondary failure is replaced by the Hebrew-unavailable error. The optional callback
 * fires only after the secondary returns text.
 */
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Models;

namespace LorvoLix.Core.Ocr;

/// <summary>
/// Wraps a primary recognizer and falls back to a secondary when the primary fails.
/// A primary that finds no text has given an answer, not failed, so it is not
/// retried elsewhere. Used for Hebrew: Windows Media recognition first (fully
/// offline, the user has the language installed as a capability) and the cloud
/// engine when Windows fails. Because it is only selected when Hebrew is the
/// picked language, it never taxes the common case.
/// </summary>
public sealed class CompositeTextRecognizer : ITextRecognizer
{
    private readonly ITextRecognizer _primary;
    /// <summary>
    /// Invoked on each fallback rather than once in the constructor, so a secondary is built only
    /// after the primary has failed; a null return means no secondary can be had.
    /// </summary>
    private readonly Func<ITextRecognizer?> _makeSecondary;
    private readonly string _secondaryName;
    private readonly Action? _onSecondaryUsed;

    public CompositeTextRecognizer(
        ITextRecognizer primary,
        Func<ITextRecognizer?> makeSecondary,
        string secondaryName,
        Action? onSecondaryUsed = null)
    {
        _primary = primary;
        _makeSecondary = makeSecondary;
        _secondaryName = secondaryName;
        _onSecondaryUsed = onSecondaryUsed;
    }

    public string EngineName => _primary.EngineName + ", then " + _secondaryName;

    public async Task<RecognizedText> RecognizeAsync(CaptureResult capture, CancellationToken ct = default)
    {
        Exception? failure = null;
        try
        {
            var result = await _primary.RecognizeAsync(capture, ct).ConfigureAwait(false);
            if (!result.IsEmpty)
                return result;
            // Thrown inside the try so the NoText filter below catches and rethrows it, which
            // keeps an empty primary result away from the fallback.
            throw OcrException.NoText;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;   // the user moved on; do not burn time on the fallback
        }
        catch (OcrException e) when (e.Kind == OcrFailure.NoText)
        {
            throw;   // a real answer, not a failure worth retrying elsewhere
        }
        catch (Exception e)
        {
            // Everything else lands here and goes to the fallback, including an
            // OperationCanceledException raised while ct itself is not cancelled.
            failure = e;
        }

        var secondary = _makeSecondary();
        if (secondary is null)
            throw OcrException.HebrewUnavailableBecause(failure);

        // The trigger used to vanish from diagnostics: a log that only ever
        // shows end results cannot tell us how often the fallback is exercised.
        Telemetry.OcrReadProbe.Current?.FellBack(Telemetry.OcrFallbackToken.Cloud, failure);

        RecognizedText fallback;
        try
        {
            fallback = await secondary.RecognizeAsync(capture, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (OcrException e) when (e.Kind == OcrFailure.NoText)
        {
            throw;
        }
        catch (Exception)
        {
            // Surface the actionable explanation rather than whichever leg failed last.
            throw OcrException.HebrewUnavailable;
        }

        if (fallback.IsEmpty)
            throw OcrException.NoText;
        // Reached only with non-empty secondary text, so the callback counts fallback reads that
        // produced something.
        _onSecondaryUsed?.Invoke();
        return fallback;
    }
}
