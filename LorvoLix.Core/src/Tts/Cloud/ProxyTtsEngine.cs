/*
 * Plans a read through the proxy and then streams it piece by piece. Planning reads the tier once
 * and totals the characters of every run. It reports that total before any request goes out, then
 * splits the runs into pieces with a voice chosen per script. Each piece carries an opener that
 * only sends its request when the player invokes it. Opening reports the charge and balance from
 * the response and hands back a chunk sequence that takes ownership of the response.
 */
using LorvoLix.Core.Audio.Streaming;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Models;

namespace LorvoLix.Core.Tts.Cloud;

/// <summary>
/// Reads through the Lorvolix proxy. Everything downstream of planning is the same
/// pipeline as the other cloud engines: stream chunks, play them as they come.
/// </summary>
public sealed class ProxyTtsEngine(
	ProxyTtsClient client,
	Func<ProxyTtsTier> tierProvider,
	Func<int, ISpeechOutput> outputFactory,
	Action<decimal>? onBalance = null,
	Action<int, ProxyTtsTier>? onBeforeSpend = null,
	// Which voice id to use for a segment. Injectable so tests can pin voices
	// without going through the full voice provider machinery.
	Func<ProxyTtsTier, TextScript, string>? voiceProvider = null,
	Action<string>? log = null) : StreamingCloudEngine(outputFactory, log, autoTick: true)
{

	/// <summary>PCM rate the Lorvolix proxy returns for the standard tier.</summary>
	public const int StandardSampleRate = 24000;

	/// <summary>PCM rate for the other tiers; 44.1 kHz.</summary>
	public const int PremiumSampleRate = 44100;
	private readonly ProxyTtsClient _client = client;
	private readonly Func<ProxyTtsTier> _tierProvider = tierProvider;
	private readonly Action<decimal>? _onBalance = onBalance;
	// Called once we know exactly what a pass will cost, before the first streaming request
	// goes out.
	private readonly Action<int, ProxyTtsTier>? _onBeforeSpend = onBeforeSpend;
	// Script is threaded through so the catalog can pick a voice id for that script.
	// Tests override this via voiceProvider; the default asks the catalog.
	private readonly Func<ProxyTtsTier, TextScript, string> _voiceProvider = voiceProvider ?? ((tier, script) => PremiumVoiceCatalog.VoiceIdFor(chosen: null, tier, script));

	protected override CloudStreamPlan PlanRead(IReadOnlyList<SpeechRun> runs, float rate)
	{
		// The tier is read once, so every piece and the sample rate below use the same tier even
		// if the provider's answer changes mid-read.
		var tier = _tierProvider();

		// Report the whole pass's cost up front rather than metering word-by-word.
		var characters = runs.Sum(static r => r.Text.Length);
		_onBeforeSpend?.Invoke(characters, tier);

		// The streaming segment setting is fetched once per plan. The voice lambda closes over
		// this pass's tier, and no request is sent until a piece's opener runs.
		var pieces = ProxyStreamPlan.ForRead(runs, tier, script => _voiceProvider(tier, script), _client.StreamingSegmentsForNextRead())
			.Select(piece => new CloudStreamPiece(
				piece.Words,
				piece.CharacterCount,
				piece.SourceStart,
				ct => OpenAsync(piece, tier, ct)))
			.ToList();

		// Standard plays at 24000 Hz and every other tier at 44100 Hz, which matches the sample
		// rate constants above.
		return new CloudStreamPlan(pieces, ProxyStartBuffer.AtNormalSpeed(tier, null), tier is ProxyTtsTier.Standard ? StandardSampleRate : PremiumSampleRate);
	}


	/// <summary>
	/// Sends one piece's segments and returns its audio as a lazy chunk sequence plus an optional
	/// start-buffer override.
	/// </summary>
	private async Task<CloudPieceAudio> OpenAsync(ProxyStreamPiece piece, ProxyTtsTier tier, CancellationToken ct)
	{
		var body = await _client.SynthesizeStreamAsync(piece.Segments, tier, ct).ConfigureAwait(false);

		// Until the chunk sequence is returned, this method owns the body, so any failure here
		// disposes it before rethrowing.
		try
		{
			if (body.Charged is { } charged)
				Log?.Invoke($"[cloud-tts] charged {charged} credits for {piece.CharacterCount} units (streamed)");

			if (body.Balance is { } balance)
				_onBalance?.Invoke(balance);

			// The best tier's start buffer depends on which model served the request.
			var startBuffer = tier is ProxyTtsTier.Best
				? ProxyStartBuffer.ForPremiumModel(body.Model)
				: (double?)null;

			// The start buffer stays null for tiers other than Best.
			return new CloudPieceAudio(Chunks(body, ct), startBuffer);
		}
		catch
		{
			body.Dispose();

			throw;
		}
	}

	/// <summary>
	/// Yields chunks until the body ends, disposing the stream once enumeration is over.
	/// </summary>
	private static async IAsyncEnumerable<byte[]> Chunks(ProxyTtsStream stream, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
	{
		// The using block releases the stream when enumeration finishes, is broken off, or throws.
		using (stream)
		{
			await foreach (var chunk in stream.ReadChunksAsync(ct).ConfigureAwait(false))
				yield return chunk;
		}
	}
}
