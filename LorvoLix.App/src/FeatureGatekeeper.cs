/*
 * Stands between a premium action and its run. WithFeatureAsync returns a Pass, and a Pass with
 * Spend set means the caller still owes a free try, which it spends later with Settle or
 * SettleAsync in the background or with CommitAsync before keeping the result. Each decision first
 * follows the signed-in account, so tries and "already said" notices reset when it changes. When
 * the server tier runs ahead of the local plan, or the card has no tries to offer, an entitlement
 * refresh is started; the no-tries case waits for it briefly so a newly bought plan can pass
 * without the card. Prefetch warms the counts at launch.
 */
using LorvoLix.App.UI;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Design;
using LorvoLix.Core.Licensing;
using LorvoLix.Core.Localization;

namespace LorvoLix.App;

/// <summary>
/// Decides, before a premium feature runs, whether it may: an entitled or
/// included feature passes free; otherwise the free tries are read and the lock
/// card is presented with the state that <see cref="FeatureGate.Decide"/> names.
/// </summary>
internal sealed class FeatureGatekeeper
{
    /// <summary>
    /// Asked again after each await, because a refresh can change the answer partway through a
    /// decision.
    /// </summary>
    private readonly Func<PremiumFeature, bool> _isEntitled;
    private readonly FeatureTrialsClient _trials;
    private readonly Action<string, TimeSpan> _flash;
    private readonly Func<PremiumFeature, LockCardState, LockCard.Choice> _present;
    private readonly Action<PremiumFeature> _openPlans;
    private readonly Func<string>? _account;
    // The entitlement refresh after a plan change, awaitable.
    private readonly Func<Task>? _refreshEntitlement;
    private readonly Action<bool>? _busy;

    /// <summary>
    /// Remembers what the member has already been told about dictation cleanup, and FollowAccount
    /// clears it on an account switch.
    /// </summary>
    private bool _saidCleanupRefused;
    /// <summary>
    /// Holds the remaining count last announced, and null means nothing has been announced yet for
    /// this account.
    /// </summary>
    private int? _saidCleanupRemaining;

    public FeatureGatekeeper(
        Func<PremiumFeature, bool> isEntitled,
        FeatureTrialsClient trials,
        Action<string, TimeSpan> flash,
        Func<PremiumFeature, LockCardState, LockCard.Choice> present,
        Action<PremiumFeature> openPlans,
        Func<string>? account = null,
        Func<Task>? refreshEntitlement = null,
        Action<bool>? busy = null)
    {
        _isEntitled = isEntitled;
        _trials = trials;
        _flash = flash;
        _present = present;
        _openPlans = openPlans;
        _account = account;
        _refreshEntitlement = refreshEntitlement;
        _busy = busy;
    }

    /// <summary>
    /// The free-try counts, always for the signed-in account.
    /// </summary>
    public FeatureTrialCounts Counts
    {
        get
        {
            FollowAccount();
            return _trials.Counts;
        }
    }

    /// <summary>
    /// Re-reads the signed-in user so a different account never inherits another's
    /// tries. Called before every decision; cheap when the account is unchanged.
    /// </summary>
    private void FollowAccount()
    {
        // Returns early when there is no account source, or when UseAccount returns false.
        if (_account is null || !_trials.Counts.UseAccount(_account()))
            return;
        // The new account's own "said" state starts clean.
        _saidCleanupRefused = false;
        _saidCleanupRemaining = null;
    }

    /// <summary>
    /// One approach before a gated action: lets it pass when entitled or included,
    /// otherwise reads the free tries, decides the lock card's state through
    /// <see cref="FeatureGate.Decide"/> and presents it. Returns the pass to use,
    /// or <c>null</c> when the action must not run.
    /// </summary>
    public async Task<Pass> WithFeatureAsync(PremiumFeature feature)
    {
        FollowAccount();
        // An entitled feature, or one whose counts mark it as included, passes with nothing to
        // spend. Missing counts are treated as not included.
        if (_isEntitled(feature) || (Counts[feature]?.Included ?? false))
            return Pass.Free;

        // "Busy" is shown only when reading the tries takes longer than BusyDelay.
        FeatureTrial? trial = null;
        bool? supports;
        using (new BusyNotice(_busy, BusyDelay))
        {
            // Support is a nullable answer. Only true leads to reading the tries, so false or
            // unknown leaves the trial null for Decide.
            supports = await _trials.SupportsTrialsAsync();
            if (supports == true)
            {
                // A failed fetch is logged and the trial stays null, so Decide still runs without
                // try information instead of the action failing.
                try { trial = (await _trials.FetchAsync()).GetValueOrDefault(feature); }
                catch (TrialsException failure)
                {
                    Diagnostics.Log($"[plans] the free tries could not be read: {failure.Kind}");
                }
            }
        }

        // Entitlement is read afresh here rather than reused, because it may have changed during
        // the awaited calls above.
        var state = FeatureGate.Decide(feature, _isEntitled(feature), supports, trial);
        // The local plan looks behind when the fetched try says the feature is included, or when
        // the server tier is ahead of the client's plan.
        bool tierLags = trial?.Included == true || FeatureGate.TokenLagsPlan(Counts.ServerTier, _isEntitled);
        // A null state means no card is needed. The action passes, after a refresh is started if
        // the plan looks behind.
        if (state is null)
        {
            if (tierLags) RefreshEntitlement();
            return Pass.Free;
        }

        // With no tries to offer, a plan change may not have reached this client
        // yet: refresh the entitlement and wait for it, within RefreshWait, before
        // presenting the card.
        if (state is LockCardState.NoTrialsState)
        {
            var refreshing = RefreshEntitlement();
            if (refreshing is not null)
            {
                // Entitlement is checked again whether or not the wait timed out. If it is still
                // missing, the card is presented while the refresh keeps running.
                await WaitAsync(refreshing, RefreshWait).ConfigureAwait(true);
                if (_isEntitled(feature))
                    return Pass.Free;
            }
        }
        else if (tierLags)
        {
            // In this case the refresh is not awaited, and the card is shown at once.
            RefreshEntitlement();
        }

        // Try now on a card that offers a try gives a Pass naming the feature when its try is
        // spent up front, so the caller owes that try; otherwise the pass is free. Any other
        // outcome returns null, and the action does not run.
        return Present(feature, state!)
            ? FeatureGate.SpendsTryUpFront(feature) ? new Pass(feature) : Pass.Free
            : null;
    }

    /// <summary>
    /// Starts the entitlement refresh; a refresh that cannot start is logged and
    /// yields <c>null</c>.
    /// </summary>
    private Task? RefreshEntitlement()
    {
        // Both a missing delegate and a start that throws yield null, which WithFeatureAsync
        // treats as nothing to wait for.
        try { return _refreshEntitlement?.Invoke(); }
        catch (Exception failure)
        {
            Diagnostics.Log("[plans] the plan-change refresh could not start: " + failure.Message);
            return null;
        }
    }

    /// <summary>
    /// True when <paramref name="task"/> finishes within <paramref name="atMost"/>.
    /// False leaves it running.
    /// </summary>
    public static async Task<bool> WaitAsync(Task task, TimeSpan atMost)
    {
        // A task that has already finished returns true without starting a timer.
        if (task.IsCompleted) return true;
        using var timeout = new System.Threading.CancellationTokenSource();
        var timeoutTask = Task.Delay(atMost, timeout.Token);
        var winner = await Task.WhenAny(task, timeoutTask).ConfigureAwait(true);
        // Cancelling stops the delay's timer when the task wins the race. With a wait of 3
        // seconds, a refresh that ends at 1.2 seconds returns true, and one still running at 3
        // seconds returns false.
        timeout.Cancel();
        return ReferenceEquals(winner, task);
    }

    /// <summary>
    /// How long the gate waits for the entitlement refresh before presenting the card.
    /// </summary>
    public static readonly TimeSpan RefreshWait = TimeSpan.FromSeconds(3);

    /// <summary>
    /// The delay before the busy notice appears; a faster answer never shows it.
    /// </summary>
    public static readonly TimeSpan BusyDelay = TimeSpan.FromSeconds(0.3);

    /// <summary>The gate's outcome: <see cref="Spend"/> names the feature whose
    /// free try is still to be spent, or is <c>null</c> when nothing is owed.</summary>
    public sealed record Pass(PremiumFeature? Spend)
    {
        /// <summary>
        /// Free is a shared instance with Spend set to null, and SettleAsync and CommitAsync do
        /// nothing for it.
        /// </summary>
        public static readonly Pass Free = new(Spend: null);
    }

    /// <summary>Shows the busy state after a delay, and clears it on dispose only
    /// when it was shown.</summary>
    private sealed class BusyNotice : IDisposable
    {
        private readonly Action<bool>? _busy;
        private readonly object _lock = new();
        private readonly CancellationTokenSource _cancel = new();
        /// <summary>
        /// Both flags are read and written only under _lock, so a delayed Show racing Dispose
        /// either shows and is then cleared, or never shows.
        /// </summary>
        private bool _done, _shown;

        public BusyNotice(Action<bool>? busy, TimeSpan delay)
        {
            _busy = busy;
            if (busy is null) return;
            // The continuation lands on the current context when there is one;
            // otherwise on the threadpool.
            var scheduler = SynchronizationContext.Current is null
                ? TaskScheduler.Default
                : TaskScheduler.FromCurrentSynchronizationContext();
            // The token and OnlyOnRanToCompletion together mean a cancelled delay never runs Show.
            // With a delay of 0.3 seconds, an answer that arrives in 0.1 seconds disposes first,
            // and nothing is shown.
            _ = Task.Delay(delay, _cancel.Token).ContinueWith(
                static (_, self) => ((BusyNotice)self!).Show(),
                this, _cancel.Token,
                TaskContinuationOptions.OnlyOnRanToCompletion, scheduler);
        }

        private void Show()
        {
            // The _done check covers a Show that was already queued on the scheduler when Dispose
            // ran.
            lock (_lock) { if (_done) return; _shown = true; _busy!(true); }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_done) return;
                _done = true;
                _cancel.Cancel(); // a fast answer never announced anything
                // Off is sent only after on, so the busy callback always receives matched pairs.
                if (_shown) _busy!(false);
            }
        }
    }

    /// <summary>Spends the pass's deferred free try in the background.</summary>
    public void Settle(Pass pass) => _ = SettleAsync(pass);

    public async Task SettleAsync(Pass pass)
    {
        // A pass with nothing owed returns at once.
        if (pass.Spend is not { } feature) return;
        try
        {
            // The continuation only logs, so it does not need the UI context.
            await _trials.UseAsync(feature).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is PlanRequiredException
                                        or TrialsException or OperationCanceledException)
        {
            // A lost settle is logged, not surfaced.
            Diagnostics.Log($"[plans] the free try for {feature} was not spent after success: {failure.Message}");
        }
    }

    /// <summary>Spends the pass's deferred free try.</summary>
    /// <returns>false when the try could not be spent — the caller then discards
    /// the result.</returns>
    public async Task<bool> CommitAsync(Pass pass)
    {
        // A free pass commits as true, so callers can commit every pass without checking Spend
        // first.
        if (pass.Spend is not { } feature) return true;
        // Unlike SettleAsync, a refusal presents a lock card built from the server's refusal, and
        // a network failure flashes a message. In both cases false tells the caller to drop the
        // result.
        try { await _trials.UseAsync(feature); return true; }
        catch (PlanRequiredException refusal)
        {
            // The last try was taken meanwhile, or the account changed.
            Present(feature, LockCardState.From(refusal.Refusal));
            return false;
        }
        catch (TrialsException failure)
        {
            Diagnostics.Log($"[plans] a free try could not be spent: {failure.Kind}");
            _flash(Loc.L("Couldn't reach the server to use a free try. Check the internet and try again."),
                TimeSpan.FromSeconds(3.5));
            return false;
        }
    }

    /// <summary>Presents the lock card for a refusal received elsewhere.</summary>
    public void ShowRefusal(PlanRequired refusal, PremiumFeature feature) =>
        Present(refusal.Feature ?? feature, LockCardState.From(refusal));

    /// <summary>
    /// At launch — warm the tries off the UI thread, so the first gated feature's
    /// lock card already knows them.
    /// </summary>
    public void Prefetch()
    {
        // All network work is skipped when every trial feature is already entitled.
        FollowAccount();
        if (FeatureTrials.Features.All(_isEntitled)) return;
        // The follow-up runs back on the context this was called from, when there is one.
        var context = SynchronizationContext.Current;
        // The context is captured before Task.Run, because the body runs on the thread pool, where
        // no context is set.
        _ = Task.Run(async () =>
        {
            try
            {
                bool? supports = await _trials.SupportsTrialsAsync().ConfigureAwait(false);
                // When the server lacks trials or its support is unknown, the method returns
                // without reconciling.
                if (supports != true) return;
                await _trials.FetchAsync().ConfigureAwait(false);
            }
            catch (TrialsException)
            {
                // No tries to warm; a launch never throws at the member.
                return;
            }
            // With no captured context, reconciliation runs on the pool thread itself.
            if (context is null) ReconcileIfLagging();
            else context.Post(static self => ((FeatureGatekeeper)self!).ReconcileIfLagging(), this);
        });
    }

    /// <summary>Refreshes the entitlement when the server's tier is ahead of this
    /// client's plan.</summary>
    private void ReconcileIfLagging()
    {
        if (FeatureGate.TokenLagsPlan(Counts.ServerTier, _isEntitled))
            RefreshEntitlement();
    }

    /// <summary>
    /// Whether the feature may still mention the member's free tries: only when it
    /// is not entitled, the server supports tries, and the feature is not included.
    /// </summary>
    public bool MentionsTries(PremiumFeature feature)
    {
        // Reading Counts follows the account first. The method returns false when the feature is
        // entitled or support is false or unknown. Otherwise a missing entry counts as not
        // included, so it returns true.
        if (!_isEntitled(feature) && Counts.SupportsTrials == true)
        {
            return Counts[feature]?.Included != true;
        }

        return false;
    }

    /// <summary>
    /// The background dictation cleanup skips its request once its tries are
    /// plainly used up.
    /// </summary>
    public bool SkipsDictationCleanup =>
        !_isEntitled(PremiumFeature.DictationCleanup)
        && Counts.IsUsedUp(PremiumFeature.DictationCleanup);

    /// <summary>The cleanup was refused: the member is told once.</summary>
    public void DictationCleanupRefused()
    {
        // This flag is reset by FollowAccount, so a newly signed-in account is told once as well.
        if (_saidCleanupRefused) return;
        _saidCleanupRefused = true;
        _flash(Loc.L("Dictation cleanup is part of the Plus plan. Dictation itself keeps working."),
            TimeSpan.FromSeconds(4.5));
    }

    /// <summary>
    /// After a dictation cleanup ran on a free try, says how many tries remain —
    /// once per change in the count.
    /// </summary>
    public async Task DictationCleanupRanAsync()
    {
        if (_isEntitled(PremiumFeature.DictationCleanup)) return;
        // Only a known entry that is not included goes on; a missing entry or an included one
        // returns here.
        if (Counts[PremiumFeature.DictationCleanup]?.Included != false) return;
        // Fetch the tries when their cap is not known yet, so there is a count to show.
        if (!Counts.KnowsCap(PremiumFeature.DictationCleanup))
        {
            try { await _trials.FetchAsync(); }
            catch (TrialsException cause)
            {
                Diagnostics.Log($"[plans] the cleanup's free tries could not be read: {cause.Kind}");
                return;
            }
        }
        // Checked again after the await, because the fetch may still leave the cap unknown, or
        // entitlement may have arrived in the meantime.
        if (_isEntitled(PremiumFeature.DictationCleanup) || !Counts.KnowsCap(PremiumFeature.DictationCleanup)) return;
        var after = Counts[PremiumFeature.DictationCleanup];
        // Used at zero or below means no try has been taken yet, so there is nothing to report.
        if (after is null || after.Included || after.Used <= 0) return;
        int? seen = _saidCleanupRemaining;
        // A first notice with Remaining at 2 stores 2. A later call still at 2 stays silent, and a
        // call at 1 flashes again.
        if (seen == after.Remaining) return; // nothing changed since the last notice
        _saidCleanupRemaining = after.Remaining;
        _flash(LockCardCopy.DictationCleanupTries(after.Remaining, after.Cap), TimeSpan.FromSeconds(4.5));
    }

    /// <summary>Presents the lock card. Try now passes only when the state offers a
    /// try; Upgrade opens the plans and leaves the feature alone, as does Cancel.</summary>
    private bool Present(PremiumFeature feature, LockCardState state)
    {
        // Any choice other than TryNow or Upgrade, such as Cancel, falls to the default case.
        switch (_present(feature, state))
        {
            case LockCard.Choice.TryNow:
                // Try now on a card that offers no try still refuses the action.
                return state.CanTry;
            case LockCard.Choice.Upgrade:
                _openPlans(feature);
                return false;
            default:
                return false;
        }
    }
}
