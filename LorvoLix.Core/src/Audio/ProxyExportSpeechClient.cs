/*
 * Adapts ProxyTtsClient to the export client interface, packing its MP3 and reported balance into
 * an ExportAudioChunk.
 */
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Tts.Cloud;

namespace LorvoLix.Core.Audio;

/// <summary>
/// The export surface over <c>ProxyTtsClient</c>: a 429 from the proxy is
/// handed up as <see cref="ExportRateLimitedException"/> with the server's
/// retry-after value, so a render can wait it and try again.
/// </summary>
public sealed class ProxyExportSpeechClient : IExportSpeechClient
{
    private readonly ProxyTtsClient _client;

    public ProxyExportSpeechClient(ProxyTtsClient client) => _client = client;

    public async Task<ExportAudioChunk> SynthesizeAsync(
        string text, ProxyTtsTier tier, string? voice, CancellationToken ct)
    {
        try
        {
            var result = await _client.SynthesizeAsync(text, tier, voice, ct).ConfigureAwait(false);
            return new ExportAudioChunk(result.Mp3, result.Balance);
        }
        catch (ProxyException e) when (AudioExportPolicy.StatusOf(e) == 429)
        {
            // Only a 429 is translated, keeping the proxy's retry-after value and the original as
            // the inner exception. Every other failure passes through unchanged.
            throw new ExportRateLimitedException(e.RetryAfter, e);
        }
    }
}
