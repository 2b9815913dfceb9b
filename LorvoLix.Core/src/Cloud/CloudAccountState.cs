/*
 * Holds the signed-in user's account fields behind one lock and tells registered handlers about
 * each change. Every setter passes its mutation to Commit, which snapshots the fields before and
 * after the mutation. Only when the two Snapshot records differ does it copy the handler list and
 * deliver the new snapshot outside the lock, either directly or posted to the captured context. A
 * balance fetch reserves a stamp with BeginBalanceUpdate and passes it to SetBalance. Signing out
 * advances the accepted stamp, so answers from fetches still outstanding are ignored.
 */
namespace LorvoLix.Core.Cloud;

/// <summary>
/// The signed-in account state shared by the sign-in flow and the UI.
/// Every change is applied under one lock. Observers receive an immutable
/// Snapshot, and only when a change actually altered it. Delivery is posted
/// to the SynchronizationContext captured at construction when there is one.
/// </summary>
public sealed class CloudAccountState
{
    private readonly SynchronizationContext? _context;
    private readonly object _gate = new();
    /// <summary>
    /// Each registration gets its own Guid key, so registering the same handler twice gives two
    /// entries and two deliveries per change, and each disposer removes only its own entry.
    /// </summary>
    private readonly Dictionary<Guid, Action<Snapshot>> _observers = new();

    private bool _signedIn;
    private string? _email;
    private CreditBalanceState _balance = CreditBalanceState.Unknown;
    private decimal? _monthlyAllotment;
    private string? _plan;
    private DateTimeOffset? _trialEndsAt;
    private TrialRefusal? _trialRefusal;
    private bool _trialOffered;
    private bool _trialUsedHere;
    private bool _activationAnswered;
    private bool _planKnown;

    // Balance updates are stamped so that an older answer arriving late
    // can never overwrite a newer one.
    private ulong _issuedStamp;
    /// <summary>
    /// _acceptedStamp never exceeds _issuedStamp, because it is only ever set to a value already
    /// taken from the counter.
    /// </summary>
    private ulong _acceptedStamp;

    /// <summary>
    /// Captures the context of the constructing thread; with no context there, handlers later run
    /// synchronously on whichever thread called the setter.
    /// </summary>
    public CloudAccountState(bool signedIn = false, string? email = null)
        : this(signedIn, email, SynchronizationContext.Current)
    {
    }

    public CloudAccountState(bool signedIn, string? email, SynchronizationContext? context)
    {
        _signedIn = signedIn;
        _email = email;
        _context = context;
    }

    public Snapshot Current
    {
        get
        {
            lock (_gate)
            {
                return UnsafeSnapshot();
            }
        }
    }

    public bool IsSignedIn
    {
        get
        {
            lock (_gate)
            {
                return _signedIn;
            }
        }
    }

    public CreditBalanceState Balance
    {
        get
        {
            lock (_gate)
            {
                return _balance;
            }
        }
    }

    /// <summary>
    /// Registers a handler for state changes. Dispose the result to stop
    /// receiving them.
    /// </summary>
    public IDisposable Observe(Action<Snapshot> handler)
    {
        var id = Guid.NewGuid();
        lock (_gate)
        {
            _observers[id] = handler;
        }
        return new Unobserve(() =>
        {
            lock (_gate)
            {
                _observers.Remove(id);
            }
        });
    }

    /// <summary>
    /// Reserves a stamp for a balance fetch that is about to start; pass it
    /// to SetBalance when the answer arrives.
    /// </summary>
    public ulong BeginBalanceUpdate()
    {
        lock (_gate)
        {
            return ++_issuedStamp;
        }
    }

    /// <summary>
    /// Example: fetch A reserves stamp 3 and fetch B reserves stamp 4; if B answers first the
    /// accepted stamp becomes 4, and A's later answer is dropped because 3 &lt;= 4, leaving the
    /// snapshot unchanged so nobody is notified. An unstamped call takes the next counter value,
    /// which is always above the accepted stamp, so it always applies.
    /// </summary>
    public void SetBalance(CreditBalanceState balance, ulong? stamp = null)
    {
        Commit(() =>
        {
            var current = stamp ?? ++_issuedStamp;
            if (current <= _acceptedStamp)
            {
                return;
            }
            _acceptedStamp = current;
            _balance = balance;
        });
    }

    public void SetSession(bool signedIn, string? email)
    {
        Commit(() =>
        {
            // Activation and plan knowledge belong to one session, so any sign-in or sign-out
            // transition resets them; a trial refusal is cleared only on sign-in.
            if (_signedIn != signedIn)
            {
                _activationAnswered = false;
                _planKnown = false;
                if (signedIn)
                {
                    _trialRefusal = null;
                }
            }
            _signedIn = signedIn;
            _email = email;
            if (!signedIn)
            {
                // Invalidate every balance fetch still in flight.
                _acceptedStamp = ++_issuedStamp;
                _balance = CreditBalanceState.Unknown;
                _monthlyAllotment = null;
                _plan = null;
            }
        });
    }

    public void SetPlan(string? plan)
    {
        Commit(() =>
        {
            _plan = plan;
            _planKnown = true;
        });
    }

    public void SetMonthlyAllotment(decimal? credits)
    {
        Commit(() => _monthlyAllotment = credits);
    }

    public void SetTrialEndsAt(DateTimeOffset? endsAt)
    {
        Commit(() => _trialEndsAt = endsAt);
    }

    public void SetTrialRefusal(TrialRefusal? refusal)
    {
        Commit(() => _trialRefusal = refusal);
    }

    public void SetTrialOffered(bool offered)
    {
        Commit(() => _trialOffered = offered);
    }

    public void SetTrialUsedHere(bool used)
    {
        Commit(() => _trialUsedHere = used);
    }

    /// <summary>
    /// Passing refused as true also marks the plan as known, which lets NeedsPlan report true
    /// without any SetPlan call.
    /// </summary>
    public void SetActivationAnswered(bool refused = false)
    {
        Commit(() =>
        {
            _activationAnswered = true;
            if (refused)
            {
                _planKnown = true;
            }
        });
    }

    private void Commit(Action mutation)
    {
        Action<Snapshot>[] listeners;
        Snapshot after;
        lock (_gate)
        {
            var before = UnsafeSnapshot();
            mutation();
            after = UnsafeSnapshot();
            // Record equality compares every field, so a setter that writes the value already held
            // produces no notification.
            if (before == after)
            {
                return;
            }
            // The handler array is copied while locked, so handlers added or disposed during
            // delivery do not change this round.
            listeners = _observers.Values.ToArray();
        }

        if (listeners.Length == 0)
        {
            return;
        }

        // Delivery happens after the lock is released, so a handler can read Current or call a
        // setter while it runs.
        if (_context is null)
        {
            foreach (var listener in listeners)
            {
                listener(after);
            }
            return;
        }

        // Post can return before the handlers run; they receive the snapshot of this change, which
        // may be older than Current by then.
        _context.Post(_ =>
        {
            foreach (var listener in listeners)
            {
                listener(after);
            }
        }, null);
    }

    // Caller must hold _gate.
    private Snapshot UnsafeSnapshot() =>
        new(_signedIn, _email, _balance, _monthlyAllotment, _plan, _trialEndsAt,
            _trialRefusal, _trialOffered, _trialUsedHere, _activationAnswered, _planKnown);

    public sealed record Snapshot(
        bool IsSignedIn,
        string? Email,
        CreditBalanceState Balance,
        decimal? MonthlyAllotment,
        string? Plan,
        DateTimeOffset? TrialEndsAt = null,
        TrialRefusal? TrialRefusal = null,
        bool TrialOffered = false,
        bool TrialUsedHere = false,
        bool ActivationAnswered = false,
        bool PlanKnown = false)
    {
        public bool IsTrialActive(DateTimeOffset now) => FreeTrial.IsActive(TrialEndsAt, now);

        /// <summary>
        /// Signed in, plan answered, no running trial and no plan.
        /// </summary>
        public bool NeedsPlan(DateTimeOffset now) =>
            IsSignedIn && PlanKnown && !IsTrialActive(now) && string.IsNullOrEmpty(Plan);

        /// <summary>
        /// Compares the refusal with Used; a null refusal compares as the enum's default value.
        /// </summary>
        public bool TrialOver =>
            TrialRefusal.GetValueOrDefault() == LorvoLix.Core.Cloud.TrialRefusal.Used;
    }

    private sealed class Unobserve : IDisposable
    {
        private Action? _dispose;

        public Unobserve(Action dispose)
        {
            _dispose = dispose;
        }

        /// <summary>
        /// Clearing the action makes a second Dispose do nothing.
        /// </summary>
        public void Dispose()
        {
            _dispose?.Invoke();
            _dispose = null;
        }
    }
}
