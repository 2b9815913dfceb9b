/*
 * Adds vowel points to the Hebrew parts of a text and leaves every other character as it was.
 * VocalizeAsync checks the ShouldVocalize gate, splits the text with NikudSegmenter, and sends
 * each Hebrew segment to the injected client while appending the others verbatim, in their
 * original order. Settings are read through a delegate on every call, so a changed switch applies
 * to the next read.
 */
using System.Text;
using LorvoLix.Core.Licensing;
using LorvoLix.Core.Models;
using LorvoLix.Core.Settings;

namespace LorvoLix.Core.Nikud;

/// <summary>
/// Switch-configurable vocalization in the speech path. Given any text,
/// returns it with the Hebrew spans — and only those — carrying points, ready for
/// every consumer downstream.
///
/// Design invariants:
///  - Vocalization is additive and opt-in. When it is off, the license lapses, or the
///    text holds no Hebrew, the input comes back unchanged.
///  - Non-Hebrew text passes through byte-for-byte. The segmenter only ever hands
///    Hebrew runs to the model.
///  - A failure inside the model degrades to the unvocalized text rather than failing
///    the read.
/// </summary>
public sealed class NikudService
{
    private readonly INikudClient _client;
    private readonly ILicense _license;
    private readonly Func<AppSettings> _settings;
    private readonly Action<string>? _log;

    public NikudService(
        INikudClient client,
        ILicense license,
        Func<AppSettings> settings,
        Action<string>? log = null)
    {
        _client = client;
        _license = license;
        _settings = settings;
        _log = log;
    }

    /// <summary>
    /// The gate, on its own: the switch is on, the paid feature is entitled, and the
    /// text actually contains Hebrew to act on.
    /// </summary>
    public bool ShouldVocalize(string? text)
        => _settings().NikudEnabled
           && _license.IsEntitled(PremiumFeature.Nikud)
           && TextScripts.ContainsHebrew(text);

    /// <summary>
    /// Returns <paramref name="text"/> with its Hebrew runs carrying points.
    /// </summary>
    public async Task<string> VocalizeAsync(string? text)
    {
        // When the gate is closed the same reference comes back unchanged, so with the switch off
        // a null input returns null.
        if (!ShouldVocalize(text)) return text!;

        try
        {
            var sb = new StringBuilder(text!.Length);
            foreach (var segment in NikudSegmenter.Segments(text))
            {
                // Segments are awaited one at a time, so client calls never overlap and the output
                // keeps the input order.
                sb.Append(segment.IsHebrew
                    ? await _client.VocalizeAsync(segment.Text).ConfigureAwait(false)
                    : segment.Text);
            }
            return sb.ToString();
        }
        catch (Exception ex)
        {
            // Vocalization is an enhancement, never a reason to lose the read.
            _log?.Invoke($"[nikud] vocalization failed, reading unvocalized: {ex.GetType().Name}: {ex.Message}");
            // Any failure discards the partly built output and returns the whole original text, so
            // a failed run never yields half-vocalized text.
            return text!;
        }
    }
}
