/*
 * Reads a proxy response body for ProxyTtsStream. Each read gets the idle timeout on its own, so a
 * body that goes quiet part-way ends the read instead of holding it forever; the bytes that came
 * through are counted. A body that stops, by the timeout or by a broken connection, is reported
 * as ProxyStreamInterruptedException with a Network cause; the caller's own cancellation stays a
 * cancellation.
 */
using LorvoLix.Core.Cloud;

namespace LorvoLix.Core.Tts.Cloud;

/// <summary>
/// A read-only view of a proxy response body with an idle timeout per read and a byte count.
/// </summary>
internal sealed class ProxyAudioBodyStream(Stream inner, TimeSpan idleTimeout) : Stream
{
    private long _received;

    /// <summary>Bytes read from the body so far.</summary>
    public long BytesReceived => Interlocked.Read(ref _received);

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
        idle.CancelAfter(idleTimeout);
        int read;
        try
        {
            read = await inner.ReadAsync(buffer, idle.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (OperationCanceledException error)
        {
            throw new ProxyStreamInterruptedException(new ProxyException(ProxyFailure.Network,
                $"no audio for {idleTimeout.TotalSeconds:0} s", isTimeout: true, innerException: error), BytesReceived);
        }
        catch (Exception error) when (error is IOException or HttpRequestException)
        {
            throw new ProxyStreamInterruptedException(
                new ProxyException(ProxyFailure.Network, error.Message, innerException: error), BytesReceived);
        }
        Interlocked.Add(ref _received, read);
        return read;
    }

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing) inner.Dispose();
        base.Dispose(disposing);
    }
}
