/*
 * Holds where the guided tour is and what the learner has done there, and moves it on. Entering a
 * step resets its progress, asks the host whether the step's permission is there, records the
 * step as the one to resume at, rebuilds the page through Changed(true) and reads the step aloud.
 * Handle feeds each reported event through TourSteps.Absorb: a finished step turns Succeeded,
 * raises Celebrate and reads its success line. While a permission is missing, a one-second poll
 * waits for it and clears the card once it is granted. Finish records the tour as completed and
 * raises Finished; Stop only silences everything, so the next opening resumes where it was.
 */
using System.Windows.Threading;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Tour;

namespace LorvoLix.App.UI.Tour;

/// <summary>The tour's state and rules, for the window and its pages.</summary>
public sealed class TourModel
{
    /// <summary>Where the learner is within a step.</summary>
    public enum Stage
    {
        /// <summary>Shown the instructions, waiting for them to try.</summary>
        Trying,
        /// <summary>A permission the step needs is missing.</summary>
        Needs,
        /// <summary>The step has been done.</summary>
        Succeeded,
    }

    private readonly TourStateStore _store;
    /// <summary>Made here when none was handed in, and then also released here.</summary>
    private readonly bool _ownsNarrator;
    private ITourNarrator? _narrator;
    private DispatcherTimer? _permissionPoll;

    public TourModel(TourHost host, TourStateStore store, ITourNarrator? narrator, TourStep startingAt)
    {
        Host = host ?? throw new ArgumentNullException(nameof(host));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _narrator = narrator;
        _ownsNarrator = narrator is null;
        Step = startingAt;
    }

    /// <summary>Raised after any change; true when the step itself changed and the page must be rebuilt.</summary>
    public event Action<bool>? Changed;

    /// <summary>Raised once when the current step is done.</summary>
    public event Action? Celebrate;

    /// <summary>Raised when the learner finishes the tour.</summary>
    public event Action? Finished;

    public TourHost Host { get; }

    public TourStep Step { get; private set; }

    public Stage Phase { get; private set; }

    /// <summary>The permission the step is waiting for, while <see cref="Phase"/> is <see cref="Stage.Needs"/>.</summary>
    public TourPermission? Missing { get; private set; }

    /// <summary>The moments of the current step seen so far.</summary>
    public TourProgress Progress { get; private set; }

    /// <summary>Whether the last move went forward, so the page slides in from the right side.</summary>
    public bool MovingForward { get; private set; } = true;

    public AppSettings Settings => Host.Store.Settings;

    /// <summary>The step's words, in the current language.</summary>
    public TourCopy Copy => TourCopy.Of(Step);

    /// <summary>The step's instructions; proofreading gains its Replace line once the card has been seen.</summary>
    public IReadOnlyList<TourInstruction> Instructions =>
        Step == TourStep.Proofread && Progress.SawProofreadCard
            ? [.. Copy.Instructions, TourCopy.ProofreadReplace()]
            : Copy.Instructions;

    /// <summary>The step's place among the steps that belong to a chapter; null for the others.</summary>
    public (int Number, int Total)? Position
    {
        get
        {
            var chaptered = TourSteps.Flow.Where(s => s.Chapter() is not null).ToList();
            var index = chaptered.IndexOf(Step);
            return index < 0 ? null : (index + 1, chaptered.Count);
        }
    }

    /// <summary>The step's shortcut as set now; null for a step without one.</summary>
    public Hotkey? Shortcut => Step.Hotkey() is { } action ? action.Get(Settings) : null;

    /// <summary>True when another app holds the step's shortcut, so pressing it does nothing here.</summary>
    public bool ShortcutIsTaken =>
        Step.Hotkey() is { } action && Host.IsRegistered is { } registered && !registered(action);

    /// <summary>Whether the tour reads itself aloud; remembered between tours.</summary>
    public bool Narrates
    {
        get => _store.State.Narrates;
        set
        {
            if (value == Narrates) return;
            _store.SetNarrates(value);
            if (value) Narrate();
            else Hush();
            Changed?.Invoke(false);
        }
    }

    /// <summary>Opens the tour at its current step.</summary>
    public void Start()
    {
        _store.MarkStarted();
        Enter(Step, forward: true);
    }

    /// <summary>Silences the tour and stops waiting; the step stays recorded to resume at.</summary>
    public void Stop()
    {
        Hush();
        _permissionPoll?.Stop();
        if (_ownsNarrator)
        {
            (_narrator as IDisposable)?.Dispose();
            _narrator = null;
        }
    }

    /// <summary>On to the next step, or the end after the last.</summary>
    public void Next()
    {
        if (Step.Next() is { } next) Enter(next, forward: true);
        else Finish();
    }

    public void Back()
    {
        if (Step.Previous() is { } previous) Enter(previous, forward: false);
    }

    /// <summary>The same step from its start.</summary>
    public void ShowAgain() => Enter(Step, forward: true);

    /// <summary>The whole tour again, from the welcome.</summary>
    public void Restart() => Enter(TourSteps.Flow[0], forward: false);

    public void Finish()
    {
        Hush();
        _permissionPoll?.Stop();
        _store.MarkCompleted();
        Finished?.Invoke();
    }

    /// <summary>Something the learner did, as the app reports it.</summary>
    public void Handle(TourEvent e)
    {
        if (Phase == Stage.Succeeded) return;
        var (progress, advanced) = Step.Absorb(e, Progress);
        var moved = progress != Progress;
        Progress = progress;
        if (advanced)
        {
            Phase = Stage.Succeeded;
            Missing = null;
            _permissionPoll?.Stop();
            Changed?.Invoke(false);
            Celebrate?.Invoke();
            Say(Copy.Success);
            return;
        }
        if (!moved) return;
        Changed?.Invoke(false);
        // Half-way through proofreading: the card is up, and the learner is told to take its text.
        if (Step == TourStep.Proofread && progress.SawProofreadCard)
            Say(TourCopy.ProofreadReplace().Text);
    }

    /// <summary>A setting changed: shortcuts and colours on the page are read again.</summary>
    public void SettingsChanged() => Changed?.Invoke(false);

    /// <summary>Stops the narration mid-line.</summary>
    public void Hush() => _narrator?.Stop();

    /// <summary>Reads a practice text through the app's reading, with the narrator quiet.</summary>
    public void ReadAloud(string text)
    {
        Hush();
        Host.ReadAloud?.Invoke(text);
    }

    /// <summary>Opens the place to grant a permission; the poll notices once it is granted.</summary>
    public void RequestPermission(TourPermission permission)
    {
        Hush();
        Host.RequestPermission?.Invoke(permission);
    }

    private void Enter(TourStep step, bool forward)
    {
        Hush();
        // A practice reading of the step being left would otherwise go on under the next one.
        if (Host.IsReading?.Invoke() == true) Host.StopReading?.Invoke();
        Step = step;
        MovingForward = forward;
        Progress = default;
        Missing = FirstMissing();
        Phase = Missing is null ? Stage.Trying : Stage.Needs;
        _store.SetResumeStep(step);
        WatchPermission();
        Changed?.Invoke(true);
        Narrate();
    }

    /// <summary>The first of the step's permissions the host says is not granted.</summary>
    private TourPermission? FirstMissing()
    {
        foreach (var permission in Step.Permissions())
            if (Host.IsGranted is { } granted && !granted(permission)) return permission;
        return null;
    }

    /// <summary>Polls once a second while a permission is missing, and clears the card once it is granted.</summary>
    private void WatchPermission()
    {
        if (Phase != Stage.Needs)
        {
            _permissionPoll?.Stop();
            return;
        }
        if (_permissionPoll is null)
        {
            _permissionPoll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _permissionPoll.Tick += (_, _) =>
            {
                if (Phase != Stage.Needs || FirstMissing() is not null) return;
                _permissionPoll.Stop();
                Missing = null;
                Phase = Stage.Trying;
                Changed?.Invoke(false);
                Narrate();
            };
        }
        _permissionPoll.Start();
    }

    /// <summary>Reads the step aloud: what is missing when something is, otherwise the step itself.</summary>
    private void Narrate() => Say(Missing is { } permission ? TourCopy.PermissionLine(permission) : Copy.Narration);

    private void Say(string line)
    {
        if (!Narrates || string.IsNullOrWhiteSpace(line)) return;
        try
        {
            (_narrator ??= new TourNarrator(Host)).Speak(line);
        }
        catch (Exception ex)
        {
            Diagnostics.Log("[tour] could not read the step aloud: " + ex.Message);
        }
    }
}
