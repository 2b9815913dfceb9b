/*
 * Builds a feedback form whose Send button validates a reply address and a message, then posts
 * them through ContactClient with a subject taken from the chosen kind and a footer naming the app
 * and Windows versions. Build must run before the form is used: it fills the kind menu, lays out
 * the rows and hooks Loaded and Unloaded. While the form is loaded it observes the account state
 * and keeps the email field prefilled with the signed-in address. _busy and the Send button's
 * enabled state keep a second send from starting while one is still awaited.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Telemetry;
using System.Windows.Threading;

namespace LorvoLix.App.UI;

/// <summary>
/// The Feedback module of the Cloud settings pane: kind, reply address, message.
/// - Type menu (Bug / Feature / Other)
/// - Email × Message in section
/// - Send under the section
/// - Status line and version and reward notes
/// </summary>
public sealed class FeedbackSettingsPane
{
    /// <summary>The kind of message being sent.</summary>
    private enum FeedbackKind { Bug, Feature, Other }

    private readonly CloudAccount _account;
    private readonly ContactClient _client;

    /// <summary>Feedback kind combo.</summary>
    private readonly KrDropdown _typeCombo;

    /// <summary>Reply-to address field.</summary>
    private readonly TextBox _email;

    /// <summary>Message body field.</summary>
    private readonly TextBox _message;

    private readonly Button _send;
    private readonly TextBlock _status;

    /// <summary>
    /// True from just before SendAsync until it completes or fails. Send returns at once while it
    /// is set.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// The address this pane last wrote into the email field, or null. It lets ApplyAccount tell an
    /// address it wrote itself from one the user typed.
    /// </summary>
    private string? _prefilledEmail;
    /// <summary>
    /// The account-state subscription, held only while the form is loaded.
    /// </summary>
    private IDisposable? _observation;

    /// <summary>Wires the pane; a null <paramref name="account"/> keeps it offline and unprefilled.</summary>
    public FeedbackSettingsPane(CloudAccount? account = null, ContactClient? client = null)
    {
        _typeCombo = new KrDropdown(Loc.L("Type")) { MinWidth = 280 };

        _email = new TextBox { MaxWidth = 420, HorizontalAlignment = HorizontalAlignment.Left };

        _message = new TextBox
        {
            Height = 130,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalContentAlignment = VerticalAlignment.Top
        };

        _send = new KrButton(Loc.L("Send"), KrButtonKind.Primary);
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = KrLayout.Edges(4, 16, 4, 0) };

        _account = account!;
        _client = client ?? new ContactClient();
    }

    public UIElement Build()
    {
        // Description stack
        var stack = new StackPanel
        {
            Children =
            {
                Note(Loc.L("Report a bug or suggest a feature. It goes straight to our support inbox."), above: 0, below: 16)
            }
        };

        // Kind options
        _typeCombo.Add(Loc.L("Bug report from LorvoLix"), FeedbackKind.Bug);
        _typeCombo.Add(Loc.L("Feature idea for LorvoLix"), FeedbackKind.Feature);
        _typeCombo.Add(Loc.L("Message from LorvoLix"), FeedbackKind.Other);
        _typeCombo.Select(FeedbackKind.Bug);

        // Fields — KrTextField.Style (Email and Message labels)
        KrTextField.Style(_email, Loc.L("Email"));
        KrTextField.Style(_message, Loc.L("Message"));

        // One section: Type, Email, Message rows
        var form = new KrSettingsSection(Loc.L("Feedback")) { Margin = KrLayout.Below(16) };
        form.Title.Visibility = Visibility.Collapsed;
        var rows = new StackPanel { Margin = KrLayout.Pad(16, 12) };
        rows.Children.Add(Row(Loc.L("Type"), _typeCombo));
        rows.Children.Add(Row(Loc.L("Email"), _email));
        rows.Children.Add(Row(Loc.L("Message"), _message));
        form.Add(rows);
        stack.Children.Add(form);

        // Send below section
        stack.Children.Add(_send);
        stack.Children.Add(_status);
        stack.Children.Add(Note(Loc.L("Your app version and Windows version are sent automatically, to help track down bugs."), above: 16));
        stack.Children.Add(Note(Loc.L("If we build your idea, we may thank you with a free month."), above: 4));

        // Loaded and Unloaded may fire more than once as the pane is shown and hidden, so
        // subscribing and unsubscribing follow them.
        _send.Click += (_, _) => Send();
        stack.Loaded += (_, _) => Attach();
        stack.Unloaded += (_, _) => Detach();
        // Prefills right away from the current snapshot, before the form is loaded, so the field
        // is not blank on first show.
        ApplyAccount(_account?.State.Current);
        return stack;
    }

    private void Attach()
    {
        if (_account is null) { return; }
        // `??=` keeps a repeated Loaded from adding a second subscription. The callback may run
        // off the UI thread, so it marshals to the field's dispatcher before touching the text.
        _observation ??= _account.State.Observe(snapshot =>
        {
            if (_email.Dispatcher.CheckAccess()) { ApplyAccount(snapshot); }
            else { _ = _email.Dispatcher.BeginInvoke(() => ApplyAccount(snapshot)); }
        });
        // Catches account changes made while the form was unloaded and no subscription was active.
        ApplyAccount(_account.State.Current);
    }

    private void Detach()
    {
        _observation?.Dispose();
        _observation = null;
    }

    /// <summary>Prefills the (still empty or still prefilled) address from a fresh account snapshot.</summary>
    internal void ApplyAccount(CloudAccountState.Snapshot? snapshot)
    {
        // Only a signed-in snapshot with a non-empty email counts. A null snapshot, a signed-out
        // one or an empty address all take the clearing branch.
        string? account = snapshot is { IsSignedIn: true } && snapshot.Email is { Length: > 0 } ? snapshot.Email : null;
        if (account is not null)
        {
            if (_email.Text.Length == 0 || _email.Text == _prefilledEmail) { _email.Text = account; }
            // Records the prefill only when the field really shows the account address, so an
            // address the user typed is never later mistaken for a prefill.
            if (_email.Text == account) { _prefilledEmail = account; }
        }
        else if (_prefilledEmail is not null)
        {
            // On sign-out the field is cleared only if it still holds the prefill. The marker is
            // dropped in both cases.
            if (_email.Text == _prefilledEmail) { _email.Clear(); }
            _prefilledEmail = null;
        }
    }

    // Exposed for headless GUI tests.
    internal string EmailText { get => _email.Text; set => _email.Text = value; }

    private async void Send()
    {
        // Re-entry guard: Send is async void and the await below lets further clicks run before it
        // finishes.
        if (_busy) { return; }

        string email = _email.Text.Trim();
        if (!LooksLikeEmail(email))
        {
            SetStatus(Loc.L("Enter a valid email address."), StatusKind.Failure);
            _email.Focus();
            return;
        }

        string message = _message.Text.Trim();
        if (message.Length < 10)
        {
            SetStatus(Loc.L("Write at least 10 characters before sending."), StatusKind.Failure);
            _message.Focus();
            return;
        }

        // The app's version and the Windows build are appended on every feedback
        // message: they help match a report to what the app actually did.
        string subject = Loc.L(SubjectKey(_typeCombo.Value is FeedbackKind k ? k : FeedbackKind.Other));
        // A Value that is not a FeedbackKind falls back to Other. The subject is localised from
        // the same text used for the menu labels.
        string name = DeriveName(email);
        string composed = message + Loc.L("\n\nSent from LorvoLix {0} · {1}", TelemetryService.DefaultAppVersion(), TelemetryService.DefaultOsVersion());

        SetBusy(true);
        SetStatus(Loc.L("Sending…"), StatusKind.Progress);
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the status and message updates
            // below need.
            await _client.SendAsync(name, email, subject, composed).ConfigureAwait(true);
            SetStatus(Loc.L("Thanks, sent."), StatusKind.Success);
            // Only a successful send clears the message. On failure the text and the address stay
            // for a retry.
            _message.Clear();
        }
        catch (Exception error)
        {
            Diagnostics.Log("[feedback] " + error);
            SetStatus(Message(error), StatusKind.Failure);
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// The returned strings are localisation keys, identical to the kind labels added in Build.
    /// </summary>
    private static string SubjectKey(FeedbackKind kind) => kind switch
    {
        FeedbackKind.Bug => "Bug report from LorvoLix",
        FeedbackKind.Feature => "Feature idea for LorvoLix",
        _ => "Message from LorvoLix"
    };

    /// <summary>Derives a display name from the local part of the email (max 200 chars).</summary>
    private static string DeriveName(string email)
    {
        int at = email.IndexOf('@');
        string localPart = at > 0 ? email[..at] : string.Empty;
        if (localPart.Length == 0) { return Loc.L("LorvoLix user"); }
        // Local parts longer than 200 characters are cut to their first 200.
        return localPart.Length <= 200 ? localPart : localPart[..200];
    }

    private static bool LooksLikeEmail(string email)
    {
        // A loose shape check. It rejects an empty string, anything over 320 characters and
        // anything with a space, then requires a non-leading '@' and a '.' after it.
        if (email.Length is 0 or > 320 || email.Contains(' ')) { return false; }
        int at = email.IndexOf('@');
        if (at <= 0) { return false; }
        int dot = email.IndexOf('.', at);
        return dot > at + 1 && dot < email.Length - 1;
    }

    /// <summary>
    /// Disabling the button mirrors _busy, so the user sees that a send is under way.
    /// </summary>
    private void SetBusy(bool busy) { _busy = busy; _send.IsEnabled = !busy; }

    private void SetStatus(string text, StatusKind kind) => AnnouncingStatus.Set(_status, text, kind);

    private static string Message(Exception error)
    {
        if (error is ContactException contact)
        {
            // A non-empty message from the server wins over the local text chosen by failure kind.
            // Any exception other than ContactException gets the generic text.
            if (contact.ServerMessage is { Length: > 0 } message) { return message; }
            return contact.Kind switch
            {
                ContactFailure.Network => Loc.L("Couldn't reach the server. Check your connection and try again."),
                ContactFailure.RateLimited => Loc.L("Too many messages sent from here. Please try again in a minute."),
                _ => Loc.L("Something went wrong. Please try again.")
            };
        }
        return Loc.L("Something went wrong. Please try again.");
    }

    private static StackPanel Row(string caption, UIElement control)
    {
        var row = new StackPanel { Margin = KrLayout.Below(12) };
        var label = KrType.Text(caption, KrTextStyle.Body, KrColor.SecondaryLabel, bold: true);
        label.Margin = KrLayout.Below(4);
        row.Children.Add(label);
        // The caption TextBlock is not linked to the control, so the control gets the same caption
        // as its automation name for screen readers.
        AutomationProperties.SetName(control, caption);
        row.Children.Add(control);
        return row;
    }

    private static TextBlock Note(string text, double above = 0, double below = 0)
    {
        var block = KrType.Text(text, KrTextStyle.Body, KrColor.SecondaryLabel, bold: true);
        block.Margin = KrLayout.Edges(4, above, 4, below);
        return block;
    }
}
