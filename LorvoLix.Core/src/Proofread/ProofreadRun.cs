/*
 * Splits the text into pieces and sends only those marked NeedsProofreading through the caller's
 * delegate, with at most six in flight. Each answer or failure is stored in an array slot matching
 * its piece. After every task has ended it rethrows if ct was cancelled. Otherwise it builds an
 * Outcome from the lowest balance, the first error in piece order and whether anything was
 * stopped. Its review is joined from ProofreadGuard.Review over every piece, with unanswered
 * pieces keeping their own text.
 */
using LorvoLix.Core.Ai;

namespace LorvoLix.Core.Proofread;

/// <summary>
/// Runs the proofread over a whole text: splits it, sends the pieces that need it
/// in parallel, and stitches the answers back with one review between them.
/// </summary>
public static class ProofreadRun
{
    /// <summary>
    /// Pieces asked at once.
    /// </summary>
    public const int MaxConcurrentRequests = 6;

    /// <summary>A run's identifier, minted where the run starts.</summary>
    public static Guid NewTrialRun() => Guid.NewGuid();

    /// <summary>
    /// Proofreads each piece that has something to fix, in parallel and capped at
    /// <see cref="MaxConcurrentRequests"/>, and stitches the answers back with one
    /// review between them.
    ///
    /// <paramref name="proofread"/> is the model's answer for one piece, and
    /// <paramref name="isKnownWord"/> is the "did you mean" lookup; both are the
    /// caller's own, passed in so the fan-out can be tested on its own.
    ///
    /// <paramref name="stop"/> is the user's own button, and it is kept apart from
    /// <paramref name="ct"/> because the two are not the same promise. Cancelling
    /// <paramref name="ct"/> discards the run: there is nothing to paste, and the
    /// catch says why, so it throws. Cancelling <paramref name="stop"/> keeps it:
    /// what has come back by then is a finished proofread of part of the text, and
    /// the pieces still being asked are abandoned as if they had not asked.
    /// </summary>
    public static async Task<Outcome> RunAsync(string text,
        Func<string, CancellationToken, Task<ProofreadClient.Result?>> proofread,
        Func<string, bool> isKnownWord, CancellationToken ct,
        CancellationToken stop = default, Action<int, int>? progress = null)
    {
        // Piece order is kept throughout: answers and errors are indexed like pieces, and the
        // review is joined in that order whatever order the answers arrive in.
        var pieces = ProofreadChunker.Split(text, 600);
        // Each task writes only its own index, so the parallel writes need no lock. A null slot
        // means the piece was not sent, was stopped or failed.
        var answers = new ProofreadClient.Result?[pieces.Count];
        var errors = new AiException?[pieces.Count];

        // Only the pieces with something to fix are sent.
        var toSend = Enumerable.Range(0, pieces.Count).Where(i => pieces[i].NeedsProofreading).ToList();
        // Pieces that went out, for the counter.
        var finished = 0;
        // Pieces cancelled before they were sent. Told apart from the ones that fail,
        // because asking the user about their own stop is absurd.
        var skipped = 0;
        // The total counts only the pieces to send, so pieces that need no proofreading never
        // appear in the progress.
        progress?.Invoke(0, toSend.Count);

        // One source, tied to both: an abandoned run stops the pieces in flight.
        using var requests = CancellationTokenSource.CreateLinkedTokenSource(ct, stop);
        // A task holds a slot from its WaitAsync until its finally releases it.
        using var slots = new SemaphoreSlim(MaxConcurrentRequests);

        // WhenAll waits for every piece. If one rethrows cancellation from ct, the await throws
        // only after all have ended, and it then resumes on the caller's context.
        await Task.WhenAll(toSend.Select(async index =>
        {
            // The wait sits outside the try, so a wait cancelled by ct throws without releasing a
            // slot it never took. The stop token does not end the wait, which is why stop is
            // checked once the slot is held.
            await slots.WaitAsync(ct).ConfigureAwait(false);
            // This flag lets the finally count progress only for pieces that actually went out,
            // never for skipped ones.
            var sent = false;
            try
            {
                // A piece that has not started when the run is asked to stop is not
                // asked at all; the gate is checked once a slot is ours.
                if (stop.IsCancellationRequested)
                {
                    Interlocked.Increment(ref skipped);
                    return;
                }
                sent = true;
                // The linked token lets stop cut off a request already in flight, and that
                // exception lands in the stop filter. Example: with ten pieces and six in flight,
                // pressing stop cuts the six and skips the four still waiting. skipped then
                // reaches ten and progress reports six.
                answers[index] = await proofread(pieces[index].Text, requests.Token).ConfigureAwait(false);
            }
            // The user abandoned the run. Nothing is shown for it.
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            // The user stopped the run: a piece cut short is not a request that failed.
            catch (Exception) when (stop.IsCancellationRequested) { Interlocked.Increment(ref skipped); }
            catch (AiException ex) { errors[index] = ex; }
            catch (Exception ex)
            {
                // Any other failure is wrapped as ServerError with its message, so errors only
                // ever holds AiException values.
                errors[index] = new AiException(AiFailure.ServerError, ex.Message, inner: ex);
            }
            finally
            {
                // Release runs on every path once the slot is held, including a skip or a rethrow,
                // so a waiting piece always gets its turn.
                slots.Release();
                // A piece that failed counted as done too: the bar is how much went
                // out, not how much came back.
                if (sent) progress?.Invoke(Interlocked.Increment(ref finished), toSend.Count);
            }
        })).ConfigureAwait(true);

        // A run the user abandoned must not hand back a proofread to put up.
        ct.ThrowIfCancellationRequested();

        // This is true only if some piece was skipped or cut off. A stop pressed after every piece
        // returned leaves it false.
        var stopped = skipped > 0;
        // The first error in piece order is reported, not the first to happen. Any others are
        // dropped.
        var error = errors.FirstOrDefault(e => e is not null);
        var balances = answers.Where(a => a is not null).Select(a => a!.Balance);
        // Reports the lowest balance among the pieces that answered.
        var balance = balances.Min();

        // No piece came back at all - nothing was sent, or every one failed or was
        // stopped: there is no review to hand back.
        if (answers.All(a => a is null)) return new Outcome(null, balance, error, stopped);

        // A piece the model never answered contributes its own text: better a
        // paragraph that was not proofread than one that disappears.
        var review = ProofreadReview.Joined(pieces.Select(
            (piece, i) => ProofreadGuard.Review(piece.Text, answers[i]?.Corrected ?? piece.Text, isKnownWord)).ToList());
        // A review can come with an error or the stopped flag when some pieces answered and others
        // did not.
        return new Outcome(review, balance, error, stopped);
    }

    /// <param name="FirstError">A piece that failed, for the message above the editor. Null
    /// when every piece came back.</param>
    /// <param name="Stopped">The run was asked to stop. What the others hold is still
    /// a proofread of the text, so it is offered rather than thrown away.</param>
    public sealed record Outcome(ProofreadReview? Review, decimal? Balance, AiException? FirstError,
        bool Stopped = false);
}
