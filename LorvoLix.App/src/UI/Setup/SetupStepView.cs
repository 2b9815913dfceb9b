/*
 * Defines the base that every first-run step derives from, together with the layout helpers the
 * steps share. The host reads a step's titles, button wording and CanContinue. It calls DidAppear
 * and WillDisappear around each showing and Commit from its primary button. It also supplies
 * callbacks such as OnStateChanged and OnAdvance, which the step invokes when it has changed or is
 * done. The helpers build wrapped text at a common width, caption-and-control rows on a fixed
 * caption column, and buttons that survive a rebuild.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;

namespace LorvoLix.App.UI.Setup;

/// <summary>
/// One step of the first-run flow, drawn as a page of the host rather than a window of its own: a
/// page turn keeps focus where it was and leaves nothing to undo, which a modal step could not.
///
/// A step names its own controls and which buttons it wants. The host owns exactly one footer, so
/// two steps never light up a back button that one of them meant for something else. Everything
/// that touches the UI runs on the WPF thread; whatever it needs done elsewhere (signing in, a
/// network call) is started by the step, and reported back through its own state or status line.
/// </summary>
internal abstract class SetupStepView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Every step's text wraps to this, so the window does not have to grow to the longest sentence
    /// (which would let the overlay fall off a small screen).
    /// </summary>
    protected const double ContentWidth = 520;

    protected SetupStepView(SetupEnvironment environment)
    {
        // Steps reach the account, the read-only Context and ReloadEntitlement through this one
        // object.
        Environment = environment;
    }

    // Named Environment, not Context: UserControl exposes the logical tree as DataContext, and a
    // SetupContext (the read-only snapshot) would silently displace it and break the layout.
    protected SetupEnvironment Environment { get; }

    /// <summary>The title is always shown.</summary>
    public abstract string StepTitle { get; }

    public virtual string StepSubtitle => null;

    /// <summary>A step with its own illustration draws its heading inside the body, mirroring the reference.</summary>
    public virtual bool DrawsOwnHeading => false;

    public virtual string ContinueTitle => Loc.L("Continue");

    /// <summary>
    /// Steps that need input override this and raise OnStateChanged whenever the answer may change,
    /// so the host knows to read it again.
    /// </summary>
    public virtual bool CanContinue => true;

    /// <summary>Steps that are facts the reader already did do not let themselves be walked away from.</summary>
    public virtual bool AllowsBack => true;

    /// <summary>Set by the host; called when something this step is showing has changed.</summary>
    public Action OnStateChanged { get; set; }

    /// <summary>Set by the host; moves to the next step. A step that must also do work calls it once that work is done.</summary>
    public Action OnAdvance { get; set; }

    /// <summary>Set by the host; closes the flow after the last step.</summary>
    public Action OnFinish { get; set; }

    /// <summary>Set by the host; starts the tour after the last step.</summary>
    public Action OnOpenTour { get; set; }

    /// <summary>Set by the host; stops whatever sample narration is playing when a step is left.</summary>
    public Action SilenceNarration { get; set; }

    /// <summary>Whether this step is playing a sample, so the host can say so in the footer.</summary>
    public virtual bool IsPlayingSound => false;

    /// <summary>
    /// These hooks come in a pair. A step that starts something when shown, as the sign-in step
    /// does with its session observer, must stop it in WillDisappear.
    /// </summary>
    public virtual void DidAppear()
    {
    }

    public virtual void WillDisappear()
    {
    }

    /// <summary>
    /// The control's direction or feel preference changed, so the layout's direction-only choices
    /// (which edge carries an inset) are stale even though no value changed. Rebuild them without
    /// moving state the reader already set.
    /// </summary>
    public virtual void Repaint()
    {
    }

    /// <summary>
    /// Called by the host's primary button. Returning false keeps the step in place and leaves the
    /// step responsible for whatever went wrong.
    /// </summary>
    public virtual bool Commit() => true;

    /// <summary>Running text, wrapped to the step's width.</summary>
    protected static TextBlock Body(string text)
    {
        var body = KrType.Text(text, KrTextStyle.Body, KrColor.TextSecondary);
        // Each block is capped at ContentWidth and spaced 12 DIPs from the next; Note below does
        // the same at caption size.
        body.MaxWidth = ContentWidth;
        body.Margin = KrLayout.Below(12);
        return body;
    }

    /// <summary>Clarifying detail: still legible, but smaller and out of the way of the running text above it.</summary>
    protected static TextBlock Note(string text)
    {
        var note = KrType.Text(text, KrTextStyle.Caption, KrColor.TextTertiary);
        note.MaxWidth = ContentWidth;
        note.Margin = KrLayout.Below(12);
        return note;
    }

    /// <summary>The wizard's one role for its groups of related controls.</summary>
    protected static TextBlock SectionTitle(string text)
    {
        var heading = KrType.Text(text, KrTextStyle.Subtitle, KrColor.TextSecondary);
        heading.Margin = KrLayout.Edges(0, 12, 0, 8);
        // Level 2 lets screen-reader users move between a step's sections by heading.
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);
        return heading;
    }

    /// <summary>
    /// A caption-weight mark aligned with its note, for decking one control per row: the same
    /// glyph as the Settings control it stands for, so the wizard and Settings agree on what is
    /// there.
    /// </summary>
    protected static UIElement IconNote(string glyph, string text)
    {
        // The icon is sized to caption text and aligned to the top with a 2-DIP inset, so it sits
        // on the first line of a wrapped note, with 8 DIPs before the text.
        var icon = new KrGlyph(glyph, KrType.Size(KrTextStyle.Caption), KrColors.Brush(KrColor.TextDisabled))
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = KrLayout.Edges(0, 2, 8, 0),
        };
        var noteText = KrType.Text(text, KrTextStyle.Caption, KrColor.TextTertiary);
        var row = new DockPanel();
        // The icon is docked left; as the DockPanel's last child, the note fills the remaining
        // width and wraps there.
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        row.Children.Add(noteText);
        return row;
    }

    /// <summary>
    /// A field's caption goes INSIDE its automation name rather than being one beside it, so a caption
    /// that also sits off to one side is announced once. Controls built for display alone - the links
    /// and actions that share the column without captioning it - pass null and carry no caption of
    /// their own: the wizard writes its captions out, so giving them one here would duplicate the
    /// instruction rather than just supply the missing part.
    /// </summary>
    protected static Grid LabeledRow(string caption, FrameworkElement control)
    {
        // A fixed caption column and a star column for the rest give every row's control the same
        // left edge; the sign-in step's action row is indented by the same amount so it lines up.
        var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(CaptionColumnWidth) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // A null caption leaves the first column empty, which still indents the control to line up
        // with captioned rows.
        if (caption is not null)
        {
            var label = KrType.Text(caption, KrTextStyle.Body, KrColor.TextSecondary);
            label.VerticalAlignment = VerticalAlignment.Center;
            label.Margin = KrLayout.After(12);
            Grid.SetColumn(label, 0);
            row.Children.Add(label);

            // An explicit automation name (a password's "Show the password") is the accessible name
            // already recorded and is not the caption, so do not overwrite it here.
            if (string.IsNullOrEmpty(AutomationProperties.GetName(NamedTarget(control))))
            {
                // Name the toggle combo inside a panel rather than the panel: one big name
                // across the whole group was swallowing its own tooltip, and named the
                // rest of the group's contents, which already say what they are.
                AutomationProperties.SetName(NamedTarget(control), caption);
            }
        }

        // Captioned or not, the control always goes in the second column.
        Grid.SetColumn(control, 1);
        row.Children.Add(control);
        return row;
    }

    /// <summary>
    /// A labelled row whose control is a panel of controls is named on its first child rather than
    /// on the panel, so the caption is read against the whole group without its own name swallowing
    /// the group's contents and the tooltip addressed to them.
    /// </summary>
    private static DependencyObject NamedTarget(FrameworkElement control)
        => control is Panel { Children.Count: > 0 } panel ? panel.Children[0] : control;

    /// <summary>
    /// No margin of its own; each child helper supplies its own spacing.
    /// </summary>
    protected static StackPanel Column() => new() { Margin = new Thickness(0) };

    /// <summary>
    /// The sign-in step indents its action row by the literal 150, so the two values must change
    /// together.
    /// </summary>
    private const double CaptionColumnWidth = 150;

    /// <summary>
    /// The step is built once and swapped into and out of the window's single content slot, so
    /// returning to the first step finds its controls still holding whatever the caller passed
    /// (options, the offered voice list) while its logical parent is left pointing at the first page.
    /// Detach on display rather than after leaving it: the swap order can run the new page's loaded
    /// handler first.
    /// </summary>
    protected static T Detached<T>(T element) where T : FrameworkElement
    {
        // WPF refuses to add an element to a panel while it is still the logical child of another
        // one. Removing it from its old Panel first lets it join the new page; an element without
        // a Panel parent is returned as it is.
        if (element.Parent is Panel panel) panel.Children.Remove(element);
        return element;
    }

    /// <summary>
    /// Buttons are rebuilt on a repaint, to pick up a new direction or size; the new button keeps
    /// the enabled state and the keyboard focus of the one it replaces.
    /// </summary>
    protected static KrButton Remade(KrButton previous, KrButton button, Action click)
    {
        // Carrying the enabled state over keeps a rebuild during busy work from re-enabling the
        // buttons; on a first build (previous null) the new button keeps its default.
        if (previous is not null) button.IsEnabled = previous.IsEnabled;
        // The handler is attached only to the new button; the caller stores the return value in
        // place of the old one.
        button.Click += (_, _) => click();
        if (previous?.IsKeyboardFocused == true)
        {
            // The new button is not in the visual tree yet when Remade returns, so focusing it
            // right away would not take; it waits for Loaded priority.
            button.Dispatcher.BeginInvoke(new Action(() => button.Focus()),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        return button;
    }
}
