/*
 * Moves the first-run flow past sign-in only once the account reports a session and a subscription
 * check has been tried. Email sign-in and account creation run through RunAsync, which reports
 * failures on the status line and calls FinishSignIn on success. Browser sign-in comes back
 * another way: the session observer that DidAppear installs calls SessionChanged. All three paths
 * share _busy and _checked. _busy disables Continue and both buttons while work runs, and _checked
 * stops a session change from starting a second check once a path has claimed this sign-in.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows;
using System.Windows.Controls;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Localization;
using LorvoLix.App.Platform;
using LorvoLix.App.UI.Kit;

namespace LorvoLix.App.UI.Setup;

/// <summary>
/// The sign-in step of first run: reading the screen aloud and every cloud service stand behind an
/// account, so the flow cannot go on until this step is passed.
/// </summary>
internal sealed class SetupSignInStep : SetupStepView
{
    private readonly TextBox _email;
    private readonly KrPasswordField _password;
    /// <summary>
    /// Not readonly: Lay makes new buttons on every repaint, and Remade carries the old button's
    /// enabled state and focus over to the new one.
    /// </summary>
    private KrButton _signUp;
    private KrButton _google;
    private readonly TextBlock _status;

    /// <summary>
    /// The session subscription, held from DidAppear until WillDisappear disposes it; null while
    /// the step is not showing.
    /// </summary>
    private IDisposable _observer;

    /// <summary>
    /// True while a sign-in, sign-up or subscription check is running; SetBusy keeps it in step
    /// with the buttons and CanContinue.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Set when a path takes charge of the current sign-in, so SessionChanged does not start a
    /// check of its own. It is cleared when an attempt fails or needs email confirmation, and
    /// before browser sign-in, so the next session is checked.
    /// </summary>
    private bool _checked;

    /// <summary>
    /// The kind of the last status message, kept so Lay can recolour the status line after a
    /// rebuild.
    /// </summary>
    private StatusKind _statusKind;

    public SetupSignInStep(SetupEnvironment environment) : base(environment)
    {
        // The fields and the status line are made once here rather than in Lay, so typed text and
        // the last message survive a repaint.
        _email = new TextBox { MinWidth = 280 };
        _password = new KrPasswordField(Loc.L("Password"), kitLook: false) { MinWidth = 280 };

        _status = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = ContentWidth,
            Margin = new Thickness(0, 10, 0, 0),
        };
        AutomationProperties.SetName(_status, Loc.L("Status"));
        // Every keystroke can change CanContinue, so the host is told to read it again.
        _email.TextChanged += (_, _) => OnStateChanged?.Invoke();
        _password.PasswordChanged += (_, _) => OnStateChanged?.Invoke();
        Lay();
    }

    public override void Repaint() => Lay();

    private void Lay()
    {
        var stack = Column();
        stack.Children.Add(Body(Loc.L("LorvoLix reads what is on your screen aloud. Sign in to get started.")));
        stack.Children.Add(LabeledRow(Loc.L("Email"), Detached(_email)));
        stack.Children.Add(LabeledRow(Loc.L("Password"), Detached(_password)));

        var link = WebLink.ForgotPassword("setup", SetStatus);
        link.Margin = new Thickness(-4, -4, 0, 0);
        stack.Children.Add(LabeledRow(null, link));

        // The two actions sit flush with the labelled rows, which leave 150 DIPs for their
        // captions, so indenting them by that much lines them up with the fields above.
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(150, 4, 0, 0) };
        _signUp = Remade(_signUp, new KrButton(Loc.L("Create account"), KrButtonKind.Secondary), SignUp);
        _google = Remade(_google, new KrButton(Loc.L("Sign in with Google"), KrButtonKind.Secondary), SignInWithGoogle);
        _signUp.Margin = KrLayout.After(12);
        actions.Children.Add(_signUp);
        actions.Children.Add(_google);
        stack.Children.Add(actions);

        stack.Children.Add(Note(Loc.L("Text is recognized on this PC unless you choose premium OCR, which sends an image of the region you selected, or of the whole screen, through our servers. Reading aloud goes over the internet: the free basic voice sends the text to our voice provider, and the premium voices send it through our servers.")));

        // Failures surface on the status line below.
        var policies = WebLink.PolicyLinks("setup", message => SetStatus(message, StatusKind.Failure));
        policies.Margin = new Thickness(0, -6, 0, 0);
        stack.Children.Add(policies);

        stack.Children.Add(Detached(_status));

        // Reapplies the colour of the last message's kind on a rebuild; an empty status line is
        // left as it is.
        if (_status.Text.Length > 0) _status.Foreground = AnnouncingStatus.Ink(_statusKind);

        Content = stack;
    }

    public override string StepTitle => Loc.L("Sign in to LorvoLix");

    public override bool AllowsBack => false;

    // Only enable "Continue" once there is something worth submitting; the click itself validates.
    public override bool CanContinue => !_busy && _email.Text.Trim().Length > 0 && _password.Password.Length > 0;

    public override void DidAppear()
    {
        _email.Focus();

        // With no account object there is no session to watch, so only the form is shown; Commit,
        // SignUp and the Google sign-in also do nothing in that case.
        var account = Environment.Account;
        if (account is null) return;

        // Google sign-in finishes in the browser, so the first sign of it is the session changing
        // under us: watch for that rather than thread a callback the browser cannot honour.
        _observer = account.State.Observe(_ =>
        {
            // The callback may arrive off the UI thread; it is re-queued on the dispatcher before
            // any control is touched.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(SessionChanged)); return; }
            SessionChanged();
        });

        // Already signed in (for example Google finished while this window was closed).
        SessionChanged();
    }

    public override void WillDisappear()
    {
        // Disposing here keeps a late session change from advancing the flow after the step has
        // been left.
        _observer?.Dispose();
        _observer = null;
    }

    private async void SessionChanged()
    {
        var account = Environment.Account;
        // Returns early when there is no session, while an email path is running, or once this
        // sign-in has been claimed. For example, Commit sets _checked and SignInAsync then creates
        // a session; the observer fires, finds _checked set, and leaves FinishSignIn to RunAsync.
        if (account is null || !account.State.IsSignedIn || _busy || _checked) return;

        // Checked once per sign-in, mirroring the Account window, so a server that is slow to
        // answer cannot re-run this on every balance refresh.
        _checked = true;
        // While busy, any further session change returns at the _busy test until this check ends.
        SetBusy(true);
        SetStatus(Loc.L("Checking your subscription…"), StatusKind.Progress);

        // Bounded: a server that never answers must not strand this step with no way to continue.
        await Task.WhenAny(Task.Run(async () =>
        {
            // Each failure is swallowed, so the step advances either way; the entitlement reloaded
            // in FinishSignIn reflects whatever succeeded.
            try { await account.ActivateAsync(ActivationTrigger.SignIn); } catch (Exception) { }
            try { await account.RefreshBalanceAsync(); } catch (Exception) { }
        }), Task.Delay(TimeSpan.FromSeconds(12)));

        // Reached when both calls have finished or 12 seconds have passed, whichever comes first.
        // After a timeout the calls keep running while the flow moves on.
        SetBusy(false);
        FinishSignIn();
    }

    /// <summary>Reloads the entitlement and moves on.</summary>
    private void FinishSignIn()
    {
        SetStatus(null);
        // The reload comes before OnAdvance, so whatever the next step reads already reflects the
        // activation and balance just fetched.
        Environment.ReloadEntitlement();
        OnAdvance?.Invoke();
    }

    /// <summary>"Sign in" is the step's own primary action.</summary>
    public override bool Commit()
    {
        var account = Environment.Account;
        if (account is null) return false;

        // Claimed before the call, so the session that SignInAsync creates does not also trigger
        // SessionChanged's check.
        _checked = true;
        SetBusy(true);
        SetStatus(Loc.L("Signing in…"), StatusKind.Progress);

        // The three calls run in order, and the first failure stops the rest; RunAsync then
        // reports it and clears _checked so the user can retry.
        RunAsync(async () =>
        {
            await account.SignInAsync(_email.Text.Trim(), _password.Password);
            await account.ActivateAsync(ActivationTrigger.SignIn);
            await account.RefreshBalanceAsync();
        }, FinishSignIn);

        // Every path returns false, so the host stays on this step; FinishSignIn advances through
        // OnAdvance once the work succeeds.
        return false;
    }

    private void SignUp()
    {
        var account = Environment.Account;
        if (account is null) return;

        _checked = true;
        SetBusy(true);
        SetStatus(Loc.L("Creating your account…"), StatusKind.Progress);

        RunAsync(async () =>
        {
            var signedIn = await account.SignUpAsync(_email.Text.Trim(), _password.Password);
            // A false result becomes NeedsEmailConfirmation, so RunAsync shows a prompt in Success
            // colour instead of an error.
            if (!signedIn)
            {
                // Email confirmation is on: the account exists, but this PC cannot sign in yet.
                throw new NeedsEmailConfirmation();
            }

            await account.ActivateAsync(ActivationTrigger.SignIn);
            await account.RefreshBalanceAsync();
        }, FinishSignIn);
    }

    private void SignInWithGoogle()
    {
        var account = Environment.Account;
        if (account is null) return;

        // The identity provider only calls back over kaliread://, which Windows registers at
        // launch. If that registration failed, Google would finish and have nowhere to go, so
        // say so here rather than after a round trip through the browser.
        if (!AuthProtocolRegistration.EnsureRegistered())
        {
            SetStatus(Loc.L("Couldn't set up Google sign-in on this PC. Sign in with your email and password instead."), StatusKind.Failure);
            return;
        }

        try
        {
            // Cleared so that the session arriving from the browser passes SessionChanged's
            // _checked test.
            _checked = false;

            // A sign-in window, then the browser: Google refuses to authenticate inside an embedded
            // WebView (it rejects the embedded user agent as insecure). The window navigates to the
            // provider first so its address bar, padlock and accessible name identify the real site
            // rather than the app; the window owns waiting for the kaliread:// return (it reports
            // abandonment to the account), so this step only reports what it opened.
            SignInBrowserWindow.Open(GoogleOAuthFlow.AuthorizeUrl(account.GoogleSignIn.Begin()));
            SetStatus(Loc.L("Finish signing in in your browser, then come back here."), StatusKind.Progress);
        }
        catch (Exception ex)
        {
            Diagnostics.Log("[setup] could not open the browser for Google sign-in: " + ex);
            SetStatus(Loc.L("Couldn't open your browser. Sign in with your email and password instead."), StatusKind.Failure);
        }
    }

    /// <summary>Runs <paramref name="work"/> and reports the outcome on the status line.</summary>
    private async Task RunAsync(Func<Task> work, Action onSuccess)
    {
        // Every outcome clears _busy first, so the buttons are usable again before the status
        // changes or the flow moves on.
        try
        {
            await work();
            SetBusy(false);
            onSuccess();
        }
        catch (NeedsEmailConfirmation)
        {
            SetBusy(false);
            // Cleared so that a later session, from a retry or from the browser, is checked
            // afresh.
            _checked = false;
            SetStatus(Loc.L("Check your email to confirm your account, then sign in."), StatusKind.Success);
        }
        catch (Exception ex)
        {
            SetBusy(false);
            _checked = false;
            SetStatus(SetupCloudErrors.Message(ex), StatusKind.Failure);
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        // Only this step's two buttons are set here. The host's primary button follows
        // CanContinue, which reads _busy again when OnStateChanged fires.
        _signUp.IsEnabled = _google.IsEnabled = !busy;
        OnStateChanged?.Invoke();
    }

    private void SetStatus(string text, StatusKind kind = StatusKind.Progress)
    {
        _statusKind = kind;
        AnnouncingStatus.Set(_status, text, kind);
    }

    /// <summary>Sign-up succeeded but produced no session: the project gates sign-in on email confirmation.</summary>
    private sealed class NeedsEmailConfirmation : Exception;
}
