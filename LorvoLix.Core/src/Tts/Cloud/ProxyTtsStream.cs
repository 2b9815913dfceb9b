/*
 * Wraps one proxy response. Charge, balance and model are read from its headers at construction,
 * and the body is wrapped with an idle timeout. The body can be read whole or as copied chunks.
 * The wrapper owns the request, the response and the body, and disposal releases all three.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using LorvoLix.Core.Cloud;

namespace LorvoLix.Core.Tts.Cloud;

public sealed class ProxyTtsStream : IDisposable, IAsyncDisposable
{
	/// <summary>Size of each read from the audio body.</summary>
	private const int ChunkSize = 16 * 1024;

	private readonly HttpRequestMessage _request;
	private readonly HttpResponseMessage _response;
	private readonly ProxyAudioBodyStream _body;

	internal ProxyTtsStream(
		HttpRequestMessage request,
		HttpResponseMessage response,
		Stream body,
		TimeSpan idleTimeout)
	{
		_request = request;
		_response = response;
		// Every read, whether whole or chunked, goes through this wrapper, so the idle timeout and
		// byte count apply to all of them.
		_body = new ProxyAudioBodyStream(body, idleTimeout);
		// Headers are read once here, so these properties never change afterwards.
		Charged = ProxyTtsClient.ReadDecimalHeader(response, "x-credits-charged");
		Balance = ProxyTtsClient.ReadBalance(response);
		Model = ProxyTtsClient.ReadModel(response);
	}

	public decimal? Charged { get; }

	public decimal? Balance { get; }

	/// <summary>
	/// Which model actually served this request, or null when the response did not say.
	/// </summary>
	public string? Model { get; }

	public Stream Body => _body;

	/// <summary>Audio bytes received so far, before any re-chunking on our side.</summary>
	public long BytesReceived => _body.BytesReceived;

	public async Task<byte[]> ReadToEndAsync(CancellationToken ct = default)
	{
		using var all = new MemoryStream();

		await _body.CopyToAsync(all, ChunkSize, ct).ConfigureAwait(false);

		return all.ToArray();
	}

	public void Dispose()
	{
		// The order is body, then response, then request.
		_body.Dispose();
		_response.Dispose();
		_request.Dispose();
	}

	public ValueTask DisposeAsync()
	{
		// No asynchronous release is done; the synchronous path is reused.
		Dispose();

		return ValueTask.CompletedTask;
	}

	/// <summary>
	/// Reads the body in chunks of up to ChunkSize bytes. The token flows in through
	/// [EnumeratorCancellation], so WithCancellation(ct) on the caller's side cancels the reads.
	/// </summary>
	public async IAsyncEnumerable<byte[]> ReadChunksAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
	{
		var buffer = new byte[ChunkSize];

		while (true)
		{
			// A zero-byte read marks the end of the body.
			var read = await _body.ReadAsync(buffer, ct).ConfigureAwait(false);

			if (read == 0)
				yield break;

			// The buffer is reused on every loop, so each chunk is copied. A read of 3000 bytes
			// yields a fresh 3000-byte array.
			yield return buffer.AsSpan(0, read).ToArray();
		}
	}
}
