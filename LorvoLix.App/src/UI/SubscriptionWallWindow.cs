/*
 * Builds the subscription wall window and rebuilds its whole content whenever the face, trial
 * offer, refusal note or sign-in state changes, or when the materials follow call asks for a
 * redraw. Configure stores those inputs and calls Rebuild, which hands them to BuildContent to
 * pick one of three layouts. Every button only invokes one of the callback properties, so the
 * owner decides what signing in, subscribing, checking and signing out do. Present, StepAside and
 * Dismiss move the window between in front, stepped back and hidden, and a close request becomes a
 * hide so the same instance lives on.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using LorvoLix.App.UI.Kit;
using LorvoLix.App.UI.Setup;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;

namespace LorvoLix.App.UI;

/// <summary>
/// The subscription wall's window: shown when the account needs to sign in, subscribe, or
/// choose a plan after the free trial. Closing it only hides it.
/// </summary>
/// <remarks>
/// The wall content sits in the left column; the setup benefits illustration holds the right
/// column on every face.
/// </remarks>
public sealed class SubscriptionWallWindow : Window
{
    /// <summary>
    /// These fields hold the last configured inputs; Rebuild reads them, so any redraw reproduces
    /// the same face.
    /// </summary>
    private bool _offersTrial;
    private string? _refusalNote;
    /// <summary>
    /// False until the first Configure, so that call always builds even when its values equal the
    /// field defaults.
    /// </summary>
    private bool _configured;
    /// <summary>
    /// The trial-ended face's status line; null on the other faces, which makes CheckAgainAsync
    /// return early.
    /// </summary>
    private TextBlock? _checkStatus;

    private const double WallWidth = 820;
    private const double WallPanelWidth = 304;

    /// <summary>Pressed where the user signs in or starts a trial: open the Account dialog.</summary>
    public Action? OnOpenAccount { get; set; }

    /// <summary>Pressed wherever the user starts a subscription: open the website page.</summary>
    public Action? OnSubscribe { get; set; }

    /// <summary>True while the wall window is shown but stepped back (no longer topmost) for a
    /// dialog the user opened.</summary>
    public bool IsSteppedAside { get; private set; }

    /// <summary>True while the wall shows in front: visible and not stepped aside.</summary>
    public bool IsShowingInFront => IsVisible && !IsSteppedAside;

    /// <summary>"I've subscribed, check again" on the trial-ended face: answers true once the
    /// account has an active subscription.</summary>
    public Func<Task<bool>>? OnCheckAgain { get; set; }

    /// <summary>Pressed on the "Sign out" link of a signed-in face.</summary>
    public Action? OnSignOut { get; set; }

    /// <summary>The face currently built.</summary>
    public SubscriptionWallFace Face { get; private set; } = SubscriptionWallFace.SubscriptionRequired;

    private SubscriptionWallFace _face = SubscriptionWallFace.SubscriptionRequired;
    private TrialOffer _offer = TrialOffer.Default;
    private bool _signedIn = true;

    public SubscriptionWallWindow()
    {
        Title = Loc.L("Subscription Required");
        // Sized to its content in height, at a fixed width.
        SizeToContent = SizeToContent.Height;
        Width = WallWidth;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = true;                     // the wall is an app-level request, not context
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;                           // in front until the request is answered or stepped aside
        KrMaterials.Follow(this, KrBackdrop.None, Rebuild);
        // Builds the default face right away, so the window has content before any outside
        // Configure call.
        Configure(SubscriptionWallFace.SubscriptionRequired, false, TrialOffer.Default, null);
    }

    /// <param name="signedIn">The "Sign out" link shows only on a signed-in face.</param>
    public void Configure(SubscriptionWallFace face, bool offersTrial, TrialOffer offer, string? refusalNote, bool signedIn = true)
    {
        // Nothing to do when the face, offer, refusal note and sign-in state are unchanged.
        if (_configured && face == _face && offersTrial == _offersTrial && offer == _offer && refusalNote == _refusalNote && signedIn == _signedIn) return;
        // Reaching here means at least one input changed; Face mirrors the private face for
        // outside readers.
        _configured = true;
        _face = face;
        _offersTrial = offersTrial;
        _offer = offer;
        _refusalNote = refusalNote;
        _signedIn = signedIn;
        Face = face;
        // The title follows the face, so TrialEnded gives "Free Trial Ended" and any face other
        // than SignIn or TrialEnded gives "Subscription Required".
        Title = WindowTitle(face);
        Rebuild();
    }

    /// <summary>The window title for each face.</summary>
    public static string WindowTitle(SubscriptionWallFace face) => face switch
    {
        SubscriptionWallFace.SignIn => Loc.L("Sign In"),
        SubscriptionWallFace.TrialEnded => Loc.L("Free Trial Ended"),
        _ => Loc.L("Subscription Required"),
    };

    private void Rebuild()
    {
        // The background is refreshed along with the content, so a redraw also picks up the
        // current canvas brush.
        Background = KrMaterials.CanvasBrushFor(this);
        Content = BuildContent(_face, _offersTrial, _offer, _refusalNote);
    }

    private UIElement BuildContent(SubscriptionWallFace face, bool offering, TrialOffer offer, string? refusalNote)
    {
        // Cleared first, because only the trial-ended branch creates a new status line, so
        // CheckAgainAsync cannot pick up one left from an earlier face.
        _checkStatus = null;
        // With LastChildFill off, the body docks to the top and the footer to the bottom, so the
        // buttons sit at the foot of the column when the illustration makes the row taller than
        // the text.
        var column = new DockPanel { LastChildFill = false };
        var body = new StackPanel();
        var wordmark = (FrameworkElement)SetupWindow.Wordmark();
        wordmark.HorizontalAlignment = HorizontalAlignment.Left;
        wordmark.Margin = KrLayout.Below(24);
        body.Children.Add(wordmark);

        StackPanel buttons;
        if (face == SubscriptionWallFace.SignIn)
        {
            body.Children.Add(Headline(Loc.L("Sign in to continue")));
            var tips = new StackPanel();
            tips.Children.Add(Tip("\uE77B", Loc.L("Already have an account?"),
                Loc.L("Sign in again with the same account, and your plan and balance come back. This window closes by itself.")));
            // When a trial is offered, the offer tip takes the place of the New here tip on this
            // face.
            if (offering)
                tips.Children.Add(OfferTip(offer));
            else
                tips.Children.Add(Tip("\uE774", Loc.L("New here?"), Loc.L("Subscribe on our website. It takes a minute.")));
            body.Children.Add(tips);

            if (refusalNote != null)
            {
                var notes = new StackPanel { Margin = KrLayout.Above(8) };
                notes.Children.Add(Note("\uE946", refusalNote));
                body.Children.Add(notes);
            }

            var subscribe = new KrButton(Loc.L("Subscribe…"), KrButtonKind.Secondary, KrButtonSize.Large);
            subscribe.Click += (_, _) => OnSubscribe?.Invoke();
            var signIn = new KrButton(Loc.L("Sign In…"), KrButtonKind.Primary, KrButtonSize.Large) { IsDefault = true };
            signIn.Click += (_, _) => OnOpenAccount?.Invoke();
            // Subscribe goes to OnSubscribe, and the default Sign In button goes to OnOpenAccount.
            buttons = ButtonRow(subscribe, signIn);
        }
        else if (face == SubscriptionWallFace.TrialEnded)
        {
            body.Children.Add(Headline(Loc.L("Your free trial has ended")));
            var thanks = KrType.Text(Loc.L("Thank you for trying LorvoLix. Reading is closed until you choose a plan, and premium-voice words left over from the trial don't carry over."),
                KrTextStyle.Body, KrColor.TextPrimary, true);
            thanks.Margin = KrLayout.Below(24);
            body.Children.Add(thanks);
            body.Children.Add(Tip("\uE77B", Loc.L("Already chose a plan?"),
                Loc.L("Press “I've subscribed, check again”. This window closes by itself.")));

            // Starts empty and collapsed until CheckAgainAsync fills and shows it; the polite live
            // setting lets screen readers announce the result without interrupting.
            _checkStatus = KrType.Text(string.Empty, KrTextStyle.Caption, KrColor.TextSecondary, true);
            _checkStatus.Margin = KrLayout.Above(12);
            _checkStatus.Visibility = Visibility.Collapsed;
            AutomationProperties.SetLiveSetting(_checkStatus, AutomationLiveSetting.Polite);
            body.Children.Add(_checkStatus);

            KrButton check;
            // A signed-out account cannot be checked, so this button opens the Account dialog
            // instead.
            if (_signedIn)
            {
                check = new KrButton(Loc.L("I've subscribed, check again"), KrButtonKind.Secondary, KrButtonSize.Large);
                // The async handler awaits CheckAgainAsync, which catches whatever the callback
                // throws.
                check.Click += async (_, _) => await CheckAgainAsync(check);
            }
            else
            {
                check = new KrButton(Loc.L("Sign In / Account"), KrButtonKind.Secondary, KrButtonSize.Large);
                check.Click += (_, _) => OnOpenAccount?.Invoke();
            }
            var choosePlan = new KrButton(Loc.L("Choose a Plan…"), KrButtonKind.Primary, KrButtonSize.Large) { IsDefault = true };
            choosePlan.Click += (_, _) => OnSubscribe?.Invoke();
            buttons = ButtonRow(check, choosePlan);
        }
        else
        {
            body.Children.Add(Headline(Loc.L("LorvoLix needs an active subscription")));
            var tips = new StackPanel();
            // The offer tip leads when a trial is offered, and the other two tips follow on this
            // face either way.
            if (offering)
                tips.Children.Add(OfferTip(offer));
            tips.Children.Add(Tip("\uE77B", Loc.L("Already subscribed?"),
                Loc.L("Sign in with that account and press “Activate”. This window closes by itself.")));
            tips.Children.Add(Tip("\uE774", Loc.L("New here?"), Loc.L("Subscribe on our website. It takes a minute.")));
            body.Children.Add(tips);

            var notes = new StackPanel { Margin = KrLayout.Above(8) };
            if (refusalNote != null)
                notes.Children.Add(Note("\uE946", refusalNote));
            // Shown on this face whether or not a refusal note is present, below it when there is
            // one.
            notes.Children.Add(Note("\uE753", Loc.L("Once a paid subscription is active, LorvoLix keeps working for 14 days without an internet connection.")));
            body.Children.Add(notes);

            // With a trial offered, the default button starts it through OnOpenAccount; otherwise
            // Subscribe becomes the default and the secondary opens the account.
            if (offering)
            {
                var subscribe = new KrButton(Loc.L("Subscribe…"), KrButtonKind.Secondary, KrButtonSize.Large);
                subscribe.Click += (_, _) => OnSubscribe?.Invoke();
                var startTrial = new KrButton(Loc.L("Start Free Trial…"), KrButtonKind.Primary, KrButtonSize.Large) { IsDefault = true };
                startTrial.Click += (_, _) => OnOpenAccount?.Invoke();
                buttons = ButtonRow(subscribe, startTrial);
            }
            else
            {
                var account = new KrButton(Loc.L("Sign In / Account"), KrButtonKind.Secondary, KrButtonSize.Large);
                account.Click += (_, _) => OnOpenAccount?.Invoke();
                var subscribe = new KrButton(Loc.L("Subscribe…"), KrButtonKind.Primary, KrButtonSize.Large) { IsDefault = true };
                subscribe.Click += (_, _) => OnSubscribe?.Invoke();
                buttons = ButtonRow(account, subscribe);
            }
        }

        var footer = new StackPanel();
        footer.Children.Add(buttons);
        // Sign out is offered only on a face other than SignIn and only when signed in.
        if (face != SubscriptionWallFace.SignIn && _signedIn)
        {
            var signOut = new KrButton(Loc.L("Sign out"), KrButtonKind.Plain, KrButtonSize.Small)
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = KrLayout.Above(8),
            };
            signOut.Click += (_, _) =>
            {
                // Disabled on the first press so repeated presses don't invoke OnSignOut again; it
                // stays off until the content is rebuilt.
                signOut.IsEnabled = false;
                OnSignOut?.Invoke();
            };
            footer.Children.Add(signOut);
        }

        DockPanel.SetDock(body, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        column.Children.Add(body);
        column.Children.Add(footer);

        // Three columns: the star column takes whatever width is left after the 24-unit gap and
        // the fixed 304-unit illustration column.
        var grid = new Grid { Margin = KrLayout.Pad(32, 24) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(WallPanelWidth) });
        var illustration = SetupIllustrations.Benefits();
        Grid.SetColumn(column, 0);
        Grid.SetColumn(illustration, 2);
        grid.Children.Add(column);
        grid.Children.Add(illustration);
        return grid;
    }

    private async Task CheckAgainAsync(Button button)
    {
        // With no callback, or no status line because the face is not trial-ended, there is
        // nothing to check.
        if (OnCheckAgain == null || _checkStatus == null) return;
        // Held locally, so the answer lands on the line that was shown when the check began, even
        // if a rebuild swaps the field during the await.
        var status = _checkStatus;
        button.IsEnabled = false;
        status.Text = Loc.L("Checking your subscription…");
        status.Visibility = Visibility.Visible;
        bool subscribed;
        // A check that throws counts as not subscribed, so the user sees the same wait-and-retry
        // message.
        try
        {
            subscribed = await OnCheckAgain();
        }
        catch (Exception)
        {
            subscribed = false;
        }
        // On a true answer this method only re-enables the button.
        if (!subscribed)
            status.Text = Loc.L("There's no active subscription on this account yet. If you have just paid, wait a minute and check again.");
        button.IsEnabled = true;
    }

    /// <summary>
    /// Three days gets its own string, while other lengths fill {0}; the word count uses invariant
    /// N0 formatting, so 10000 becomes "10,000".
    /// </summary>
    private static UIElement OfferTip(TrialOffer offer) => Tip("\uE734",
        offer.Days == 3 ? Loc.L("3 days free") : Loc.L("{0} days free", offer.Days),
        Loc.L("Create an account or sign in, here in the app, and your free trial starts right away: everything in the Extended plan, plus up to {0} words in the premium voice. No credit card. One free trial per person.",
            offer.PremiumWords.ToString("N0", CultureInfo.InvariantCulture)));

    private static TextBlock Headline(string text)
    {
        var headline = KrType.Text(text, KrTextStyle.Title, KrColor.TextPrimary, true);
        headline.Margin = KrLayout.Below(24);
        // Marked as a level-one heading so screen readers can jump to it.
        AutomationProperties.SetHeadingLevel(headline, AutomationHeadingLevel.Level1);
        return headline;
    }

    private static UIElement Tip(string glyph, string title, string text)
    {
        // In high contrast the badge gets a 1-unit border in the system text colour, so it keeps a
        // visible edge beyond its fill.
        bool highContrast = KrTheme.IsHighContrast;
        var badge = new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = KrLayout.Pill(40),
            Background = KrColors.Opaque(KrColor.SubtleFill),
            BorderBrush = highContrast ? SystemColors.WindowTextBrush : null,
            BorderThickness = new Thickness(highContrast ? 1 : 0),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = KrLayout.After(12),
            Child = new KrGlyph(glyph, KrType.Size(KrTextStyle.BodyStrong), KrColors.Brush(KrColor.TextSecondary)),
        };
        var texts = new StackPanel();
        texts.Children.Add(KrType.Text(title, KrTextStyle.BodyStrong, KrColor.TextPrimary, true));
        var detail = KrType.Text(text, KrTextStyle.Caption, KrColor.TextSecondary, true);
        detail.Margin = KrLayout.Above(2);
        texts.Children.Add(detail);

        // The badge docks left, and the texts, added last, fill the rest of the row.
        var row = new DockPanel { Margin = KrLayout.Below(16) };
        DockPanel.SetDock(badge, Dock.Left);
        row.Children.Add(badge);
        row.Children.Add(texts);
        return row;
    }

    private static UIElement Note(string glyph, string text)
    {
        // Top-aligned with a 2-unit top margin so it sits beside the first line of a wrapped
        // caption.
        var icon = new KrGlyph(glyph, KrType.Size(KrTextStyle.Caption), KrColors.Brush(KrColor.TextTertiary))
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = KrLayout.Edges(0, 2, 8, 0),
        };
        var label = KrType.Text(text, KrTextStyle.Caption, KrColor.TextSecondary, true);
        var row = new DockPanel { Margin = KrLayout.Below(8) };
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        row.Children.Add(label);
        return row;
    }

    private static StackPanel ButtonRow(Button secondary, Button primary)
    {
        // The secondary goes first with a 12-unit gap after it, so the primary ends up rightmost
        // in the right-aligned row.
        secondary.Margin = KrLayout.After(12);
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = KrLayout.Above(24),
            Children = { secondary, primary },
        };
    }

    /// <summary>Bring the wall in front again after it stepped aside, showing and restoring it
    /// if needed and wearing topmost again.</summary>
    public void Present()
    {
        // Cleared first, so IsShowingInFront turns true as soon as the window is visible again.
        IsSteppedAside = false;
        if (!IsVisible) Show();
        // A minimized wall is restored, because showing it does not by itself bring a minimized
        // window back into view.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Topmost = true;
        Activate();    // the wall exists to be seen now
        Focus();       // keyboard focus too: activation alone leaves it where it was
    }

    /// <summary>
    /// Step the wall back for a dialog the user opened: it stays shown but is no longer topmost.
    /// Present raises it again.
    /// </summary>
    public void StepAside()
    {
        // A hidden wall is not marked stepped aside, so IsSteppedAside stays false for it.
        if (!IsVisible) return;
        Topmost = false;
        IsSteppedAside = true;
    }

    /// <summary>
    /// Hides the wall without closing it.
    /// </summary>
    public void Dismiss()
    {
        // The step-aside flag is cleared as well, so a later Present starts from a clean state.
        Hide();
        IsSteppedAside = false;
    }

    /// <summary>
    /// The window cannot be closed: a close request just hides it.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Cancelling keeps the window object alive for later Present calls, so a close-box or
        // system close request only hides it.
        e.Cancel = true;
        Hide();
        // Reset as in Dismiss.
        IsSteppedAside = false;
        base.OnClosing(e);
    }
}
