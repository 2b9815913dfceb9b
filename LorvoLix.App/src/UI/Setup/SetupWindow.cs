/*
 * Runs the whole setup in one window. The constructor builds the chrome (top bar, heading, a
 * scrolling host for the screen, and a footer) and then shows the first step. Each step's view
 * reports back through callbacks that drive RefreshChrome, Advance and Finish. Advance asks
 * SetupFlow for the next step and pushes the current one on a history stack that Back pops. Step
 * changes animate through the nested Transition, which freezes the old screen as a bitmap and
 * eases the window height frame by frame. Narration reads each arriving step aloud after a short
 * delay, with a generation counter cancelling stale timers, and Finish runs once to record the
 * outcome and close.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LorvoLix.App.UI.Kit;
using LorvoLix.App.UI.Tour;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Setup;
using LorvoLix.Core.Telemetry;
using LorvoLix.Core.Tts.Local;

namespace LorvoLix.App.UI.Setup;

/// The setup as one window walked from step to step — not a stack of
/// modal dialogs: the wordmark and the step bar stay, the screen
/// changes in place, and Back returns through what was answered.
///
/// Navigation is the route; a screen knows nothing of the window or
/// the other screens.
public sealed class SetupWindow : Window
{
    /// <summary>
    /// These element fields are all replaced by BuildChrome, which runs in the constructor and
    /// again on every Rebuild, so code must read them fresh rather than keep an older instance;
    /// Transition reaches _screen, _scroller and _outgoingLayer through the window each time.
    /// </summary>
    private ContentControl _topBarSlot = new ContentControl();
    private ContentControl _continueSlot = new ContentControl();
    private ContentControl _host = new ContentControl();
    private StackPanel _heading = new StackPanel();
    private TextBlock _title = new TextBlock();
    private TextBlock _subtitle = new TextBlock();
    /// <summary>
    /// Set by BuildFooter; _continue is instead created lazily by RefreshContinue and replaced
    /// whenever the continue label changes.
    /// </summary>
    private KrButton? _dismiss;
    private KrButton? _back;
    private KrButton? _continue;
    private StackPanel _screen = new StackPanel();
    private ScrollViewer _scroller = new ScrollViewer();
    private Canvas _outgoingLayer = new Canvas();
    /// <summary>
    /// The stage and part last drawn in the top bar, so RefreshTopBar can skip an unchanged redraw;
    /// null means nothing is drawn yet and forces the next draw.
    /// </summary>
    private (SetupStage? Stage, (int, int)? Part)? _drawnBar;
    private readonly SetupEnvironment _environment;
    private readonly bool _canCancel;
    /// <summary>
    /// Steps left by Advance, newest on top; GoBack pops them, and ShowStep never pushes, so going
    /// back does not add history.
    /// </summary>
    private readonly Stack<SetupStep> _history = new Stack<SetupStep>();
    private SetupStep _current;
    private SetupStepView? _view;
    /// <summary>
    /// A step to jump to once the user is both signed in and subscribed; Advance consumes it from
    /// the sign-in or subscribe step and clears it.
    /// </summary>
    private SetupStep? _pendingResume;
    /// <summary>
    /// Makes Finish run only once, whether it is reached from Continue, Dismiss, a view callback or
    /// the window closing.
    /// </summary>
    private bool _finished;
    /// <summary>
    /// Set when the window is already closing, so Finish does not call Close from inside the
    /// Closing event.
    /// </summary>
    private bool _closing;
    private readonly bool _gallery;
    /// <summary>
    /// Raised by each new Transition; a running frame handler whose own generation no longer
    /// matches detaches itself.
    /// </summary>
    private int _transitionGeneration;
    private ITourNarrator? _narrator;
    private DispatcherTimer? _narrationTimer;
    /// <summary>
    /// Raised by StopNarration; a narration timer tick that captured an older value does nothing,
    /// even if it was already queued.
    /// </summary>
    private int _narrationGeneration;
    /// <summary>
    /// The step last passed to Narrate, so re-showing the same step (as Rebuild does) does not read
    /// it again.
    /// </summary>
    private SetupStep? _narrated;
    private KrButton? _narrationButton;

    /// <summary>
    /// How long an arriving screen waits before its line is spoken, 0.45 seconds.
    /// </summary>
    internal static readonly TimeSpan NarrationDelay = TimeSpan.FromSeconds(0.45);

    public Action? OnFinished { get; set; }

    /// <summary>
    /// True only when a view's OnOpenTour fired, and set before Finish so OnFinished handlers can
    /// read it.
    /// </summary>
    public bool OpensTour { get; private set; }

    /// <summary>
    /// Reads the persisted setting each time, so the button, the timer and ToggleNarration always
    /// agree with stored state.
    /// </summary>
    internal bool Narrates => _environment.State.State.Narrates;

    /// <summary>
    /// The step whose line is waiting on the narration timer; null once the timer fires or
    /// narration is stopped.
    /// </summary>
    internal SetupStep? PendingNarration { get; private set; }

    internal SetupStepView? CurrentScreen => _view;

    /// <summary>
    /// In gallery mode the window still walks the steps, but ToggleNarration writes no setting,
    /// Narrate and SayAside speak nothing, and the done step's demo gets false.
    /// </summary>
    public SetupWindow(SetupEnvironment environment, bool canCancel, SetupStep? startingAt, bool gallery)
        : this(environment, canCancel, Route(environment, startingAt, out var pending), gallery)
    {
        _pendingResume = pending;
    }

    /// <summary>
    /// Order matters here: BuildChrome must run before ShowStep, because ShowStep puts the view
    /// into _host and updates the title, subtitle and top bar that BuildChrome creates. Rebuild is
    /// handed to KrMaterials.Follow as its callback.
    /// </summary>
    private SetupWindow(SetupEnvironment environment, bool canCancel, SetupStep first, bool gallery)
    {
        _environment = environment;
        _canCancel = canCancel;
        _gallery = gallery;
        _current = first;
        Title = Loc.L("LorvoLix Setup");
        Width = 760;
        // Width is fixed and height follows the content, capped at the work area so a tall screen
        // scrolls inside the window instead of running off screen.
        SizeToContent = SizeToContent.Height;
        MaxHeight = SystemParameters.WorkArea.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = true;
        Topmost = false;
        // Placement is manual because the final height is known only after layout; CentreOnPrimary
        // places the window once it has loaded.
        WindowStartupLocation = WindowStartupLocation.Manual;
        KrMaterials.Follow(this, KrBackdrop.Mica, Rebuild);
        BuildChrome();
        Closing += OnClosing;
        Loaded += (_, _) => CentreOnPrimary();
        ShowStep(_current, false);
    }

    /// <summary>
    /// Returns false, leaving the hotkey unhandled, unless the window is visible and showing the
    /// done step; otherwise it returns whatever that step's RunDemo reports.
    /// </summary>
    public bool HandleReadSelectionHotkey()
    {
        if (!IsVisible || _view is not SetupDoneStep done) return false;
        return done.RunDemo(!_gallery);
    }

    /// <summary>
    /// Builds the whole chrome anew and is used both at construction and by Rebuild. The step bar
    /// and continue button are left empty here; the next RefreshChrome fills them.
    /// </summary>
    private void BuildChrome()
    {
        // Detach the current screen so the new host can take it.
        _host.Content = null;
        _host = new ContentControl();
        _topBarSlot = new ContentControl();
        _continueSlot = new ContentControl();
        _heading = new StackPanel();
        // Cleared so RefreshTopBar draws into the new, empty slot instead of skipping it as
        // already drawn.
        _drawnBar = null;

        _title = KrType.Text(string.Empty, KrTextStyle.Title, KrColor.TextPrimary, true);
        AutomationProperties.SetHeadingLevel(_title, AutomationHeadingLevel.Level1);
        _subtitle = KrType.Text(string.Empty, KrTextStyle.Subtitle, KrColor.TextSecondary, true);
        _subtitle.FontWeight = FontWeights.Normal;
        _subtitle.Margin = KrLayout.Above(8);
        _heading.Children.Add(_title);
        _heading.Children.Add(_subtitle);
        _heading.Margin = KrLayout.Below(24);

        // Title, subtitle and screen share one scrolling panel, so a long screen scrolls together
        // with its heading.
        var screen = new StackPanel { Margin = KrLayout.Edges(32, 24, 32, 24) };
        screen.Children.Add(_heading);
        screen.Children.Add(_host);
        var scroller = new ScrollViewer
        {
            Content = screen,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false
        };
        _screen = screen;
        _scroller = scroller;
        _outgoingLayer = new Canvas { IsHitTestVisible = false };

        // The scroller and the outgoing layer share the grid's single cell. The layer is added
        // second so a snapshot draws over the live screen, ignores hit tests so clicks reach the
        // new screen, and the clip keeps it inside the stage.
        var stage = new Grid { ClipToBounds = true };
        stage.Children.Add(scroller);
        stage.Children.Add(_outgoingLayer);

        var footer = BuildFooter();
        var root = new DockPanel
        {
            Background = KrMaterials.CanvasBrushFor(this),
            LastChildFill = true
        };
        // The top bar and footer are docked before the stage is added, so the stage, added last,
        // fills what is left because of LastChildFill.
        DockPanel.SetDock(_topBarSlot, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(_topBarSlot);
        root.Children.Add(footer);
        root.Children.Add(stage);
        Content = root;
    }

    /// <summary>
    /// With cancel allowed the left button says Cancel and answers Escape through IsCancel; without
    /// it the button says Quit and Escape does nothing.
    /// </summary>
    private UIElement BuildFooter()
    {
        _dismiss = new KrButton(_canCancel ? Loc.L("Cancel") : Loc.L("Quit"),
            KrButtonKind.Plain, KrButtonSize.Regular, null)
        {
            IsCancel = _canCancel
        };
        _back = new KrButton(Loc.L("Back"), KrButtonKind.Secondary, KrButtonSize.Regular, null)
        {
            Margin = KrLayout.After(12)
        };
        // Cleared so the next RefreshContinue creates a button in the freshly built _continueSlot.
        _continue = null;
        _dismiss.Click += (_, _) => Dismiss();
        _back.Click += (_, _) => GoBack();

        var bar = new DockPanel { LastChildFill = false, Margin = KrLayout.Pad(32, 16) };
        DockPanel.SetDock(_dismiss, Dock.Left);
        bar.Children.Add(_dismiss);
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        actions.Children.Add(_back);
        actions.Children.Add(_continueSlot);
        DockPanel.SetDock(actions, Dock.Right);
        bar.Children.Add(actions);

        return new StackPanel { Children = { KrLayout.Hairline(0), bar } };
    }

    /// <summary>
    /// A new button is made only when there is none or its label changed; otherwise only its
    /// enabled state moves. IsDefault lets Enter press it, and ContinuePressed checks CanContinue
    /// again.
    /// </summary>
    private void RefreshContinue(string title, bool enabled)
    {
        if (_continue is null || _continue.Label != title)
        {
            var button = new KrButton(title, KrButtonKind.Primary, KrButtonSize.Regular, null)
            {
                IsDefault = true
            };
            button.Click += (_, _) => ContinuePressed();
            _continue = button;
            _continueSlot.Content = button;
        }
        _continue.IsEnabled = enabled;
    }

    /// <summary>
    /// The whole bar is rebuilt on any change of stage or part, and that also makes a new narration
    /// button. Passing part (2, 3) adds the caption "part 2 of 3" under the step progress.
    /// </summary>
    private void RefreshTopBar(SetupStage? stage, (int, int)? part)
    {
        if (_drawnBar is { } drawn && drawn.Stage == stage && drawn.Part == part) return;
        _drawnBar = (stage, part);

        var bar = new DockPanel { LastChildFill = false, Margin = KrLayout.Edges(32, 16, 32, 0) };
        var wordmark = Wordmark();
        DockPanel.SetDock(wordmark, Dock.Left);
        bar.Children.Add(wordmark);
        var narration = NarrationButton();
        DockPanel.SetDock(narration, Dock.Left);
        bar.Children.Add(narration);
        if (stage is { } current)
        {
            var steps = StepBar(current, part);
            DockPanel.SetDock(steps, Dock.Right);
            bar.Children.Add(steps);
        }
        _topBarSlot.Content = bar;
    }

    /// <summary>
    /// FlowDirection is fixed left to right so the mark and the name keep their order under a
    /// right-to-left language.
    /// </summary>
    internal static UIElement Wordmark()
    {
        var mark = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            FlowDirection = FlowDirection.LeftToRight,
            VerticalAlignment = VerticalAlignment.Top,
            Children = { new KrBrandMark(26, null) }
        };
        var name = KrType.Text("LorvoLix", KrTextStyle.Subtitle, KrColor.TextPrimary, false);
        name.VerticalAlignment = VerticalAlignment.Center;
        name.Margin = KrLayout.Before(8);
        mark.Children.Add(name);
        return mark;
    }

    /// <summary>
    /// The progress marks the stage's position among SetupStages.All. The caption is added only
    /// when part has a value, and tabular figures keep its digits from shifting as they change.
    /// </summary>
    private static UIElement StepBar(SetupStage stage, (int, int)? part)
    {
        var panel = new StackPanel { Width = 360, VerticalAlignment = VerticalAlignment.Top };
        panel.Children.Add(new KrStepProgress(SetupStages.Position(stage),
            SetupStages.All.Count, SetupStages.Titles(), false));
        if (part is (int index, int count))
        {
            var caption = KrType.Text(Loc.L("part {0} of {1}", index, count),
                KrTextStyle.Caption, KrColor.TextTertiary, true);
            KrType.Tabular(caption);
            caption.Margin = KrLayout.Edges(2, 4, 0, 0);
            panel.Children.Add(caption);
        }
        return panel;
    }

    /// <summary>
    /// Sign-in and subscription keep their existing view instance, repainted, so what it holds
    /// survives; any other step gets a new view through ShowStep, without animation. Since
    /// _narrated already equals _current, the rebuilt step is not read aloud again.
    /// </summary>
    private void Rebuild()
    {
        BuildChrome();
        // Sign-in and subscription keep their screen across a rebuild.
        if (_current is SetupStep.SignIn or SetupStep.Subscribe && _view is not null)
        {
            _view.Repaint();
            _host.Content = _view;
            RefreshChrome();
            return;
        }
        ShowStep(_current, false);
    }

    /// <summary>
    /// A starting step among SetupFlow.ConfigureSteps is resumed directly only when the user is
    /// signed in and subscribed. Otherwise it comes back through pending and the first step is
    /// returned. Any other starting step, or none, yields the first step with pending null.
    /// </summary>
    private static SetupStep Route(SetupEnvironment environment, SetupStep? startingAt, out SetupStep? pending)
    {
        var context = environment.Context;
        var first = SetupFlow.FirstStep(context);
        pending = null;
        if (startingAt is { } resume && SetupFlow.ConfigureSteps.Contains(resume))
        {
            if (context.IsSignedIn && context.IsSubscribed)
            {
                return SetupFlow.ResumeStep(resume, context);
            }
            pending = resume;
        }
        return first;
    }

    /// <summary>
    /// Transition.Begin must run before the view is swapped, so it can snapshot the old screen and
    /// fix the height. Callbacks are wired before DidAppear, and _current is set before
    /// RefreshChrome so the top bar shows the new step.
    /// </summary>
    private void ShowStep(SetupStep step, bool animated = false)
    {
        var transition = animated ? Transition.Begin(this) : null;
        _view?.WillDisappear();
        var view = Build(step);
        view.OnStateChanged = RefreshChrome;
        view.OnAdvance = Advance;
        view.OnFinish = () => Finish(true);
        view.OnOpenTour = () =>
        {
            OpensTour = true;
            Finish(true);
        };
        view.SilenceNarration = StopNarration;
        _view = view;
        _current = step;
        // Kept so a setup the app stopped in the middle of reopens at this step (gallery mode writes nothing).
        if (!_gallery)
        {
            _environment.State.MarkStarted();
            _environment.State.SetResumeStep(step);
        }
        _host.Content = view;
        RefreshChrome();
        view.DidAppear();
        NarrateOnArrival(step);
        if (transition is not null)
        {
            transition.Finish();
            return;
        }
        // Before loading (as in the constructor) the window is placed by CentreOnPrimary instead;
        // later, unanimated changes are nudged back on screen after layout.
        if (IsLoaded)
        {
            Dispatcher.BeginInvoke(new Action(KeepOnScreen), DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// UpdateLayout first so ActualHeight is the new screen's height and not the old one's.
    /// </summary>
    private void KeepOnScreen()
    {
        UpdateLayout();
        Top = TopFor(ActualHeight);
    }

    /// <summary>
    /// Keeps the current top unless the bottom edge would pass the work area, and never goes above
    /// its top. With a work area 0 to 1040, Top 600 and height 500, the result is min(600, 540) =
    /// 540.
    /// </summary>
    private double TopFor(double height)
    {
        var area = SystemParameters.WorkArea;
        return Math.Max(Math.Min(Top, area.Bottom - height), area.Top);
    }

    /// <summary>
    /// The three voices steps share one view class, which is told which step it is. VoiceEngine is
    /// built only when the environment's voice engine implements ILocalVoiceInstaller; otherwise it
    /// falls through to the throw.
    /// </summary>
    private SetupStepView Build(SetupStep step) => step switch
    {
        SetupStep.SignIn => new SetupSignInStep(_environment),
        SetupStep.Subscribe => new SetupSubscribeStep(_environment),
        SetupStep.Returning => new SetupReturningStep(_environment),
        SetupStep.Welcome => new SetupWelcomeStep(_environment),
        SetupStep.Voices or SetupStep.VoicesInstall or SetupStep.VoicesPick
            => new SetupVoicesStep(_environment, step),
        SetupStep.Engine => new SetupEngineStep(_environment),
        SetupStep.VoiceEngine when _environment.VoiceEngine is ILocalVoiceInstaller installer
            => new SetupVoiceEngineStep(_environment, installer),
        SetupStep.Reading => new SetupReadingStep(_environment),
        SetupStep.Player => new SetupPlayerStep(_environment),
        SetupStep.ShortcutsReminder => new SetupShortcutsReminderStep(_environment),
        SetupStep.Done => new SetupDoneStep(_environment),
        _ => throw new ArgumentOutOfRangeException(nameof(step))
    };

    /// <summary>
    /// Runs after every view state change as well as after each step change. The subtitle collapses
    /// when empty so it leaves no gap, and Back shows only when there is history and the view
    /// allows it.
    /// </summary>
    private void RefreshChrome()
    {
        if (_view is null) return;

        _title.Text = _view.StepTitle;
        _subtitle.Text = _view.StepSubtitle ?? string.Empty;
        _subtitle.Visibility = string.IsNullOrEmpty(_subtitle.Text)
            ? Visibility.Collapsed : Visibility.Visible;
        _heading.Visibility = _view.DrawsOwnHeading ? Visibility.Collapsed : Visibility.Visible;
        RefreshTopBar(SetupFlow.Stage(_current), SetupFlow.SubStep(_current, _environment.Context));
        RefreshContinue(_view.ContinueTitle, _view.CanContinue);
        if (_back is not null)
        {
            _back.Visibility = _history.Count > 0 && _view.AllowsBack
                ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// A false Commit keeps the user on this screen; the view is expected to show why.
    /// </summary>
    private void ContinuePressed()
    {
        if (_view is null || !_view.CanContinue) return;
        if (_view.Commit())
        {
            Advance();
        }
    }

    /// <summary>
    /// From sign-in or subscription, with both now true, a pending resume step takes priority over
    /// the normal next step. A null next step finishes the setup as completed. The same step again
    /// just refreshes the chrome without pushing history, and any other step is pushed and shown
    /// animated.
    /// </summary>
    private void Advance()
    {
        var context = _environment.Context;
        SetupStep? next = null;
        if (_pendingResume is { } resume
            && _current is SetupStep.SignIn or SetupStep.Subscribe
            && context.IsSignedIn && context.IsSubscribed)
        {
            next = SetupFlow.ResumeStep(resume, context);
            _pendingResume = null;
        }
        next ??= SetupFlow.StepAfter(_current, context);
        if (next is not { } step)
        {
            Finish(true);
            return;
        }
        if (step == _current)
        {
            RefreshChrome();
            return;
        }
        _history.Push(_current);
        ShowStep(step, true);
    }

    /// <summary>
    /// The popped step gets a new view from Build, not the instance shown before.
    /// </summary>
    private void GoBack()
    {
        if (_history.Count == 0) return;
        ShowStep(_history.Pop(), true);
    }

    /// <summary>
    /// Both paths finish as not completed; when cancelling is not allowed, the app is also told to
    /// quit afterwards.
    /// </summary>
    private void Dismiss()
    {
        if (_canCancel)
        {
            Finish(false);
            return;
        }
        Finish(false);
        _environment.Quit();
    }

    /// <summary>
    /// Closing the window from its frame counts as not completed. _closing is set first so Finish
    /// does not call Close again.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        _closing = true;
        Finish(false);
    }

    /// <summary>
    /// Completion records the app version; otherwise the saved resume step is cleared. The Closing
    /// handler is removed before Close, and OnFinished runs last, after the window is closed.
    /// </summary>
    private void Finish(bool completed)
    {
        if (_finished) return;
        _finished = true;
        EndNarration();
        _view?.WillDisappear();
        if (completed)
        {
            _environment.State.MarkCompleted(TelemetryService.DefaultAppVersion());
        }
        else
        {
            _environment.State.SetResumeStep(null);
        }
        Closing -= OnClosing;
        if (!_closing)
        {
            Close();
        }
        OnFinished?.Invoke();
    }

    /// <summary>
    /// Returns without moving the window if layout has not given it a size. With a work area 1920
    /// wide starting at 0 and a window 760 wide, Left = (1920 - 760) / 2 = 580.
    /// </summary>
    private void CentreOnPrimary()
    {
        UpdateLayout();
        var area = SystemParameters.WorkArea;
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        Left = area.Left + (area.Width - ActualWidth) / 2;
        Top = area.Top + (area.Height - ActualHeight) / 2;
    }

    private void NarrateOnArrival(SetupStep step)
    {
        if (_narrated == step) return;
        Narrate(step);
    }

    /// <summary>
    /// Any earlier timer or speech is stopped first, and _narrated is recorded even when nothing
    /// will be spoken. The narrator is created lazily on first use and then reused; errors from it
    /// are only logged.
    /// </summary>
    private void Narrate(SetupStep step)
    {
        StopNarration();
        _narrated = step;
        if (_gallery || !Narrates || _environment.Narrator is null) return;

        string? line = SetupNarration.Line(step, null);
        if (string.IsNullOrEmpty(line)) return;

        // Captured so the tick can tell whether StopNarration ran after this timer was set.
        int generation = _narrationGeneration;
        PendingNarration = step;
        _narrationTimer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher)
        {
            Interval = NarrationDelay
        };
        _narrationTimer.Tick += (_, _) =>
        {
            _narrationTimer?.Stop();
            PendingNarration = null;
            // Speaks only if nothing stopped narration since, the setup is not finished, and the
            // user is still on the same step.
            if (generation != _narrationGeneration || _finished || _current != step) return;
            // Stays silent while the view is playing its own sound.
            if (_view?.IsPlayingSound ?? false) return;
            try
            {
                (_narrator ??= _environment.Narrator()).Speak(line);
            }
            catch (Exception e)
            {
                Diagnostics.Log("[setup] could not read the screen aloud: " + e.Message);
            }
        };
        _narrationTimer.Start();
    }

    /// <summary>
    /// Speaks at once, with no delay, after cutting off any pending or running narration. It does
    /// not change _narrated.
    /// </summary>
    internal void SayAside(string line)
    {
        StopNarration();
        if (_gallery || !Narrates || _environment.Narrator is null ||
            string.IsNullOrWhiteSpace(line)) return;
        try
        {
            (_narrator ??= _environment.Narrator()).Speak(line);
        }
        catch (Exception e)
        {
            Diagnostics.Log("[setup] could not read the offer aloud: " + e.Message);
        }
    }

    internal void EndAside()
    {
        StopNarration();
    }

    /// <summary>
    /// Bumping the generation invalidates a tick that was already queued, which stopping the timer
    /// alone may not prevent.
    /// </summary>
    private void StopNarration()
    {
        _narrationGeneration++;
        _narrationTimer?.Stop();
        _narrationTimer = null;
        PendingNarration = null;
        _narrator?.Stop();
    }

    /// <summary>
    /// In gallery mode nothing is written, so Narrates and the button stay unchanged and Narrate
    /// returns before speaking.
    /// </summary>
    internal void ToggleNarration()
    {
        bool narrates = !Narrates;
        if (!_gallery)
        {
            _environment.State.SetNarrates(narrates);
        }
        RefreshNarrationButton();
        if (narrates)
        {
            Narrate(_current);
            return;
        }
        StopNarration();
    }

    /// <summary>
    /// Called only from Finish. The narrator is disposed if it supports that and then dropped, so
    /// later use would create a new one.
    /// </summary>
    private void EndNarration()
    {
        StopNarration();
        (_narrator as IDisposable)?.Dispose();
        _narrator = null;
    }

    /// <summary>
    /// Every top bar redraw makes a new button and repoints _narrationButton at it, so refreshes
    /// reach the visible one.
    /// </summary>
    private KrButton NarrationButton()
    {
        var button = KrButton.Icon("\uE767", Loc.L("Read the setup aloud"),
            KrButtonKind.Subtle, KrButtonSize.Small);
        button.Margin = KrLayout.Before(12);
        button.VerticalAlignment = VerticalAlignment.Top;
        button.Click += (_, _) => ToggleNarration();
        _narrationButton = button;
        RefreshNarrationButton();
        return button;
    }

    /// <summary>
    /// Glyph, lit state, tooltip and automation value all follow Narrates; it does nothing before
    /// the first top bar is drawn.
    /// </summary>
    private void RefreshNarrationButton()
    {
        var button = _narrationButton;
        if (button is null) return;
        bool narrates = Narrates;
        button.SetGlyph(narrates ? "\uE767" : "\uE74F");
        button.IsLit = narrates;
        button.ToolTip = narrates
            ? Loc.L("Stop reading the setup aloud")
            : Loc.L("Read the setup aloud");
        button.AutomationValue = narrates ? Loc.L("Narration on") : Loc.L("Narration off");
    }

    /// <summary>
    /// Moves from one screen to the next: the old screen, frozen as a
    /// bitmap, fades out while the new one fades in, and the window's
    /// height and top edge ease to the new screen's size. Frames are
    /// driven from the rendering loop, paced off the display's
    /// vertical blank, and advance against a stopwatch at a known
    /// duration. Skipped when animations are disabled.
    /// </summary>
    private sealed class Transition
    {
        /// <summary>
        /// _height is the window height and _contentHeight the content's natural height when the
        /// move began; together they turn a change in content height into a target window height.
        /// </summary>
        private readonly SetupWindow _window;
        private readonly double _height;
        private readonly double _contentHeight;
        private readonly int _generation;
        private System.Windows.Controls.Image? _picture;

        /// <summary>
        /// Blocks until the next vertical blank.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmFlush();

        /// <summary>
        /// Incrementing the window's counter makes any earlier transition's frame handler detach on
        /// its next frame.
        /// </summary>
        private Transition(SetupWindow window, double height, double contentHeight)
        {
            _window = window;
            _generation = ++window._transitionGeneration;
            _height = height;
            _contentHeight = contentHeight;
        }

        /// <summary>
        /// Captures the current screen and fixes the window at its
        /// height for the move, or returns null when the window is not
        /// loaded, not visible, has no content, or motion is disabled.
        /// </summary>
        public static Transition? Begin(SetupWindow window)
        {
            if (!window.IsLoaded || !window.IsVisible ||
                window.Content is not FrameworkElement) return null;

            if (!KrMotion.AnimationsEnabled)
            {
                // Without motion the window still keeps its new size on
                // the screen.
                window.Dispatcher.BeginInvoke(window.KeepOnScreen,
                    DispatcherPriority.Loaded);
                return null;
            }

            // Measured at the content's width with no height bound, so
            // the result is the content and not the stretched window.
            window._scroller.VerticalScrollBarVisibility =
                ScrollBarVisibility.Hidden;
            var transition = new Transition(window, window.ActualHeight,
                Measure(window.Content as FrameworkElement));
            transition.Snapshot();

            // The height is fixed here, before the content is swapped,
            // so the layout pass cannot jump the frame on its own.
            window.BeginAnimation(HeightProperty, null);
            window.BeginAnimation(TopProperty, null);
            // Manual sizing lets the frame loop drive Height; the loop's last frame sets
            // SizeToContent back to Height.
            window.SizeToContent = SizeToContent.Manual;
            window.Height = transition._height;
            return transition;
        }

        /// <summary>
        /// Runs once the new content is in the tree: fixes the target
        /// height, fades and eases the screen into place while the
        /// window's height moves, then releases the window to fit its
        /// content again.
        /// </summary>
        public void Finish()
        {
            var window = _window;
            if (window.Content is not FrameworkElement root) return;

            window.UpdateLayout();
            // The window changes by the same amount as the content. For example, window 620, old
            // content 540 and new content 420 give 620 + 420 - 540 = 500, then clamped to
            // MinHeight and MaxHeight.
            double target = _height + Measure(root) - _contentHeight;
            double restMin = window.MinHeight;
            double restMax = window.MaxHeight;
            target = Math.Clamp(target, restMin,
                double.IsInfinity(restMax) ? target : restMax);
            var scroller = window._scroller;
            scroller.VerticalScrollBarVisibility =
                ScrollBarVisibility.Hidden;

            // The new screen starts almost invisible, and the loop never sets it below 0.01 until
            // the last frame.
            window._screen.Opacity = 0.01;
            double fromHeight = window.Height;
            double fromTop = window.Top;
            // A different height may move the top edge too, so the
            // window stays within the working area.
            double toTop = window.TopFor(target);
            // The move and the fade-in use the Standard duration, while the snapshot fades on the
            // Quick one; each progress is capped at 1.
            double duration = KrMotion
                .Duration(KrMotionCurve.Standard).TimeSpan.TotalMilliseconds;
            double fadeOut = KrMotion
                .Duration(KrMotionCurve.Quick).TimeSpan.TotalMilliseconds;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var clock = Stopwatch.StartNew();
            double elapsed = 0, last = 0;
            EventHandler? frame = null;
            frame = (_, _) =>
            {
                // Superseded by a new step: stop quietly — the new
                // screen owns the window now.
                if (_generation != window._transitionGeneration)
                {
                    CompositionTarget.Rendering -= frame;
                    return;
                }

                double now = clock.Elapsed.TotalMilliseconds;
                // Frames arriving within 15 ms of the last counted one are skipped, and DwmFlush
                // then waits for the vertical blank before time is read again.
                if (now - last < MinFrameMilliseconds) return;
                DwmFlush();

                // Time is taken after the vertical blank, and the
                // advance of one frame is capped so a late frame does
                // not jump.
                now = clock.Elapsed.TotalMilliseconds;
                // A 100 ms stall advances the move only 34 ms, so a slow machine lengthens the
                // move instead of skipping ahead.
                elapsed += Math.Min(now - last, MaxFrameMilliseconds);
                last = now;

                double p = Math.Min(1.0, elapsed / duration);
                double eased = ease.Ease(p);
                window._screen.Opacity = Math.Max(0.01, eased);
                if (_picture is not null)
                {
                    _picture.Opacity = 1.0 - ease.Ease(
                        Math.Min(1.0, elapsed / fadeOut));
                }
                window.Height = fromHeight + (target - fromHeight) * eased;
                // Top moves only when the target differs by more than half a pixel.
                if (Math.Abs(toTop - fromTop) > 0.5)
                {
                    window.Top = fromTop + (toTop - fromTop) * eased;
                }
                if (p < 1.0) return;

                // Last frame: detach, show the screen fully, drop the snapshot, and let the window
                // fit its content again.
                CompositionTarget.Rendering -= frame;
                window._screen.Opacity = 1.0;
                window._outgoingLayer.Children.Clear();

                // Back to fitting the content.
                scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                window.SizeToContent = SizeToContent.Height;
            };
            CompositionTarget.Rendering += frame;
        }

        /// <summary>
        /// A frame closer than this to the last counted one is skipped.
        /// </summary>
        private const double MinFrameMilliseconds = 15.0;

        /// <summary>
        /// The most one frame may advance the move.
        /// </summary>
        private const double MaxFrameMilliseconds = 34.0;

        /// <summary>
        /// The outgoing screen, frozen as a bitmap over the live screen
        /// to fade out as the incoming one fades in.
        /// </summary>
        /// <remarks>
        /// A bitmap rather than the screen itself so repainting the
        /// incoming one mid-fade cannot race the outgoing one.
        /// </remarks>
        private void Snapshot()
        {
            var scroller = _window._scroller;
            var layer = _window._outgoingLayer;
            layer.Children.Clear();
            // With no size there is no snapshot; _picture stays null, and the frame loop only
            // fades in the new screen.
            if (scroller.ActualWidth < 1 || scroller.ActualHeight < 1) return;

            // The bitmap is sized in device pixels: a 696 by 500 scroller at 1.5 scale needs 1044
            // by 750.
            var dpi = VisualTreeHelper.GetDpi(scroller);
            var bitmap = new RenderTargetBitmap(
                (int)Math.Ceiling(scroller.ActualWidth * dpi.DpiScaleX),
                (int)Math.Ceiling(scroller.ActualHeight * dpi.DpiScaleY),
                dpi.PixelsPerInchX, dpi.PixelsPerInchY,
                PixelFormats.Pbgra32);
            var drawing = new DrawingVisual();
            using (var context = drawing.RenderOpen())
            {
                // Painting through a VisualBrush into a DrawingVisual draws the scroller from its
                // own origin at its own size, independent of where it sits in the window.
                var brush = new VisualBrush(scroller)
                {
                    ViewboxUnits = BrushMappingMode.Absolute,
                    Viewbox = new Rect(0, 0, scroller.ActualWidth,
                        scroller.ActualHeight),
                    Stretch = Stretch.Fill
                };
                context.DrawRectangle(brush, null, new Rect(
                    0, 0, scroller.ActualWidth, scroller.ActualHeight));
            }
            bitmap.Render(drawing);
            bitmap.Freeze();
            var image = new System.Windows.Controls.Image
            {
                Source = bitmap,
                Width = scroller.ActualWidth,
                Height = scroller.ActualHeight,
                Stretch = Stretch.Fill
            };
            // The image sits at the canvas origin, and the canvas fills the same grid cell as the
            // scroller, so the snapshot covers the old screen exactly.
            Canvas.SetLeft(image, 0);
            Canvas.SetTop(image, 0);
            layer.Children.Add(image);
            _picture = image;
        }

        /// <summary>
        /// Measures at the element's current width with unbounded height, so DesiredSize is the
        /// height the content wants rather than the height the window gives it.
        /// </summary>
        private static double Measure(FrameworkElement root)
        {
            root.Measure(new Size(root.ActualWidth, double.PositiveInfinity));
            return root.DesiredSize.Height;
        }
    }
}
