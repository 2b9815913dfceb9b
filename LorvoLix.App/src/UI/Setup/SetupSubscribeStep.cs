/*
 * Offers a signed-in reader who has no active subscription three things: open the pricing page in
 * the browser, switch accounts, or ask for the subscription to be checked again. The host's
 * primary button calls Commit, which starts CheckAgain and keeps the step in place. CheckAgain
 * advances only when the reloaded context reports a subscription; otherwise it explains why on the
 * status line. Switching accounts signs out, then reloads the entitlement and advances. SetBusy
 * and SetStatus work as in the sign-in step: _busy gates Continue and both buttons, and the stored
 * status kind lets Lay recolour the status line after a rebuild.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows;
using System.Windows.Controls;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Localization;

namespace LorvoLix.App.UI.Setup;

/// <summary>
/// Reached when the account has no active subscription. The signed-in email is shown so the reader
/// can tell they are on the right account.
/// </summary>
internal sealed class SetupSubscribeStep : SetupStepView
{
    /// <summary>
    /// Not readonly: Lay replaces both buttons on every repaint through Remade.
    /// </summary>
    private KrButton _open;
    private KrButton _other;

    private bool _busy;

    private StatusKind _statusKind;
    /// <summary>
    /// Made once and detached into each rebuilt page, so a message survives a repaint.
    /// </summary>
    private readonly TextBlock _status = new()
    {
        TextWrapping = TextWrapping.Wrap,
        MaxWidth = ContentWidth,
        Margin = new Thickness(0, 12, 0, 0),
    };

    public SetupSubscribeStep(SetupEnvironment environment) : base(environment)
    {
        AutomationProperties.SetName(_status, Loc.L("Status"));
        Lay();
    }

    public override void Repaint() => Lay();

    private void Lay()
    {
        var stack = Column();

        stack.Children.Add(Body(Loc.L("A subscription unlocks LorvoLix: reading the screen aloud, translation, nikud, the dyslexia reading pane and the premium Hebrew voices. Documents and saving a reading as audio come with the higher plans.")));

        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        _open = Remade(_open, new KrButton(Loc.L("Open the subscription page"), KrButtonKind.Secondary, KrButtonSize.Regular), OpenPricing);
        _other = Remade(_other, new KrButton(Loc.L("Use a different account"), KrButtonKind.Plain, KrButtonSize.Regular), UseDifferentAccount);
        _open.Margin = KrLayout.After(12);
        row.Children.Add(_open);
        row.Children.Add(_other);
        stack.Children.Add(row);

        // With no account the argument is null; the note is added only when RefusalNote returns
        // text.
        var refusal = FreeTrial.RefusalNote(Environment.Account?.State.Current.TrialRefusal);
        if (refusal is not null) stack.Children.Add(Note(refusal));

        stack.Children.Add(Note(Loc.L("Once a subscription is activated, LorvoLix keeps working for 14 days without an internet connection.")));

        stack.Children.Add(Detached(_status));

        if (_status.Text.Length > 0) _status.Foreground = AnnouncingStatus.Ink(_statusKind);

        Content = stack;
    }

    public override string StepTitle => Loc.L("No active subscription");

    public override string StepSubtitle
    {
        get
        {
            var email = Environment.Account?.State.Current.Email;
            // A null or empty email gives no subtitle rather than one with a blank in it.
            return string.IsNullOrEmpty(email) ? null : Loc.L("Signed in as {0}", email);
        }
    }

    public override string ContinueTitle => Loc.L("I've subscribed, check again");

    public override bool CanContinue => !_busy;

    public override bool AllowsBack => false;

    private void OpenPricing()
    {
        try
        {
            Process.Start(new ProcessStartInfo(CloudConfig.PricingUrl.ToString()) { UseShellExecute = true });
            // The message quotes ContinueTitle, so the instruction always matches the wording on
            // the button.
            SetStatus(Loc.L("Come back here once you have subscribed, then press “{0}”.", ContinueTitle), StatusKind.Progress);
        }
        catch (Exception ex)
        {
            Diagnostics.Log("[setup] could not open the pricing page: " + ex);
            // The address is shown so the reader can open the page by hand.
            SetStatus(Loc.L("Couldn't open your browser. The subscription page is at {0}", CloudConfig.PricingUrl), StatusKind.Failure);
        }
    }

    /// <summary>
    /// Signs out and reloads the entitlement before moving on.
    /// </summary>
    private async void UseDifferentAccount()
    {
        var account = Environment.Account;
        if (account is null) return;

        SetBusy(true);
        // A failed sign-out is only logged; the step still reloads and advances with whatever
        // account state remains.
        try { await account.SignOutAsync(); }
        catch (Exception ex) { Diagnostics.Log("[setup] sign-out failed: " + ex); }

        SetBusy(false);
        Environment.ReloadEntitlement();
        OnAdvance?.Invoke();
    }

    /// <summary>Checks the subscription again; the step stays in place until the check has finished.</summary>
    public override bool Commit()
    {
        var account = Environment.Account;
        if (account is null) return false;

        SetBusy(true);
        SetStatus(Loc.L("Checking your subscription…"), StatusKind.Progress);

        // Not awaited, because Commit must return at once; CheckAgain catches the cloud calls'
        // failures itself and reports on the status line.
        CheckAgain(account);
        return false;
    }

    private async Task CheckAgain(CloudAccount account)
    {
        // The failure is held rather than reported at once, because the reloaded entitlement
        // decides the outcome: a failed call that still leaves a subscription showing advances
        // anyway.
        Exception failure = null;
        try
        {
            await account.ActivateAsync(ActivationTrigger.Subscribed);
            await account.RefreshBalanceAsync();
        }
        catch (Exception ex)
        {
            failure = ex;
        }

        SetBusy(false);
        // The reload must come before Context.IsSubscribed is read, or the check would see the
        // state from before activation.
        Environment.ReloadEntitlement();

        if (Environment.Context.IsSubscribed)
        {
            // Called with no text, it clears the status line before the step is left.
            SetStatus();
            OnAdvance?.Invoke();
            return;
        }

        // A cloud error takes precedence over the general "still not active" message, since it
        // says more about what went wrong.
        SetStatus(failure is not null
            ? SetupCloudErrors.Message(failure)
            : Loc.L("The subscription still isn't showing as active. If you have just paid, wait a moment and try again."), StatusKind.Failure);
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        // Only the step's own buttons are set here; the host's primary button follows CanContinue
        // once OnStateChanged fires.
        _open.IsEnabled = _other.IsEnabled = !busy;
        OnStateChanged?.Invoke();
    }

    private void SetStatus(string text = null, StatusKind kind = StatusKind.Progress)
    {
        _statusKind = kind;
        AnnouncingStatus.Set(_status, text, kind);
    }
}
