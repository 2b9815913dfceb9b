/*
 * Lets one LorvoLix run per Windows user session. The first launch holds a named mutex and, once
 * started, listens on a named pipe only this user can open. A later launch finds the mutex taken,
 * sends its one argument (a document path, a sign-in callback, or nothing) down the pipe and
 * exits; the first launch hands that text to its listener. Release closes both, so the user's next
 * launch becomes the first one.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace LorvoLix.App.Platform;

/// <summary>The single-instance lock and the channel a second launch forwards through.</summary>
internal static class SingleInstanceGuard
{
    /// <summary>How long a second launch waits for the first to be listening.</summary>
    private static readonly TimeSpan NudgeTimeout = TimeSpan.FromSeconds(5);

    /// <summary>Longer than any path or callback URL a launch carries.</summary>
    private const int MaxPayloadBytes = 64 * 1024;

    private static Mutex? _mutex;
    private static CancellationTokenSource? _listening;

    /// <summary>Per session and user, so two users on one PC each get their own instance.</summary>
    private static string Name { get; } = "LorvoLix.Instance." + Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes(System.Diagnostics.Process.GetCurrentProcess().SessionId + "|"
            + Environment.UserDomainName + "\\" + Environment.UserName)))[..16];

    /// <summary>The lock's name in this session, the one UpdateApplier waits on while this instance quits.</summary>
    private const string MutexName = @"Local\LorvoLix.SingleInstance";

    /// <summary>True when this is the first launch, which from now on holds the lock.</summary>
    public static bool TryAcquire()
    {
        var mutex = new Mutex(false, MutexName, out var createdNew);
        if (!createdNew)
        {
            mutex.Dispose();
            return false;
        }
        _mutex = mutex;
        return true;
    }

    /// <summary>
    /// Sends <paramref name="payload"/> to the first launch; null sends an empty message, which
    /// asks it only to come forward. A first launch that never answers is logged and left.
    /// </summary>
    public static void NudgeExistingInstance(string? payload)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            pipe.Connect((int)NudgeTimeout.TotalMilliseconds);
            var bytes = Encoding.UTF8.GetBytes(payload ?? string.Empty);
            pipe.Write(bytes, 0, Math.Min(bytes.Length, MaxPayloadBytes));
            pipe.Flush();
        }
        catch (Exception error)
        {
            Diagnostics.Log("[instance] could not reach the running LorvoLix: " + error.Message);
        }
    }

    /// <summary>
    /// Hands every later launch's message to <paramref name="onPayload"/>, on a background thread,
    /// until <see cref="Release"/>.
    /// </summary>
    public static void ListenForDuplicateLaunches(Action<string> onPayload)
    {
        if (_mutex is null || _listening is not null) return;
        var listening = new CancellationTokenSource();
        _listening = listening;
        _ = Task.Run(() => ListenAsync(onPayload, listening.Token));
    }

    /// <summary>Gives the lock and the channel up.</summary>
    public static void Release()
    {
        _listening?.Cancel();
        _listening = null;
        _mutex?.Dispose();
        _mutex = null;
    }

    private static async Task ListenAsync(Action<string> onPayload, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(Name, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
                using var received = new MemoryStream();
                var buffer = new byte[4096];
                int read;
                while (received.Length < MaxPayloadBytes
                    && (read = await pipe.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                    received.Write(buffer, 0, read);
                onPayload(Encoding.UTF8.GetString(received.GetBuffer(), 0, (int)received.Length));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception error)
            {
                Diagnostics.Log("[instance] a second launch's message was lost: " + error.Message);
                // A pipe that cannot be made at all would fail again at once.
                await Task.Delay(TimeSpan.FromSeconds(1), CancellationToken.None).ConfigureAwait(false);
            }
        }
    }
}
