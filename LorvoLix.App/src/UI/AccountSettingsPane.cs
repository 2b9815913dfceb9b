/*
 * Shows and drives the account part of settings: a signed-out form and a signed-in summary live
 * under one root, and Refresh switches between them from the CloudAccount state snapshot. Build
 * creates the layout and wires the buttons. Loaded and Unloaded call Attach and Detach, which
 * subscribe to state changes and claim or release the Google sign-in outcome slot. Every network
 * action goes through Run, which sets the shared busy flag, disables the buttons, reports progress
 * and outcome in the status line and ends with Refresh. Refresh also reads the busy flag, so the
 * plan text and the visible buttons depend on whether an action is running.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Design;
using LorvoLix.Core.Licensing;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Tts.Cloud;
using Microsoft.Win32;

namespace LorvoLix.App.UI;

// The account section in settings. Signed out it shows the sign-in and sign-up form. Signed in it
// shows who the account belongs to, the plan it has and the buttons that choose or change a plan.
//
// This pane does not know how sign-in or the trial work. It asks CloudAccount and shows the answer.
internal sealed class AccountSettingsPane
{
    /// <summary>
    /// The source of every displayed fact. Refresh reads its State.Current snapshot each time
    /// rather than keeping copies.
    /// </summary>
    private readonly CloudAccount _account;
    /// <summary>
    /// Read through a delegate on every call, so the voice tier follows the current settings rather
    /// than the settings at construction.
    /// </summary>
    private readonly Func<AppSettings> _settings;

    private readonly TextBox _email;
    private readonly KrPasswordField _password;
    private readonly Button _signIn;
    private readonly Button _signUp;
    private readonly Button _google;
    /// <summary>
    /// Both _signedOut and _signedIn stay in the tree at once. Refresh collapses exactly one of
    /// them, based on IsSignedIn.
    /// </summary>
    private readonly StackPanel _signedOut;

    private readonly TextBlock _emailLabel;
    private readonly TextBlock _planLabel;
    private readonly TextBlock _balanceLabel;
    private readonly TextBlock _balanceCaption;
    private readonly Button _activate;
    private readonly Button _signOut;
    private readonly StackPanel _signedIn;

    // What shows in place of Activate once the trial has ended and there is no plan: having no plan
    // stops being a note under a row of buttons and becomes the only way forward.
    private readonly Button _choosePlanFirst;
    private readonly Button _activateQuiet;
    private readonly TextBlock _trialOver;
    private readonly TextBlock _needsPlanNote;
    /// <summary>
    /// Not readonly because Build creates this row. It is null until then, and ReflowButtons
    /// returns early on null.
    /// </summary>
    private StackPanel _accountButtons;

    private readonly Button _changePlan;

    // Opens the plans. When it hands back nothing, the upgrade page is opened instead.
    private readonly Func<Action> _openPlans;

    private readonly Button _choosePlan;
    private readonly TextBlock _trialNote;
    private readonly StackPanel _trialActions;
    /// <summary>
    /// The one status line for every action, written only through SetStatus.
    /// </summary>
    private readonly TextBlock _status;

    /// <summary>
    /// The state subscription. It is non-null only between Attach and Detach.
    /// </summary>
    private IDisposable _observation;
    /// <summary>
    /// True while Run has an action in flight. Run ignores new requests while it is set, and
    /// Refresh uses it to show the checking text and to hold back the expired layout.
    /// </summary>
    private bool _busy;

    // Hands the outcome of Google sign-in to this pane. GoogleSignInBroker holds the slot; this just
    // claims it.
    private Action<bool, string> _onOutcome;

    /// <summary>
    /// Creates every control up front, so Refresh, SetBusy and the handlers can reach them whether
    /// or not Build has laid them out. A missing openPlans becomes a delegate that returns null,
    /// which OpenPlans turns into the upgrade page.
    /// </summary>
    public AccountSettingsPane(CloudAccount account, Func<AppSettings> settings, Func<Action> openPlans = null) {
        _account = account;
        _settings = settings;
        _openPlans = openPlans ?? (() => null);

        _email = new TextBox { MinWidth = 260, MaxWidth = 360, HorizontalAlignment = HorizontalAlignment.Left };
        _password = new KrPasswordField(Loc.L("Password"), true) { MinWidth = 260, MaxWidth = 360, HorizontalAlignment = HorizontalAlignment.Left };
        _signIn = new KrButton(Loc.L("Sign in"), KrButtonKind.Primary, KrButtonSize.Regular);
        _signUp = new KrButton(Loc.L("Create account"), KrButtonKind.Secondary, KrButtonSize.Regular);
        _google = new KrButton(Loc.L("Sign in with Google"), KrButtonKind.Secondary, KrButtonSize.Regular);
        _signedOut = new StackPanel();

        _emailLabel = KrType.Text(string.Empty, KrTextStyle.Body, KrColor.OnSurface, bold: true);
        _planLabel = KrType.Text(string.Empty, KrTextStyle.Caption, KrColor.OnSurface, bold: true);
        _balanceLabel = KrType.Text(string.Empty, KrTextStyle.Caption, KrColor.OnSurface, bold: true);
        _balanceCaption = KrType.Text(string.Empty, KrTextStyle.Small, KrColor.OnSurfaceVariant, bold: true);
        _activate = new KrButton(Loc.L("Activate"), KrButtonKind.Primary, KrButtonSize.Regular);
        _signOut = new KrButton(Loc.L("Sign out"), KrButtonKind.Secondary, KrButtonSize.Regular);
        _signedIn = new StackPanel();

        _choosePlanFirst = new KrButton(Loc.L("Choose a Plan…"), KrButtonKind.Primary, KrButtonSize.Regular);
        _activateQuiet = new KrButton(Loc.L("Activate"), KrButtonKind.Secondary, KrButtonSize.Regular);
        _trialOver = KrType.Text(Loc.L("Your free trial has ended"), KrTextStyle.Body, KrColor.OnSurface, bold: true);
        _needsPlanNote = KrType.Text(Loc.L("To keep reading, choose a plan. When you come back to the app, it checks by itself."), KrTextStyle.Caption, KrColor.OnSurfaceVariant);

        _changePlan = new KrButton(Loc.L("Change Plan…"), KrButtonKind.Secondary, KrButtonSize.Regular);
        _choosePlan = new KrButton(Loc.L("Choose a Plan…"), KrButtonKind.Primary, KrButtonSize.Regular);
        _trialNote = KrType.Text(Loc.L("Subscribe now and the words you have left stay with you."), KrTextStyle.Small, KrColor.OnSurfaceVariant);
        _trialActions = new StackPanel();
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = KrLayout.Edges(4, 0, 4, 0) };
    }

    /// <summary>
    /// The delegate is called on every click, so the host decides each time: if it returns an
    /// action, that action runs; if it returns null, the upgrade page opens with "account" as the
    /// source.
    /// </summary>
    private void OpenPlans() => (_openPlans() ?? (() => PlansPage.OpenUpgrade(null, "account"))).Invoke();

    /// <summary>
    /// Lays out both halves and wires every handler. It ends with Refresh, so the first frame
    /// already matches the account state before Loaded fires Attach.
    /// </summary>
    public UIElement Build() {
        var root = new StackPanel();
        root.Loaded += (_, _) => Attach();
        root.Unloaded += (_, _) => Detach();

        KrTextField.Style(_email, Loc.L("Email"));

        _signedOut.Children.Add(Intro(Loc.L("Sign in to use the premium voices and premium OCR.")));

        var form = new KrSettingsSection(Loc.L("Sign in")) {
            Margin = KrLayout.Below(16),
        };
        var fields = new StackPanel { Margin = KrLayout.Pad(16, 12) };
        fields.Children.Add(Row(Loc.L("Email"), _email));
        fields.Children.Add(Row(Loc.L("Password"), _password));
        // The link reports its own problems through this pane's status line.
        var forgot = WebLink.ForgotPassword("account", SetStatus);
        if (!KrTheme.IsHighContrast) forgot.Foreground = KrColors.Brush(KrColor.Primary);
        forgot.Margin = KrLayout.Edges(-4, -4, 0, 0);
        fields.Children.Add(forgot);
        form.Add(fields);
        _signedOut.Children.Add(form);

        _signedOut.Children.Add(Buttons(_signIn, _signUp));
        var or = KrType.Text(Loc.L("or"), KrTextStyle.Small, KrColor.OnSurfaceVariant);
        or.Margin = KrLayout.Pad(0, 12);
        _signedOut.Children.Add(or);
        _signedOut.Children.Add(Buttons(_google));

        var identity = new StackPanel();
        identity.Children.Add(_emailLabel);
        _planLabel.Margin = KrLayout.Above(8);
        identity.Children.Add(_planLabel);
        _balanceLabel.Margin = KrLayout.Above(8);
        identity.Children.Add(_balanceLabel);
        _balanceCaption.Margin = KrLayout.Above(2);
        identity.Children.Add(_balanceCaption);
        _trialOver.TextWrapping = TextWrapping.Wrap;
        _trialOver.Margin = KrLayout.Above(8);
        identity.Children.Add(_trialOver);
        _needsPlanNote.TextWrapping = TextWrapping.Wrap;
        _needsPlanNote.Margin = KrLayout.Above(4);
        identity.Children.Add(_needsPlanNote);

        _signedIn.Children.Add(new KrCard(identity) {
            Margin = KrLayout.Below(16),
        });
        _trialNote.TextWrapping = TextWrapping.Wrap;
        _trialNote.Margin = KrLayout.Edges(4, 8, 4, 16);
        _trialActions.Children.Add(Buttons(_choosePlan));
        _trialActions.Children.Add(_trialNote);
        _signedIn.Children.Add(_trialActions);
        // All five account buttons sit in one row in a fixed order. Refresh only changes which of
        // them are collapsed and then respaces the row.
        _accountButtons = Buttons(_choosePlanFirst, _activate, _activateQuiet, _changePlan, _signOut);
        _signedIn.Children.Add(_accountButtons);

        _status.Margin = KrLayout.Edges(4, 16, 4, 0);

        root.Children.Add(_signedOut);
        root.Children.Add(_signedIn);
        root.Children.Add(_status);

        _choosePlan.Click += (_, _) => OpenPlans();
        _choosePlanFirst.Click += (_, _) => OpenPlans();
        _changePlan.Click += (_, _) => OpenPlans();
        _signIn.Click += (_, _) => SignIn();
        _google.Click += (_, _) => SignInWithGoogle();
        // Sign-up checks the fields here. Sign-in checks them inside SignIn, because the Enter key
        // reaches SignIn too.
        _signUp.Click += (_, _) => { if (HasCredentials()) SignUp(); };
        _email.KeyDown += SubmitOnEnter;
        _password.KeyDown += SubmitOnEnter;
        // One handler is shared by both Activate buttons. It activates and then reloads the
        // balance, so the credit shown after success is the figure after activation. A failure in
        // either step ends in the failure message.
        RoutedEventHandler activate = (_, _) => Run(Loc.L("Activating…"),
            async ct => {
                await _account.ActivateAsync(ActivationTrigger.UserRequest, ct).ConfigureAwait(false);
                await _account.RefreshBalanceAsync(ct).ConfigureAwait(false);
            },
            success: Loc.L("Premium unlocked."));
        _activate.Click += activate;
        _activateQuiet.Click += activate;
        _signOut.Click += (_, _) => {
            if (!ConfirmSignOut()) return;
            // No progress or success text is given. The final Refresh in Run redraws from whatever
            // state sign-out leaves.
            Run(null, ct => _account.SignOutAsync(ct));
        };

        Refresh();
        return root;
    }

    /// <summary>
    /// The ??= keeps one subscription and one outcome delegate across repeated loads. Keeping the
    /// same delegate instance is what lets Detach tell whether the broker still holds this pane's
    /// delegate. The closing Refresh picks up anything that changed while the pane was unloaded.
    /// </summary>
    private void Attach() {
        _observation ??= _account.State.Observe(_ => Refresh());
        _onOutcome ??= (bool ok, string message) => {
            SetStatus(message, ok ? StatusKind.Success : StatusKind.Failure);
            Refresh();
        };
        // Taken again on each open rather than once, because another Settings pane could have taken
        // it since this one was built.
        GoogleSignInBroker.OnOutcome = _onOutcome;
        Refresh();
    }

    // Called when another tab of the cloud page shows this one again. The outcome is shown more than
    // once, so what it said while another tab was open is taken down.
    public void ClearStatus() => SetStatus(null, StatusKind.Failure);

    /// <summary>
    /// Can run more than once. The subscription is disposed and cleared, so a later Attach
    /// subscribes again.
    /// </summary>
    public void Detach() {
        _observation?.Dispose();
        _observation = null;

        // Lets go of the broker only if this pane never claimed it or still holds it: a newer pane
        // may already have taken it.
        if (_onOutcome is null || ReferenceEquals(GoogleSignInBroker.OnOutcome, _onOutcome)) {
            GoogleSignInBroker.Release();
        }
    }

    // Refreshes the balance when the page opens. Enough people ask for this page that the account
    // being in sync when they look at it beats saving one network call.
    public void RefreshInBackground() {
        // Runs on the thread pool and is not awaited, so opening the page is not held up. A
        // failure is only logged, and the pane keeps what it already showed.
        _ = System.Threading.Tasks.Task.Run(async () => {
            try { await _account.RefreshBalanceAsync().ConfigureAwait(false); }
            catch (Exception e) { Diagnostics.Log("[account] background refresh failed: " + e); }
        });
    }

    /// <summary>
    /// Redraws everything from one snapshot so the parts agree. Example: signed in, trial ended, no
    /// plan, NeedsPlan true and nothing running. The plan line reads No active subscription in the
    /// error colour. The note, Choose a Plan and the quiet Activate show. Activate and Change Plan
    /// hide, and both balance lines collapse.
    /// </summary>
    private void Refresh() {
        var snapshot = _account.State.Current;
        _signedOut.Visibility = snapshot.IsSignedIn ? Visibility.Collapsed : Visibility.Visible;
        _signedIn.Visibility = snapshot.IsSignedIn ? Visibility.Visible : Visibility.Collapsed;

        _emailLabel.Text = string.IsNullOrEmpty(snapshot.Email)
            ? Loc.L("Signed in")
            : Loc.L("Signed in as {0}", snapshot.Email);

        // Active first: while the trial lasts there is no plan at all and the person has nothing to
        // pay, so the state they are shown is the good news rather than the absence of a plan.
        bool trial = snapshot.IsTrialActive(DateTimeOffset.UtcNow);
        _trialActions.Visibility = trial ? Visibility.Visible : Visibility.Collapsed;
        if (trial) {
            _planLabel.Text = FreeTrial.BannerLine(snapshot.TrialEndsAt!.Value, DateTimeOffset.UtcNow);
            _planLabel.Foreground = Ink(KrColor.OnSurface);
        } else if (!string.IsNullOrEmpty(snapshot.Plan)) {
            _planLabel.Text = Loc.L("Plan: {0}", PlanLabel(snapshot.Plan));
            _planLabel.Foreground = Ink(KrColor.OnSurface);
        } else if (_busy) {
            _planLabel.Text = Loc.L("Checking your subscription…");
            _planLabel.Foreground = Ink(KrColor.OnSurfaceVariant);
        } else {
            _planLabel.Text = Loc.L("No active subscription");
            _planLabel.Foreground = Ink(KrColor.Error);
        }

        // Once the trial is over and there is no plan there is no balance to show either, and the
        // note underneath is what tells the person what to do about it.
        bool expired = snapshot.NeedsPlan(DateTimeOffset.UtcNow) && !_busy;
        _needsPlanNote.Visibility = expired ? Visibility.Visible : Visibility.Collapsed;
        _trialOver.Visibility = expired && snapshot.TrialOver ? Visibility.Visible : Visibility.Collapsed;
        _choosePlanFirst.Visibility = _activateQuiet.Visibility = expired ? Visibility.Visible : Visibility.Collapsed;
        _activate.Visibility = expired ? Visibility.Collapsed : Visibility.Visible;
        // Change Plan needs a plan and no trial. Example: with a plan set, no trial and not
        // expired, it shows between Activate and Sign out.
        _changePlan.Visibility = !trial && !expired && !string.IsNullOrEmpty(snapshot.Plan)
            ? Visibility.Visible : Visibility.Collapsed;
        // Respaces the row after the visibility changes above, so the first visible button has no
        // leading gap.
        ReflowButtons(_accountButtons);

        // Runs before the expired check below. That check then collapses both balance lines and
        // overrides whatever caption visibility this call set.
        RefreshBalanceLabels(snapshot);

        if (expired) {
            _balanceLabel.Visibility = _balanceCaption.Visibility = Visibility.Collapsed;
        } else {
            _balanceLabel.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Picks the text and colour of the balance lines. During an active trial with a known balance
    /// it speaks in premium words; otherwise it chooses by the balance kind.
    /// </summary>
    private void RefreshBalanceLabels(CloudAccountState.Snapshot snapshot) {
        var tier = CurrentTier();
        _balanceCaption.Text = Loc.L("Pages and hours are estimated for the {0}.", TierName(tier));

        if (snapshot.IsTrialActive(DateTimeOffset.UtcNow) && snapshot.Balance is { Kind: CreditBalanceState.BalanceKind.Known } trialBalance) {
            // A known balance with no credit value counts as zero. It reads as used up whenever
            // PremiumWords gives zero or less.
            decimal trialCredits = trialBalance.Credits.GetValueOrDefault();
            bool used = FreeTrial.PremiumWords(trialCredits) <= 0;
            _balanceLabel.Text = used
                ? Loc.L("The premium-voice words are used up. Reading goes on with the on-device voice until the trial ends.")
                : FreeTrial.PremiumWordsLeftPhrase(trialCredits);
            _balanceLabel.Foreground = Ink(used ? KrColor.Error : KrColor.OnSurface);
            _balanceCaption.Visibility = Visibility.Collapsed;
            return;
        }

        switch (snapshot.Balance) {
            case { Kind: CreditBalanceState.BalanceKind.NeedsSignIn }:
                _balanceLabel.Text = Loc.L("Remaining: unknown. Your session expired. Sign out, then sign in again.");
                _balanceLabel.Foreground = Ink(KrColor.Error);
                _balanceCaption.Visibility = Visibility.Collapsed;
                break;
            case { Kind: CreditBalanceState.BalanceKind.Known } known:
                decimal credits = known.Credits.GetValueOrDefault();
                _balanceLabel.Text = Loc.L("Remaining: {0}",
                    CreditDisplay.Summary(credits, tier, snapshot.MonthlyAllotment));
                // Example: with 12 percent left the line turns the error colour, and with 40
                // percent it does not. With no percentage, only zero or negative credit turns it
                // red.
                var pct = CreditDisplay.PercentRemaining(credits, snapshot.MonthlyAllotment);
                bool low = pct is <= 15 || (pct is null && credits <= 0);
                _balanceLabel.Foreground = Ink(low ? KrColor.Error : KrColor.OnSurface);
                _balanceCaption.Visibility = Visibility.Visible;
                break;
            // Any other kind, including a null balance, shows unknown without the alarm colour.
            default:
                _balanceLabel.Text = Loc.L("Remaining: unknown");
                _balanceLabel.Foreground = Ink(KrColor.OnSurface);
                _balanceCaption.Visibility = Visibility.Collapsed;
                break;
        }
    }

    // Follows the setting as the person changes it, because the price depends on which voice is
    // chosen and the caption would otherwise say one thing and the voices mean another.
    private ProxyTtsTier CurrentTier() =>
        _settings().TtsEngine == TtsEngineKind.LorvoLixPremium ? ProxyTtsTier.Premium : ProxyTtsTier.Standard;

    private static string TierName(ProxyTtsTier tier) => tier == ProxyTtsTier.Premium
        ? Loc.L("Premium voice")
        : Loc.L("Standard voice");

    // The names the plans are shown by everywhere else. The raw value is only a last resort, for a
    // plan this build has never heard of.
    private static string PlanLabel(string plan)
        => (SubscriptionPlans.Named(plan) is { } known ? SubscriptionPlans.DisplayName(known) : null) ?? plan;

    /// <summary>
    /// Enter in either the email or the password field submits sign-in. Marking the key handled
    /// stops it from being processed further.
    /// </summary>
    private void SubmitOnEnter(object sender, KeyEventArgs e) {
        if (e.Key != Key.Return) return;
        e.Handled = true;
        SignIn();
    }

    /// <summary>
    /// The email is trimmed. The password is sent exactly as typed.
    /// </summary>
    private void SignIn() {
        if (!HasCredentials()) return;
        Run(Loc.L("Signing in…"), ct => _account.SignInAsync(_email.Text.Trim(), _password.Password, ct));
    }

    // Opens the browser for Google sign-in. The outcome is shown when the sign-in comes back through
    // GoogleSignInBroker.
    private void SignInWithGoogle() {
        // The sign-in link handler must be registered before the browser opens. If registration
        // fails, Begin is never called.
        if (!LorvoLix.App.Platform.AuthProtocolRegistration.EnsureRegistered()) {
            SetStatus(Loc.L("Couldn't set up Google sign-in on this PC. Sign in with your email and password instead."), StatusKind.Failure);
            return;
        }
        try {
            // Begin is called only after registration has worked, and its result goes into the
            // authorize address that the window opens.
            LorvoLix.App.Platform.SignInBrowserWindow.Open(GoogleOAuthFlow.AuthorizeUrl(_account.GoogleSignIn.Begin()));
        } catch (Exception e) {
            Diagnostics.Log("[account] could not open the browser for Google sign-in: " + e);
            SetStatus(Loc.L("Couldn't open your browser. Sign in with your email and password instead."), StatusKind.Failure);
            return;
        }
        // Reported as progress, not success. The real outcome arrives later through the delegate
        // that Attach gave the broker.
        SetStatus(Loc.L("Finish signing in with Google in your browser. This window updates by itself."), StatusKind.Progress);
    }

    /// <summary>
    /// Checks the email before the password and focuses the first empty field, so only one message
    /// shows at a time. Whitespace alone counts as no email, but a password made of spaces passes.
    /// </summary>
    private bool HasCredentials() {
        if (_email.Text.Trim().Length == 0) {
            SetStatus(Loc.L("Enter the email address for your account."), StatusKind.Failure);
            _email.Focus();
            return false;
        }
        if (_password.Password.Length == 0) {
            SetStatus(Loc.L("Enter your password."), StatusKind.Failure);
            _password.FocusInput();
            return false;
        }
        return true;
    }

    // A sign-up that is not confirmed yet is waiting for email verification, which is the normal case.
    private void SignUp() {
        // An unconfirmed sign-up is reported by throwing. Run's ConfirmationRequired branch then
        // shows the check-your-email note instead of taking the success path, and the password is
        // kept.
        Run(Loc.L("Creating your account…"), async ct => {
            bool confirmed = await _account.SignUpAsync(_email.Text.Trim(), _password.Password, ct).ConfigureAwait(false);
            if (!confirmed) throw new ConfirmationRequired();
        });
    }

    private bool ConfirmSignOut() {
        // The trial lives on the account, not on this computer, so signing out does not lose it.
        int? choice = KrDialog.Ask(
            System.Windows.Window.GetWindow(_signOut),
            Loc.L("Sign out"),
            Loc.L("Sign out"),
            _account.State.Current.IsTrialActive(DateTimeOffset.UtcNow)
                ? Loc.L("You will need to sign in again to read. Your free trial stays on your account.")
                : Loc.L("You will need to sign in again to read. The offline access that lets LorvoLix work for 14 days without an internet connection is removed as well."),
            [
                new KrDialogChoice(Loc.L("Sign out"), KrButtonKind.Destructive),
                new KrDialogChoice(Loc.L("Cancel"), KrButtonKind.Secondary) { IsDefault = true, IsCancel = true },
            ]);
        // Only the first choice, Sign out, returns true. Cancel, or any other answer including
        // null, keeps the session.
        return choice == 0;
    }

    /// <summary>
    /// The busy guard drops a second click while an action runs. Run is only started from UI
    /// handlers, so the await resumes on the UI thread, and the status and Refresh calls after it
    /// update the controls there. The ConfigureAwait calls inside actions affect only their own
    /// steps. The password is cleared only after success. The finally block always re-enables the
    /// buttons and redraws.
    /// </summary>
    private async void Run(string busyMessage, Func<CancellationToken, System.Threading.Tasks.Task> action, string success = null) {
        if (_busy) return;
        SetBusy(true);
        if (busyMessage is not null) SetStatus(busyMessage, StatusKind.Progress);
        try {
            await action(CancellationToken.None);
            // When no success text is given, null goes to the status line with the default kind.
            SetStatus(success, success is null ? default : StatusKind.Success);
            _password.Clear();
        } catch (ConfirmationRequired) {
            SetStatus(Loc.L("Check your email to confirm the account, then sign in."), StatusKind.Progress);
        } catch (Exception e) {
            Diagnostics.Log("[account] " + e);
            SetStatus(Message(e), StatusKind.Failure);
        } finally {
            SetBusy(false);
            Refresh();
        }
    }

    /// <summary>
    /// Change Plan and the trial row's Choose a Plan stay enabled while busy, because opening the
    /// plans is not a Run action.
    /// </summary>
    private void SetBusy(bool busy) {
        _busy = busy;
        _signIn.IsEnabled = _signUp.IsEnabled = _google.IsEnabled =
            _activate.IsEnabled = _activateQuiet.IsEnabled = _choosePlanFirst.IsEnabled = _signOut.IsEnabled = !busy;
    }

    /// <summary>
    /// Every message goes through AnnouncingStatus. The default kind is Failure, so a caller that
    /// leaves out the kind reports an error.
    /// </summary>
    private void SetStatus(string text, StatusKind kind = StatusKind.Failure) {
        AnnouncingStatus.Set(_status, text, kind);
    }

    /// <summary>
    /// Turns known auth and activation failures into plain messages. Anything else gets the generic
    /// retry text. A NeedsConfirmation failure shows the same words as ConfirmationRequired, but
    /// marked as a failure.
    /// </summary>
    private static string Message(Exception error) => error switch {
        SupabaseAuthException { Kind: AuthFailure.Unauthorized } => Loc.L("Incorrect email or password."),
        SupabaseAuthException { Kind: AuthFailure.NeedsConfirmation } => Loc.L("Check your email to confirm the account, then sign in."),
        SupabaseAuthException { Kind: AuthFailure.Conflict } => Loc.L("That email already has an account. Sign in instead."),
        SupabaseAuthException { Kind: AuthFailure.WeakPassword } => Loc.L("Choose a longer password, at least six characters."),
        SupabaseAuthException { Kind: AuthFailure.Transport } => Loc.L("Couldn't reach the server. Check your connection and try again."),
        SupabaseAuthException { Kind: AuthFailure.SessionInvalid or AuthFailure.SessionExpired } => Loc.L("Your sign-in has expired. Please sign in again."),
        ActivationException { Kind: ActivationFailure.NotEntitled } => Loc.L("No active subscription on this account."),
        ActivationException { Kind: ActivationFailure.Transport } => Loc.L("Couldn't reach the server. Check your connection and try again."),
        _ => Loc.L("Something went wrong. Please try again."),
    };

    /// <summary>
    /// In high contrast every token gives the system window text brush. Error and muted colours
    /// then look the same, and the words carry the meaning.
    /// </summary>
    private static Brush Ink(KrColor token) =>
        KrTheme.IsHighContrast ? SystemColors.WindowTextBrush : KrColors.Brush(token);

    private static TextBlock Intro(string text) {
        var block = KrType.Text(text, KrTextStyle.Small, KrColor.OnSurfaceVariant);
        block.Margin = KrLayout.Edges(4, 0, 4, 16);
        return block;
    }

    private static StackPanel Row(string caption, UIElement control) {
        var column = new StackPanel { Margin = KrLayout.Below(12) };
        var label = KrType.Text(caption, KrTextStyle.Small, KrColor.OnSurfaceVariant);
        label.Margin = KrLayout.Below(4);
        column.Children.Add(label);
        // The caption above the field is not bound to it for a screen reader, so say which field
        // this is.
        AutomationProperties.SetName(control, caption);
        column.Children.Add(control);
        return column;
    }

    // The account buttons keep their order as the trial comes and goes. Visibility.Collapsed takes a
    // control out of the row but leaves Margin, so the same buttons re-space themselves around
    // whichever ones are collapsed rather than carrying the gaps of the layout they were built in.
    private static void ReflowButtons(StackPanel row) {
        if (row is null) return;
        bool first = true;
        foreach (var child in row.Children) {
            if (child is not FrameworkElement f || f.Visibility == Visibility.Collapsed) continue;
            // Example: not expired, no trial and a plan set. Activate gets no margin, and Change
            // Plan and Sign out each get the 8 gap before them.
            f.Margin = first ? new Thickness(0) : KrLayout.Before(8);
            first = false;
        }
    }

    /// <summary>
    /// Puts the 8 gap before every child except the first. ReflowButtons later redoes this spacing
    /// once some buttons are collapsed.
    /// </summary>
    private static StackPanel Buttons(params UIElement[] children) {
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        foreach (var child in children) {
            if (child is FrameworkElement f && row.Children.Count > 0) f.Margin = KrLayout.Before(8);
            row.Children.Add(child);
        }
        return row;
    }

    /// <summary>
    /// A private signal, never shown as an error. Run catches it before the general handler, so an
    /// unconfirmed sign-up reads as a next step.
    /// </summary>
    private sealed class ConfirmationRequired : Exception;
}
