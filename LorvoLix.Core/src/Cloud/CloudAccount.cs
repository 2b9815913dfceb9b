/*
 * Holds one desktop user's cloud account in a shared CloudAccountState cell and keeps the licence,
 * licence-owner and trial keys in the secret store in line with whoever is signed in. Every
 * sign-in path (password, sign-up, adopted session, Google code) follows the same order. First the
 * session changes. Then SyncSnapshot drops another user's licence and copies the session into
 * State. Then TryActivateAsync trades the access token for a licence, and RefreshBalanceAsync
 * reads credits and the subscription. An activation answer is stored only while its token's
 * subject is still the signed-in user, and server rejections arrive through the session's
 * SessionRejected event and leave as SessionExpired.
 */
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Licensing;
using LorvoLix.Core.Telemetry;

namespace LorvoLix.Core.Cloud;

public sealed class CloudAccount
{
    private readonly CloudActivationClient _activation;
    private readonly CloudBalanceClient _balanceClient;
    private readonly SubscriptionClient _subscriptionClient;
    private readonly ISecretStore _secrets;
    /// <summary>
    /// Never null after construction: the constructor puts a no-op in its place, so every call site
    /// invokes it without a check.
    /// </summary>
    private readonly Action _onEntitlementChanged;
    private readonly Action<string>? _log;
    /// <summary>
    /// Optional, like _licenseVerifier below; ReportAnswered reports nothing unless both are
    /// present.
    /// </summary>
    private readonly PricingTelemetry? _pricing;
    private readonly ILicenseVerifier? _licenseVerifier;

    // The backend's standing trial offer, captured from the newest trial offer refresh.
    public TrialOffer LastTrialOffer { get; private set; } = TrialOffer.Default;

    /// <summary>
    /// Only session and secrets are required; each client left null is replaced by a new default
    /// instance.
    /// </summary>
    public CloudAccount(CloudSessionService session, ISecretStore secrets,
                        CloudAccountState? state = null, CloudActivationClient? activation = null,
                        CloudBalanceClient? balanceClient = null, SubscriptionClient? subscriptionClient = null,
                        Action? onEntitlementChanged = null, Action<string>? log = null,
                        PricingTelemetry? pricing = null, ILicenseVerifier? licenseVerifier = null)
    {
        Session = session;
        State = state ?? new CloudAccountState(signedIn: false);
        // The refresh pump observes this session, so a rejection becomes visible state here, once, wherever it came from.
        Session.SessionRejected += OnSessionRejected;
        _secrets = secrets;
        InstallIdentity = new InstallIdentity(secrets);
        // InstallIdentity is assigned first and read through a lambda, so the default client gets
        // the id at call time, not at construction.
        _activation = activation
            ?? new CloudActivationClient(installId: () => InstallIdentity.Id);
        _balanceClient = balanceClient ?? new CloudBalanceClient();
        _subscriptionClient = subscriptionClient ?? new SubscriptionClient();
        _onEntitlementChanged = onEntitlementChanged ?? (() => { });
        _log = log;
        _pricing = pricing;
        _licenseVerifier = licenseVerifier;
        // Runs last because it reads Session.IsSignedIn and writes State, both assigned above.
        LoadStoredTrial();
    }

    public CloudSessionService Session { get; }
    public InstallIdentity InstallIdentity { get; }
    public CloudAccountState State { get; }

    public event Action? SessionExpired;

    // Built on the first Google request only.
    private GoogleSignInState? _googleSignIn;
    /// <summary>
    /// Built from the same secret store; EnsureInitialized without a lock may run the factory more
    /// than once under a race but publishes only one instance.
    /// </summary>
    public GoogleSignInState GoogleSignIn => LazyInitializer.EnsureInitialized(ref _googleSignIn, () => new GoogleSignInState(_secrets));

    // Startup read: the session answers with whatever sign-in it already knows; a signed-in user is then activated
    // and the balance refreshed.
    public async Task LoadInitialSnapshotAsync(CancellationToken ct = default)
    {
        SyncSnapshot();
        if (!State.IsSignedIn) return;
        // The trigger is only passed on to the pricing telemetry calls in ActivateAsync.
        await TryActivateAsync(ActivationTrigger.Background, ct).ConfigureAwait(false);
        await RefreshBalanceAsync(ct).ConfigureAwait(false);
    }

    public async Task LoadInitialSnapshotAndTrialOfferAsync(CancellationToken ct = default)
    {
        await LoadInitialSnapshotAsync(ct).ConfigureAwait(false);
        // Runs after the snapshot whether or not anyone is signed in, and unlike activation its
        // failures propagate to the caller.
        await RefreshTrialOfferAsync(ct).ConfigureAwait(false);
    }

    public async Task SignInAsync(string email, string password, CancellationToken ct = default)
    {
        // If the session's sign-in throws, nothing below runs, so State, the licence and the
        // balance are left as they were.
        await Session.SignInAsync(email, password, ct).ConfigureAwait(false);
        SyncSnapshot();
        await TryActivateAsync(ActivationTrigger.SignIn, ct).ConfigureAwait(false);
        await RefreshBalanceAsync(ct).ConfigureAwait(false);
    }

    public async Task<bool> SignUpAsync(string email, string password, CancellationToken ct = default)
    {
        // When the session returns false, only the snapshot is synced; activation and balance are
        // skipped and the caller receives the false.
        var active = await Session.SignUpAsync(email, password, ct).ConfigureAwait(false);
        SyncSnapshot();
        if (active)
        {
            await TryActivateAsync(ActivationTrigger.SignIn, ct).ConfigureAwait(false);
            await RefreshBalanceAsync(ct).ConfigureAwait(false);
        }
        return active;
    }

    public async Task AdoptAsync(SupabaseSession session, CancellationToken ct = default)
    {
        // Adopt is synchronous; the adopted session then takes the same snapshot, activation and
        // balance path as a password sign-in.
        Session.Adopt(session);
        SyncSnapshot();
        await TryActivateAsync(ActivationTrigger.SignIn, ct).ConfigureAwait(false);
        await RefreshBalanceAsync(ct).ConfigureAwait(false);
    }

    public async Task CompleteGoogleSignInAsync(string code, string verifier, CancellationToken ct = default)
    {
        // A failed code exchange throws before any state changes.
        await Session.ExchangeGoogleCodeAsync(code, verifier, ct).ConfigureAwait(false);
        SyncSnapshot();
        await TryActivateAsync(ActivationTrigger.SignIn, ct).ConfigureAwait(false);
        await RefreshBalanceAsync(ct).ConfigureAwait(false);
    }

    public async Task SignOutAsync(CancellationToken ct = default)
    {
        // Runs first; if it throws, the stored licence, owner and trial end are left in place.
        await Session.SignOutAsync(ct).ConfigureAwait(false);
        // The licence is tied to the account that activated it and the trial belongs to that user —
        // neither survives the account, or a shared PC would hand one user's entitlement to the next.
        _secrets.Set(null, "LorvoLixPro.LicenseToken");
        _secrets.Set(null, "LorvoLixPro.LicenseOwner");
        _secrets.Set(null, "LorvoLix.TrialEndsAt");
        // LorvoLix.TrialUsedHere is not written here, so that flag outlives the sign-out.
        State.SetSession(false, null);
        State.SetTrialEndsAt(null);
        State.SetTrialRefusal(null);
        // Raised last, so listeners see the cleared state.
        _onEntitlementChanged();
    }

    // Trade the saved sign-in for a licence. Throws for the caller to surface. A NO_ACTIVE_SUBSCRIPTION verdict carries the answer.
    // The cached licence is deliberately NOT cleared on failure: the offline grace window still applies in the meantime.
    public async Task ActivateAsync(ActivationTrigger trigger, CancellationToken ct = default)
    {
        string accessToken;
        CloudActivationClient.Activation result;
        // The token fetch and the activation call share one try, so a token failure is counted
        // too; when ct is cancelled the filter skips the handler and the exception passes on
        // uncounted.
        try
        {
            accessToken = await Session.ValidAccessTokenAsync(ct).ConfigureAwait(false);
            result = await _activation.ActivateAsync(accessToken, ct).ConfigureAwait(false);
        }
        catch (Exception error) when (!ct.IsCancellationRequested)
        {
            // Every attempt is counted, including network failure.
            _pricing?.ActivationFailed(error, trigger);
            // A no-subscription verdict is still an answer: its trial refusal and server date are recorded
            // before the exception is passed on.
            if (IsNoSubscriptionVerdict(error))
            {
                // The cast cannot fail: IsNoSubscriptionVerdict matches only ActivationException.
                var verdict = (ActivationException)error;
                if (verdict.TrialRefusal is { } refusal) State.SetTrialRefusal(refusal);
                // Passes resetting: false, where a stored licence below passes true.
                if (verdict.ServerDate is { } verdictNow) RecordServerTime(verdictNow, resetting: false);
                State.SetActivationAnswered(true);
            }
            // Rethrows with the stack intact; TryActivateAsync catches it and forgets the stored
            // licence.
            throw;
        }
        // Trial end and server time are applied only when the licence was stored, but the plan,
        // the answered flag, telemetry and the entitlement callback still run for an answer that
        // was not.
        if (StoreLicence(result.Token, accessToken))
        {
            ApplyTrial(result.TrialEndsAt);
            if (result.ServerDate is { } now) RecordServerTime(now, resetting: true);
        }
        State.SetPlan(result.Plan);
        State.SetActivationAnswered(false);
        ReportAnswered(result, trigger);
        _onEntitlementChanged();
    }

    // Reports an answered activation as succeeded only when its token verifies and its licence id is not refused.
    private void ReportAnswered(CloudActivationClient.Activation result, ActivationTrigger trigger)
    {
        // Without both telemetry and a verifier, no outcome is reported.
        if (_pricing == null || _licenseVerifier == null) return;
        bool genuine;
        try
        {
            var token = _licenseVerifier.Verify(result.Token);
            // A null token, a refused licence id or an exception from Verify all count as a
            // rejected token.
            genuine = token != null && !LicenseIdPolicy.IsRefused(token.LicenseId);
        }
        catch (Exception)
        {
            genuine = false;
        }
        if (genuine) _pricing.ActivationSucceeded(result.Plan, trigger);
        else _pricing.ActivationTokenRejected(trigger);
    }

    // The balance the account panel shows, followed by a refresh of the subscription details.
    public async Task RefreshBalanceAsync(CancellationToken ct = default)
    {
        var stamp = State.BeginBalanceUpdate(); // this read's claim on the cell; only a newer one may be overwritten
        if (!Session.IsSignedIn)
        {
            // Going signed out makes a VISIBLE, timestamped change to the cell, so it holds the slot —
            // otherwise this read, sent mid-refresh, would repaint the balance of the account just left.
            State.SetBalance(CreditBalanceState.SignedOut, stamp);
            return;
        }
        string accessToken;
        try { accessToken = await Session.ValidAccessTokenAsync(ct).ConfigureAwait(false); }
        catch (Exception error)
        {
            // A session the SERVER has ended must not keep a stale balance on screen. Holds the slot, like any visible change.
            if (IsSessionRejected(error)) { State.SetBalance(CreditBalanceState.SignedOut, stamp); return; }
            _log?.Invoke($"Balance refresh skipped — no token: {error.Message}");
            return; //                                                  transient: keep showing the last balance
        }
        try
        {
            // A failed balance call is only logged and falls through, so the subscription refresh
            // still runs with the same token.
            var value = await _balanceClient.BalanceAsync(accessToken, ct).ConfigureAwait(false);
            State.SetBalance(CreditBalanceState.OfCredits(value), stamp);
        }
        catch (Exception error) { _log?.Invoke($"Balance refresh failed: {error.Message}"); }
        await RefreshSubscriptionAsync(accessToken, ct).ConfigureAwait(false);
    }

    // Optimistic credit debit after Cloud spend.
    public void UpdateBalance(decimal credits) => State.SetBalance(CreditBalanceState.OfCredits(credits), null);

    // Best-effort, called only from RefreshBalanceAsync with a token already in hand. A failure keeps the last value.
    private async Task RefreshSubscriptionAsync(string accessToken, CancellationToken ct)
    {
        try
        {
            // A null subscription sets both allotment and plan to null, overwriting the plan
            // ActivateAsync set.
            var subscription = await _subscriptionClient.SubscriptionAsync(accessToken, ct).ConfigureAwait(false);
            State.SetMonthlyAllotment(subscription?.MonthlyAllotment);
            State.SetPlan(subscription?.Plan);
        }
        catch (Exception error) { _log?.Invoke($"Subscription refresh failed: {error.Message}"); }
    }

    // Whether the AUTH SERVER has ended this session — not a network failure, which leaves the saved session intact
    public static bool IsSessionRejected(Exception error) => error is SupabaseAuthException
        { Kind: AuthFailure.Unauthorized or AuthFailure.SessionRevoked };

    // Activate as part of signing in. Quiet on its own terms: a failure must not undo a sign-in that already succeeded.
    private async Task TryActivateAsync(ActivationTrigger trigger, CancellationToken ct)
    {
        try { await ActivateAsync(trigger, ct).ConfigureAwait(false); }
        catch (Exception error)
        {
            // Every failure is logged; only the no-subscription verdict also removes the stored
            // licence.
            _log?.Invoke($"Automatic activation skipped: {error.Message}");
            // The server checked and found no subscription, so the stored licence no longer stands.
            if (IsNoSubscriptionVerdict(error)) ForgetLicence("the server says this account has no active subscription");
        }
    }

    // No network call: drops another account's licence and copies the session into the state cell.
    private void SyncSnapshot()
    {
        // Runs before SetSession, so another user's licence is gone before State announces the new
        // session.
        ForgetAnotherAccountsLicence();
        State.SetSession(Session.IsSignedIn, Session.CurrentEmail);
    }

    // The one refusal with no grace: a subscription that has ended gets nothing, grace included.
    public static bool IsNoSubscriptionVerdict(Exception error) =>
        error is ActivationException { Kind: ActivationFailure.Rejected, ServerCode: "no_active_subscription" };

    /// <summary>
    /// Returns false without writing when nobody is signed in or the token's subject differs. For
    /// example, subject "a" while "b" is signed in is not stored. If SubjectOf yields null, the
    /// current user id is used instead and the check passes.
    /// </summary>
    private bool StoreLicence(string licence, string accessToken)
    {
        // A sign-out can win the race against an in-flight activation; a client that was never SIGNED IN must not attach one
        var current = Session.CurrentUserId;
        // The licence must match the account of the ACCESS TOKEN that asked for it.
        var forAccount = SupabaseSession.SubjectOf(accessToken) ?? current;
        if (current is null || !string.Equals(forAccount, current, StringComparison.Ordinal))
        {
            _log?.Invoke("An activation answered for an account that is no longer signed in; its licence was not stored.");
            return false;
        }
        // Licence and owner are written together so ForgetAnotherAccountsLicence can later compare
        // the owner with the signed-in user.
        _secrets.Set(licence, "LorvoLixPro.LicenseToken");
        _secrets.Set(current, "LorvoLixPro.LicenseOwner");
        return true;
    }

    /// <summary>
    /// A null end writes null over the stored end but leaves TrialUsedHere alone; nowhere in this
    /// class is that flag set back.
    /// </summary>
    private void ApplyTrial(DateTimeOffset? trialEndsAt)
    {
        State.SetTrialRefusal(null); // a session that answered is no longer waiting on a refusal
        if (trialEndsAt is { } ends)
        {
            // LoadStoredTrial reads this key back through FreeTrial.ParseEndsAt.
            _secrets.Set(FreeTrial.FormatEndsAt(ends), "LorvoLix.TrialEndsAt");
            _secrets.Set("1", "LorvoLix.TrialUsedHere");
            State.SetTrialUsedHere(true);
        }
        else
        {
            _secrets.Set(null, "LorvoLix.TrialEndsAt");
        }
        State.SetTrialEndsAt(trialEndsAt);
    }

    private void RecordServerTime(DateTimeOffset serverNow, bool resetting)
    {
        // A failure here is logged, not thrown, so the activation still completes.
        try { LicenseStorage.RecordServerTime(_secrets, serverNow, resetting); }
        catch (Exception error) { _log?.Invoke($"Could not record the server's time: {error.Message}"); }
    }

    private void LoadStoredTrial()
    {
        // An exception stops at the failing read, so any later trial value keeps what State held
        // before.
        try
        {
            // A trial end with nobody signed in and no licence behind it is a leftover from the account that was here before.
            if (!Session.IsSignedIn && string.IsNullOrEmpty(_secrets.Get("LorvoLixPro.LicenseToken")))
                _secrets.Set(null, "LorvoLix.TrialEndsAt");
            State.SetTrialEndsAt(FreeTrial.ParseEndsAt(_secrets.Get("LorvoLix.TrialEndsAt")));
            State.SetTrialUsedHere(!string.IsNullOrEmpty(_secrets.Get("LorvoLix.TrialUsedHere")));
        }
        catch (Exception error) { _log?.Invoke($"Could not read the stored trial: {error.Message}"); }
    }

    // Keeps the whole offer, not just the single CloudAccountState.TrialOffered flag.
    public async Task RefreshTrialOfferAsync(CancellationToken ct = default)
    {
        // Not wrapped in a try: a failure propagates, and LastTrialOffer and TrialOffered keep
        // their previous values.
        var offer = await _subscriptionClient.TrialOfferAsync(ct).ConfigureAwait(false);
        if (offer is null) return;                 // never degrade a known offer
        LastTrialOffer = offer;
        State.SetTrialOffered(offer.Enabled);
    }

    private void ForgetAnotherAccountsLicence()
    {
        var current = Session.CurrentUserId;
        // Does nothing when no user id is known or no licence is stored.
        if (current is not { Length: > 0 } userId) return;
        if (string.IsNullOrEmpty(_secrets.Get("LorvoLixPro.LicenseToken"))) return;

        var owner = _secrets.Get("LorvoLixPro.LicenseOwner");
        // An ownerless licence is claimed by the current user. For example, empty owner and user
        // "u1" means the owner becomes "u1" and the licence stays.
        if (string.IsNullOrEmpty(owner)) { _secrets.Set(userId, "LorvoLixPro.LicenseOwner"); return; }
        if (!string.Equals(owner, userId, StringComparison.Ordinal))
        {
            // The stored trial end belonged to the other account as well.
            _secrets.Set(null, "LorvoLix.TrialEndsAt");
            State.SetTrialEndsAt(null);
            // Called after the trial end is nulled; a licence was present, so ForgetLicence raises
            // the entitlement change.
            ForgetLicence("it was activated for a different account");
        }
    }

    private void ForgetLicence(string reason)
    {
        // Read before the keys are nulled, so the log and callback fire only when a licence was
        // actually removed; the owner key is nulled either way.
        var hadLicence = !string.IsNullOrEmpty(_secrets.Get("LorvoLixPro.LicenseToken"));
        _secrets.Set(null, "LorvoLixPro.LicenseToken");
        _secrets.Set(null, "LorvoLixPro.LicenseOwner");
        if (!hadLicence) return;
        _log?.Invoke($"Removed the stored licence: {reason}.");
        _onEntitlementChanged();
    }

    // The auth server rejected the saved sign-in during a refresh. Written to the state cell like
    // every other refresh result, so there is exactly one place the account turns signed-out.
    private void OnSessionRejected()
    {
        _log?.Invoke("The auth server refused the saved sign-in; this PC is signed out until the user signs in again.");
        // Copies the session's current values rather than assuming signed out, and SessionExpired
        // fires only if the session now reports signed out.
        State.SetSession(Session.IsSignedIn, Session.CurrentEmail);
        if (!Session.IsSignedIn) SessionExpired?.Invoke();
    }
}
