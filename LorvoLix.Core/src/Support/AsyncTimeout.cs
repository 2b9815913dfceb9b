/*
 * Runs an async operation under a time limit by handing it a token that is linked to the caller's
 * and set to cancel after the timeout. When the operation ends in an OperationCanceledException,
 * it is turned into a TimeoutException only if the linked token fired and the caller's did not, so
 * a caller's own cancellation stays a cancellation. The seconds overload only converts its
 * argument and forwards.
 */
namespace LorvoLix.Core.Support;

/// <summary>
/// Cancel-after-delay wrapper shared by the cloud HTTP calls, which each otherwise repeated the same
/// linked-CancellationTokenSource + CancelAfter + catch-OperationCanceledException-then-throw-TimeoutException
/// block per call. The operation is handed the *linked* token (it must observe it to actually cancel): a timeout
/// reads as a <see cref="TimeoutException"/>, while an external cancellation stays an
/// <see cref="OperationCanceledException"/>.
/// </summary>
public static class AsyncTimeout
{
    public static async Task<T> WithTimeout<T>(
        Func<CancellationToken, Task<T>> operation, TimeSpan timeout, CancellationToken ct = default)
    {
        // Disposing the linked source on exit also stops its pending timer.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);
        try
        {
            return await operation(timeoutCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            // The seconds are rounded with no decimals, so 29.6 seconds reads as 30 and 0.4
            // seconds reads as 0.
            throw new TimeoutException($"The operation timed out after {timeout.TotalSeconds:0} seconds.");
        }
    }

    public static Task<T> WithTimeout<T>(
        Func<CancellationToken, Task<T>> operation, double seconds, CancellationToken ct = default)
        => WithTimeout(operation, TimeSpan.FromSeconds(seconds), ct);
}
