/*
 * Asks for consent to AI use with a modal yes/no window, and returns true at once if consent is
 * already stored. Ensure and AskForDictation differ only in wording and owner; both go through the
 * private Build. Build wires the agree button to an onAgree callback that sets a local flag before
 * the window closes. After the modal returns, each caller gives activation back to the window that
 * was in front before, and stores consent only if the flag was set.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using LorvoLix.App.Platform;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Ai;
using LorvoLix.Core.Design;
using LorvoLix.Core.Settings;

namespace LorvoLix.App.UI;

// Asks, before anything is sent, for consent to the AI features and dictation
// tidy-up. Only agreement is remembered; choosing No asks again next time rather
// than being taken as a standing refusal.
public static class AiConsentDialog
{
    /// <summary>
    /// Fixed column width, so the wrapped title and body and the button row always lay out against
    /// the same width.
    /// </summary>
    const double ColumnWidth = 340;
    /// <summary>
    /// Caption length in characters: 18 still fits side by side, 19 stacks.
    /// </summary>
    const int LongestCaptionSideBySide = 18;

    public static bool Ensure(SettingsStore store, Window? owner = null)
    {
        // No window is shown when consent is already stored.
        if (AiConsent.IsGiven(store.Settings))
            return true;

        // Taken before the dialog steals activation, so focus can be handed back to the window the
        // user was in.
        var previous = FloatingNative.Foreground();

        var agreed = false;
        // An owner that is hidden is dropped, so the dialog centres on the screen instead of on an
        // invisible window.
        var dialog = Build(owner is { IsVisible: true } shown ? shown : null,
            onAgree: () => agreed = true);
        dialog.Topmost = true;
        // This dialog can open over the floating controls' topmost window rather than
        // the foreground app, so it stays above them and activates once loaded.
        dialog.Loaded += (_, _) => dialog.Activate();
        // Blocks until the window closes; Escape or the decline button close it with the flag
        // still false.
        dialog.ShowDialog();
        FloatingNative.Activate(previous);

        if (!agreed)
            return false;

        // This gesture is the consent itself; only remember it once given.
        store.Mutate(s => s.AiConsentGiven = true);
        return true;
    }

    // The dictation path's own boundary, with its own wording and its own two answers.
    // Declining is not remembered, so the question comes again next time.
    public static bool AskForDictation(SettingsStore store)
    {
        // This is written on every call, including when consent already exists or the user
        // declines.
        store.Mutate(s => s.DictationCleanupConsentAsked = true);
        if (AiConsent.IsGiven(store.Settings))
            return true;

        var dictationPrevious = FloatingNative.Foreground();

        var agreed = false;
        var dialog = BuildForDictation(onAgree: () => agreed = true);
        dialog.Topmost = true;
        dialog.Loaded += (_, _) => dialog.Activate();
        dialog.ShowDialog();
        FloatingNative.Activate(dictationPrevious);

        // Going ahead is the consent itself; only remember it once given.
        if (!agreed)
            return false;

        // Writes the same flag as Ensure, so agreeing here also counts for the general AI
        // features.
        store.Mutate(s => s.AiConsentGiven = true);
        return true;
    }

    /// <summary>
    /// No owner is passed, so this dialog always starts centred on the screen.
    /// </summary>
    public static Window BuildForDictation(Action onAgree)
        => Build(null, onAgree, DictationConsent.Title, DictationConsent.AgreeButton,
            DictationConsent.DeclineButton);

    public static Window Build(Window? owner, Action onAgree) =>
        Build(owner, onAgree, AiConsent.Title, AiConsent.AgreeButton, AiConsent.DeclineButton);

    /// <summary>
    /// Shared builder: only title and captions vary, while the body text and the agree button's
    /// help text are the same in both dialogs.
    /// </summary>
    static Window Build(Window? owner, Action onAgree, string title, string agreeCaption,
        string declineCaption)
    {
        // The mascot, not the app icon, held at 56 dp.
        var mark = new KrBrandMark(56) { HorizontalAlignment = HorizontalAlignment.Center };

        var head = KrType.Text(title, KrTextStyle.Title, KrColor.InkPrimary, wrap: true);
        head.TextAlignment = TextAlignment.Center;
        head.HorizontalAlignment = HorizontalAlignment.Center;
        head.Margin = KrLayout.Above(16);
        // Named as a heading so assistive tech can land on it.
        AutomationProperties.SetHeadingLevel(head, AutomationHeadingLevel.Level1);

        var body = KrType.Text(AiConsent.Body, KrTextStyle.Body, KrColor.InkPrimary, wrap: true);
        body.TextAlignment = TextAlignment.Center;
        body.HorizontalAlignment = HorizontalAlignment.Center;
        // One design-system line of air rather than WPF's default gap between
        // wrapped lines, so the sentence reads as one paragraph block.
        body.LineHeight = KrType.Size(KrTextStyle.Body) + 6;
        body.Margin = KrLayout.Above(8);

        // Both answers; decline is the default and the cancel button. When either
        // caption is too long for the pair to sit side by side, they stack, one
        // answer over the other, each taking the full column.
        var agree = Answer(agreeCaption, KrButtonKind.Primary);
        var decline = Answer(declineCaption, KrButtonKind.Secondary);
        decline.IsDefault = true;
        decline.IsCancel = true;

        // A read-out of the agree button says exactly what it consents to.
        AutomationProperties.SetHelpText(agree, AiConsent.Body);

        Panel buttons;
        // With two star columns and an 8-unit gap in the 340 column, each button gets (340 − 8) /
        // 2 = 166 units.
        if (Math.Max(agreeCaption.Length, declineCaption.Length) <= LongestCaptionSideBySide)
        {
            var side = new Grid { Margin = KrLayout.Above(24) };
            side.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            side.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            side.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Side by side, decline sits on the left and agree on the right; stacked, agree goes
            // on top.
            Grid.SetColumn(decline, 0);
            Grid.SetColumn(agree, 2);
            side.Children.Add(decline);
            side.Children.Add(agree);
            buttons = side;
        }
        else
        {
            var stacked = new Grid { Margin = KrLayout.Above(24) };
            stacked.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            stacked.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
            stacked.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(agree, 0);
            Grid.SetRow(decline, 2);
            stacked.Children.Add(agree);
            stacked.Children.Add(decline);
            buttons = stacked;
        }

        var column = new StackPanel
        {
            Width = ColumnWidth,
            Children = { mark, head, body, buttons },
        };

        var surface = KrFloatingSurface.Surface(
            column,
            radius: 18,
            padding: KrLayout.Edges(24, 24, 24, 16));

        var dialog = new Window
        {
            Title = title,
            WindowStartupLocation = owner is null
                ? WindowStartupLocation.CenterScreen
                : WindowStartupLocation.CenterOwner,
            Owner = owner,
        };
        KrFloatingSurface.ConfigureWindow(dialog);
        // Unlike the floating controls, this dialog must take focus when shown so
        // its buttons can be reached from the keyboard.
        dialog.ShowActivated = true;
        // Gives the window a name that screen readers announce when it opens.
        AutomationProperties.SetName(dialog, title);
        dialog.Content = KrFloatingSurface.Shadowed(surface);
        surface.MouseLeftButtonDown += (_, e) =>
        {
            if (e.Handled) return;
            // DragMove throws when the left button is no longer down by the time it runs; the drag
            // is then skipped.
            try { dialog.DragMove(); } catch (InvalidOperationException) { }
        };

        // onAgree runs before Close, so the caller's flag is already set when ShowDialog returns.
        agree.Click += (_, _) => { onAgree(); dialog.Close(); };
        decline.Click += (_, _) => dialog.Close();
        // The safe choice carries focus, so a stray Space on entry declines.
        dialog.Loaded += (_, _) => decline.Focus();
        return dialog;
    }

    // Both answers share one geometry: equal width makes the pair read as a
    // balanced yes/no.
    static KrButton Answer(string caption, KrButtonKind kind) => new(caption, kind)
    {
        HorizontalAlignment = HorizontalAlignment.Stretch,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
    };
}
