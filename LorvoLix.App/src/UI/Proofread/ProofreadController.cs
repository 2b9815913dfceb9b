/*
 * Runs one proofread of a selected text from start to finish. It refuses empty or over-ceiling
 * text and may ask before sending a long one. It then walks the text in parts through the injected
 * proofread delegate while a progress card or status line is up, and ends with a review card or a
 * flash message. A generation counter, shared by ProofreadAsync, Dismiss and ReplaceAsync, is
 * captured by every later callback, finally block and await continuation, which act only while it
 * is unchanged. The single card window field holds the progress card or the review card, and
 * Dismiss closes whichever is there.
 */
using LorvoLix.App.Platform;
using LorvoLix.Core.Ai;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Proofread;

namespace LorvoLix.App.UI.Proofread;

/// <summary>
/// This owns the card's lifetime: starting a proofread run across the selected
/// text, showing its progress and its result, and dismissing. A text over the
/// ceiling is refused before anything is shown or sent.
///
/// The guard in front of the passes is this controller's: it checks the
/// length, asks once when the text is long, runs the document walk, and only
/// then decides what to show. The card itself knows none of that.
/// </summary>
internal sealed class ProofreadController
{
    /// <summary>
    /// Called once per part by ProofreadRun with that part's text, the run id every part shares,
    /// and the walk's token.
    /// </summary>
    private readonly Func<string, Guid, CancellationToken, Task<ProofreadClient.Result>> _proofread;
    /// <summary>
    /// Invoked once per run to get the word predicate handed to the walk, so a dictionary change
    /// applies from the next run on.
    /// </summary>
    private readonly Func<Func<string, bool>?> _dictionary;
    private readonly Func<SelectionReplacer.Target, string, Task<SelectionReplacer.Outcome>> _replace;
    private readonly Action<string> _speak;
    private readonly Action<string> _copy;
    private readonly Action<string> _flash;
    private readonly Action<string?> _status;
    private readonly Action<decimal> _onBalance;
    /// <summary>
    /// Returns true to send a long text; when it is null a long text is sent without asking.
    /// </summary>
    private readonly Func<ProofreadCost, bool>? _askLong;
    private readonly Func<(decimal? Monthly, decimal? Bonus)>? _credit;
    /// <summary>
    /// The window currently up, holding either the progress card or the review card; null when
    /// nothing is shown.
    /// </summary>
    private ProofreadCardWindow? _card;
    /// <summary>
    /// The run token, cancelled by Dismiss; it is separate from the per-run Stop token created
    /// below.
    /// </summary>
    private CancellationTokenSource? _run;
    /// <summary>
    /// Bumped by Dismiss and at the start of each run; code that resumes later compares its
    /// captured copy and does nothing on a mismatch.
    /// </summary>
    private int _generation;
    /// <summary>
    /// True while a replace is awaited, so a second Replace click does nothing; Dismiss clears it
    /// too, which covers a replace whose card was dismissed mid-await.
    /// </summary>
    private bool _replacing;

    public ProofreadController(
        Func<string, Guid, CancellationToken, Task<ProofreadClient.Result>> proofread,
        Func<Func<string, bool>?> dictionary,
        Func<SelectionReplacer.Target, string, Task<SelectionReplacer.Outcome>> replace,
        Action<string> speak, Action<string> copy, Action<string> flash, Action<string?> status,
        /// <summary>Called with the credit left whenever a server reply reports one. Without it the
        /// banner notices a drained balance only when the player next opens Settings.</summary>
        Action<decimal> onBalance,
        /// <summary>
        /// The warning in front of a document this length. Null — a test — sends on, which is
        /// what an audit that asks only about the ceiling wants.
        /// </summary>
        Func<ProofreadCost, bool>? askLong = null,
        /// <summary>What the player has left, for that warning to quote. Null is "do not know yet".</summary>
        Func<(decimal? Monthly, decimal? Bonus)>? credit = null)
    {
        _askLong = askLong;
        _credit = credit;
        _proofread = proofread;
        _dictionary = dictionary;
        _replace = replace;
        _speak = speak;
        _copy = copy;
        _flash = flash;
        _status = status;
        _onBalance = onBalance;
    }

    /// <summary>Raised after the card has appeared, for the reading pane's hover-collapse.</summary>
    public event Action? Shown;

    /// <summary>
    /// Raised when a plan refuses the run before anything came back, so the player is taken to Settings and sees the balance, what a run is sent with, and why.
    /// </summary>
    public event Action<PlanRequired>? PlanRequired;

    internal ProofreadCard? Card => _card?.Card;

    /// <summary>True when the move belongs to this card.</summary>
    internal bool IsCardWindow(nint hwnd) =>
        hwnd != IntPtr.Zero && _card is { } c && new System.Windows.Interop.WindowInteropHelper(c.Window).Handle == hwnd;
    internal ProofreadProgressCard? Progress => _card?.Progress;

    /// <summary>
    /// copyOnly builds the review card with Replace turned off; replaceLocally, when given, is
    /// tried instead of the selection replacer.
    /// </summary>
    public async Task ProofreadAsync(string selection, SelectionReplacer.Target? target = null, Func<string, bool>? replaceLocally = null,
        bool copyOnly = false)
    {
        if (string.IsNullOrWhiteSpace(selection))
        {
            _flash(Loc.L("Nothing selected. Select text with the mouse first."));
            return;
        }

        // The ceiling is checked before any card, question or request, so a refused text costs
        // nothing and shows only the flash.
        if (ProofreadCost.IsTooLong(selection))
        {
            Diagnostics.Log($"[proofread] a text of {ProofreadCost.Units(selection)} characters was refused: over the ceiling");
            _flash(ProofreadCost.TooLongMessage);
            return;
        }

        // The Experience's canned result, so proofreading something the tour read aloud shows that result.
        var canned = Core.Tour.TourSamples.CannedProofread(selection) != null;

        // Canned tour samples skip the long-text question, and a null askLong sends without
        // asking.
        if (!canned && ProofreadCost.IsLong(selection) && _askLong is not null)
        {
            // With no credit delegate both amounts are null, which the warning receives as not yet
            // known.
            var (monthly, bonus) = _credit?.Invoke() ?? (null, null);
            if (!_askLong(ProofreadCost.For(selection, monthly, bonus)))
            {
                Diagnostics.Log($"[proofread] a long text ({selection.Length} characters) was not sent: the user said no");
                return;
            }
        }

        // Dismiss closes any earlier card, cancels its run and bumps the counter; the ++ then
        // gives this run its own number. For example, an old run holding 3 sees 4 after Dismiss
        // and this run takes 5, so the old run's finally and continuation see 3 != 5 and touch
        // nothing.
        Dismiss();
        var generation = ++_generation;
        // The local keeps this run's token, while the field lets a later Dismiss cancel it.
        var run = _run = new CancellationTokenSource();

        // What the player sees while the passes run - a live part count, and the way out.
        // Stop cancels the same connection the Esc key on the card does, so a walk still out
        // when the player walks away is sent nothing more, and whatever came back is kept.
        using var stop = new CancellationTokenSource();
        // Stays null for a canned run, so the walk gets no progress callback.
        Action<int, int>? progress = null;
        var showsProgress = !canned;
        if (showsProgress)
        {
            var progressCard = new ProofreadProgressCard();
            // Stop cancels only the stop token, while Dismiss cancels the run token; the outcome's
            // Stopped flag below is how a stop is told apart.
            progressCard.StopRequested += () =>
            {
                Diagnostics.Log("[proofread] stopped: the parts still out are cancelled, no more are sent");
                stop.Cancel();
            };
            _card = new ProofreadCardWindow(progressCard);
            _card.Show();

            // Captured here while still on the UI thread, because the progress callback is invoked
            // from the threads the parts run on.
            var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            // The pass reports from the thread it ran the piece on. Hopping to the UI thread asynchronously keeps the
            // network work from waiting on the card, and the generation check drops a number that arrives after this
            // card has been dismissed.
            progress = (done, total) => dispatcher.BeginInvoke(() =>
            {
                if (generation == _generation) progressCard.Report(done, total);
            });
        }
        else
        {
            // A canned run shows a status line instead of the card; the finally clears it by
            // passing null.
            _status(Loc.L("Proofreading…"));
        }

        ProofreadRun.Outcome outcome;
        try
        {
            // ONE id for the whole walk. Every part below sends this same id, so their counts add up under one name on the
            // server's daily report. A fresh id per part would scatter one document's checks into ten separate groups, each too
            // small to matter, and the administrator would read the opposite of the truth: that nothing has been proofread.
            var trialRun = ProofreadRun.NewTrialRun();
            // ConfigureAwait(true) resumes on the UI thread, which the card and field changes
            // after the await require.
            outcome = await ProofreadRun.RunAsync(
                selection,
                (piece, ct) => _proofread(piece, trialRun, ct),
                _dictionary(), run.Token, stop.Token, progress).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // A cancelled run ends with no message; the finally still runs first.
            return;
        }
        finally
        {
            // Only the current run may close the card or clear the status: Dismiss already closed
            // a superseded run's card, and a newer run's card must stay.
            if (generation == _generation)
            {
                if (showsProgress)
                {
                    _card?.Close();
                    _card = null;
                }
                else
                {
                    _status(null);
                }
            }
        }

        // A run superseded during the walk shows nothing, not even its balance.
        if (generation != _generation) return;
        // The balance is passed on whether or not any review came back.
        if (outcome.Balance is { } balance) _onBalance(balance);
        // A plan refusal goes to the event only when no review came back and a handler is
        // attached; otherwise it falls through to the error flash below.
        if (outcome.Review is null && outcome.FirstError is { Kind: AiFailure.PlanRequired, Refusal: { } refusal }
            && PlanRequired is { } planRequired) { planRequired(refusal); return; }
        // A partial review is still shown, followed by a flash naming why it is partial; a stop
        // takes precedence over a part's error.
        if (outcome.Review is { } review)
        {
            Show(review, target, replaceLocally, copyOnly);
            if (outcome.Stopped) _flash(Loc.L("Proofreading stopped. The rest of the text was not checked."));
            else if (outcome.FirstError is { } partError)
                _flash(Loc.L("Part of the text was not checked: {0}", ProofreadClient.Message(partError)));
        }
        else if (outcome.Stopped)
        {
            _flash(Loc.L("Proofreading stopped."));
        }
        else
        {
            // With no review, no stop and no recorded error, it falls back to an AiException of
            // kind Rejected so the player still gets a message.
            _flash(ProofreadClient.Message(outcome.FirstError ?? new AiException(AiFailure.Rejected)));
        }
    }

    /// <summary>
    /// Can be called with nothing shown; bumping the counter still voids any pending progress
    /// report, finally block or replace continuation.
    /// </summary>
    public void Dismiss()
    {
        _generation++;
        _run?.Cancel();
        _run = null;
        _card?.Close();
        _card = null;
        _replacing = false;
    }

    private void Show(ProofreadReview review, SelectionReplacer.Target? target, Func<string, bool>? replaceLocally, bool copyOnly)
    {
        // The second argument turns Replace off for a copy-only run.
        var card = new ProofreadCard(review, !copyOnly);
        card.ReplaceRequested += text =>
        {
            if (replaceLocally is not null)
            {
                // A false result leaves the card open and puts the text on the clipboard instead.
                if (replaceLocally(text))
                {
                    Dismiss();
                    _flash(Loc.L("Text replaced."));
                }
                else
                {
                    _copy(text);
                    _flash(Loc.L("Could not replace here. The text was copied instead."));
                }
                return;
            }
            // Not awaited; ReplaceAsync reports every outcome itself.
            _ = ReplaceAsync(text, target);
        };
        card.CopyRequested += text =>
        {
            _copy(text);
            _flash(Loc.L("Copied."));
        };
        card.SpeakRequested += _speak;
        // Closing the card goes through Dismiss, so it also bumps the counter and cancels the run
        // field.
        card.CloseRequested += Dismiss;

        _card = new ProofreadCardWindow(card);
        _card.Show();
        card.Announce();

        Shown?.Invoke();
        Diagnostics.Log($"[proofread] card: {review.Changes.Count} change(s), {review.Warnings.Count} warning(s)");
    }

    internal async Task ReplaceAsync(string text, SelectionReplacer.Target? target)
    {
        // A click while a replace is still pending is ignored.
        if (_replacing) return;

        // The text was copied back at capture, so even with no target the result is never lost.
        if (target is null)
        {
            _copy(text);
            _flash(Loc.L("Could not replace here. The text was copied instead."));
            return;
        }

        _replacing = true;
        var generation = _generation;
        var outcome = await _replace(target, text).ConfigureAwait(true);
        // If the card was dismissed during the await, the outcome is dropped; Dismiss has already
        // cleared the flag.
        if (generation != _generation) return;
        _replacing = false;

        switch (outcome)
        {
            case SelectionReplacer.Outcome.Pasted:
                Dismiss();
                _flash(Loc.L("Text replaced."));
                break;

            case SelectionReplacer.Outcome.NothingSelected:
                _flash(Loc.L("The text is no longer selected, so nothing was replaced. Select it again, then press Replace."));
                break;

            case SelectionReplacer.Outcome.SelectionChanged:
                // Replace can still lead to a paste into the new selection. Never move focus or selection
                // to prove the old text; keep the result in the clipboard instead.
                _copy(text);
                _flash(Loc.L("The selection changed, so nothing was replaced. The text was copied instead."));
                break;

            // Any other outcome keeps the card open and copies the text.
            default:
                _copy(text);
                _flash(Loc.L("Could not replace here. The text was copied instead."));
                break;
        }
    }

}
