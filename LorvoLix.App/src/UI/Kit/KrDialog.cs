/*
 * Builds and shows the app's modal dialogs: a title, an optional heading, a message and a row of
 * choice buttons, all built in code. Ask wraps each choice so that a click records its position,
 * then shows the window from Build modally and returns that position once the window has closed.
 * Build puts the column, the heading, the message and the button row into the window from
 * CreateWindow, and makes every button run its choice and then close the window. Notify moves
 * itself onto the UI thread, asks with a single OK, and falls back to AppMessageBox when the kit
 * dialog throws.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;

namespace LorvoLix.App.UI.Kit;

/// <summary>
/// Every dialog this app opens has the same shape: a title, a plain heading, the rest of the
/// message, and a right-aligned row of buttons. When a notice cannot be built here, it falls back
/// to the system box through `AppMessageBox`.
/// </summary>
public static class KrDialog
{
    /// <summary>The widest a line of text inside a dialog runs.</summary>
    public const double ColumnWidth = 420d;

    /// <summary>
    /// Opens the dialog and answers with the position of the choice taken: 0 for the first choice,
    /// 1 for the second, and so on; null when the dialog was shut some other way (Escape, or the X
    /// at the corner), which the caller reads as "do nothing".
    /// </summary>
    public static int? Ask(
        Window? owner,
        string title,
        string heading,
        string message,
        IReadOnlyList<KrDialogChoice> choices,
        AppLanguage? language = null)
    {
        // Stays null unless a button's Chosen wrapper runs, so closing the window with the corner
        // X leaves the result null.
        int? answer = null;
        // An owner that is missing or hidden is dropped, so the dialog centres on the screen and
        // stays topmost instead.
        var parent = owner is { IsVisible: true } ? owner : null;
        // Each choice is copied with its Chosen replaced by a wrapper that records the choice's
        // index and then runs the caller's own action. For example, clicking the second of Save,
        // Discard and Cancel sets answer to 1 and then runs Discard's action.
        var asked = choices.Select((choice, i) => choice with { Chosen = () => { answer = i; choice.Chosen?.Invoke(); } }).ToArray();
        var dialog = Build(title, heading, message, parent, asked);
        // notr: a caller that knows the view's language points the dialog at its direction.
        if (language is { } dialogLanguage) Direct(dialog, dialogLanguage);
        // notr: topmost when there is no visible owner for it to stay above.
        dialog.Topmost = parent is null;
        // Brings the dialog to the foreground once it is loaded, which matters most when it has no
        // owner to open over.
        dialog.Loaded += (_, _) => dialog.Activate();
        // Blocks until the window closes; any button click sets answer during this call, so the
        // value returned below is final.
        dialog.ShowDialog();
        return answer;
    }

    /// <summary>
    /// A short notice with a single "OK", for the call sites that need nothing but to be told
    /// something.
    /// </summary>
    public static void Notify(
        Window? owner,
        string title,
        string heading,
        string message,
        AppLanguage? language = null)
    {
        // notr: a notice can be raised from a background thread; the dialog only runs on the UI one.
        var dispatcher = Application.Current?.Dispatcher;
        // With no Application, the check is skipped and the dialog is built on the calling thread.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            // Invoke is synchronous, so a background caller waits until the notice has been
            // dismissed.
            dispatcher.Invoke(() => Notify(owner, title, heading, message, language));
            return;
        }
        // Localises the OK label in the caller's language when one is given, otherwise in the
        // interface's language.
        var ok = language is { } chosen ? Loc.L("OK", chosen) : Loc.L("OK");
        try
        {
            // The OK button is both the default and the cancel button, so Enter and Escape both
            // dismiss the notice. The returned index is not used.
            Ask(owner, title, heading, message, [new KrDialogChoice(ok, KrButtonKind.Primary) { IsDefault = true, IsCancel = true }], language);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // notr: logged, so a dialog that fails to build does not fail silently; the system box
            // still delivers the notice.
            Diagnostics.Log("[ui] the kit dialog failed, so the system box says it instead: " + ex);
            // Only a visible window can own the system box, which is why the visibility test from
            // Ask is repeated here.
            var visibleOwner = owner is { IsVisible: true } ? owner : null;
            // A heading that is missing or only repeats the title is dropped. For example, title
            // "Export", heading "Export failed" and message "Disk full" become "Export failed", a
            // blank line, then "Disk full".
            var systemText = heading == null || heading == title ? message : heading + "\n\n" + message;
            AppMessageBox.Show(visibleOwner, systemText, title, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, language);
        }
    }

    /// <summary>
    /// The window a kit dialog is, before anyone puts it on screen: the column, the heading, the
    /// message, an optional extra element under it, and the button row. It is returned rather than
    /// shown so a caller can still position it and react to it; each button closes the window
    /// that hosts it.
    /// </summary>
    public static Window Build(string title, string? heading, string message, Window? owner, IReadOnlyList<KrDialogChoice> choices, UIElement? extra = null)
    {
        var panel = Column();
        if (heading is not null) panel.Children.Add(Heading(heading));
        // notr: a notice that is nothing but its title has no message to build.
        if (message.Length > 0)
        {
            // With no heading, the message is drawn in the stronger colour so it can stand as the
            // lead line.
            var paragraph = Message(message, heading is null);
            // notr: without a heading above it, the paragraph needs no gap at its top.
            if (heading is null) paragraph.Margin = new Thickness(0d);
            panel.Children.Add(paragraph);
        }
        // The extra element sits between the message and the button row.
        if (extra is not null) panel.Children.Add(extra);
        var dialog = CreateWindow(title, owner);
        // notr: the message is the dialog's description for a screen reader.
        AutomationProperties.SetHelpText(dialog, message);
        // ToArray makes the buttons exactly once, so the same instances go into the row and into
        // the focus choice below.
        var controls = choices.Select(choice =>
        {
            var button = Button(choice.Label, choice.Kind, choice.IsDefault, choice.IsCancel);
            if (choice.AutomationName is not null) AutomationProperties.SetName(button, choice.AutomationName);
            if (choice.HelpText is not null) AutomationProperties.SetHelpText(button, choice.HelpText);
            button.Click += (_, _) =>
            {
                // notr: every button is wired the same way: run the choice, then close.
                choice.Chosen?.Invoke();
                // Close runs after the choice's action, so in Ask the index is already recorded
                // when ShowDialog returns.
                dialog.Close();
            };
            return button;
        }).ToArray();
        panel.Children.Add(Buttons(controls));
        dialog.Content = panel;
        // notr: the choice with IsDefault focuses when the window opens, or the first one.
        FocusOnLoad(dialog, controls.FirstOrDefault(b => b.IsDefault) ?? controls.FirstOrDefault());
        return dialog;
    }

    /// <summary>The dialog's own window: sized to its content, not resizable, kept out of the
    /// taskbar, owned by the visible window that asked so it stays above it and centers on it,
    /// and drawn through `KrMaterials.Follow`.</summary>
    public static Window CreateWindow(string title, Window? owner)
    {
        var parent = owner is { IsVisible: true } ? owner : null;
        var dialog = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Owner = parent,
        };
        // The dialog centres on the owner when it has one and on the screen otherwise.
        dialog.WindowStartupLocation = parent is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        AutomationProperties.SetName(dialog, title);
        KrMaterials.Follow(dialog, KrBackdrop.None, null);
        return dialog;
    }

    /// <summary>The dialog's column: its 24 px, and the one vertical stack every dialog puts the
    /// heading, the message and the button row into.</summary>
    public static StackPanel Column() => new() { Margin = KrLayout.All(24d) };

    /// <summary>The question, capped at the dialog's measure so a long title wraps.</summary>
    public static TextBlock Heading(string text)
    {
        var heading = KrType.Text(text, KrTextStyle.Subtitle, KrColor.High, true);
        heading.MaxWidth = ColumnWidth;
        // notr: marked as a heading for screen readers.
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level1);
        return heading;
    }

    /// <summary>
    /// The rest of it, at the dialog's measure. `lead` draws it in the stronger colour, for a
    /// message that stands without a heading.
    /// </summary>
    public static TextBlock Message(string text, bool lead = false)
    {
        // The last argument to KrType.Text is the same one the heading passes.
        var message = KrType.Text(text, KrTextStyle.Body, lead ? KrColor.High : KrColor.Medium, true);
        message.MaxWidth = ColumnWidth;
        // notr: a paragraph sits away from the question above it.
        message.Margin = KrLayout.Above(8d);
        return message;
    }

    /// <summary>A small note under the paragraph.</summary>
    public static TextBlock Note(string text)
    {
        var note = KrType.Text(text, KrTextStyle.Caption, KrColor.Medium, true);
        note.MaxWidth = ColumnWidth;
        // Sits 12 px below whatever is above it.
        note.Margin = KrLayout.Above(12d);
        return note;
    }

    /// <summary>One of the dialog's buttons, sized for a dialog's own button row.</summary>
    public static KrButton Button(string label, KrButtonKind kind = KrButtonKind.Secondary, bool isDefault = false, bool isCancel = false)
        => new(label, kind, KrButtonSize.Regular, null) { IsDefault = isDefault, IsCancel = isCancel, MinWidth = 88 };

    /// <summary>
    /// The button row every dialog ends with: right-aligned, with 8 px between the buttons.
    /// </summary>
    public static StackPanel Buttons(params KrButton[] buttons)
    {
        var row = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            // notr: 24 px of clearance above the buttons.
            Margin = KrLayout.Above(24d),
        };
        for (var i = 0; i < buttons.Length; i++)
        {
            // notr: 8 px between the buttons of a dialog.
            if (i > 0) buttons[i].Margin = KrLayout.Before(8d);
            row.Children.Add(buttons[i]);
        }
        return row;
    }

    /// <summary>
    /// Asks for focus the moment the window opens. Deliberately explicit rather than relying on
    /// `IsDefault`, which only makes the button answer Enter and does not give it keyboard focus.
    /// </summary>
    public static void FocusOnLoad(Window window, System.Windows.Controls.Control? button)
    {
        if (button is null) return;
        // The handler is attached before the window is shown, so focus moves as soon as it loads.
        window.Loaded += (_, _) => button.Focus();
    }

    /// <summary>
    /// Points a dialog at the direction of the given language, where it differs from the
    /// interface's own direction.
    /// </summary>
    public static void Direct(Window window, AppLanguage language)
    {
        // The direction is only set when it differs from the interface's own; otherwise the window
        // keeps the direction it would have anyway. For example, a right-to-left language under a
        // left-to-right interface turns the window right-to-left.
        if (AppLanguages.IsRtl(language) != InterfaceDirection.IsRightToLeft)
            window.FlowDirection = AppLanguages.IsRtl(language) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    }
}
