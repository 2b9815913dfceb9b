/*
 * Offers a yes/no choice about the key helper, next to a preview of the helper's real card and
 * circle that is shown at full opacity or faded. A first run starts on yes whatever is stored,
 * while a returning user starts on the stored value. Each selection is saved at once through
 * Choose and Save. Commit saves the current selection again, which is how a first-run yes that was
 * never clicked gets stored, and Save skips the write whenever the value already matches. Sync
 * only sets the preview's opacity and is called from the constructor so the preview starts in the
 * right state.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using LorvoLix.App.UI.Kit;
using LorvoLix.App.UI.ShortcutsReminder;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;
using LorvoLix.Core.ShortcutsReminder;

namespace LorvoLix.App.UI.Setup;

/// <summary>
/// Whether to keep the small keyboard shortcuts reminder, the circle in the
/// corner that shows every keyboard shortcut on click.
/// </summary>
internal sealed class SetupShortcutsReminderStep : SetupStepView
{
    private const string Group = "setup-key-helper";
    private readonly KrVoiceRow _yes;
    private readonly KrVoiceRow _no;
    private readonly FrameworkElement _preview;
    private bool _syncing;

    public SetupShortcutsReminderStep(SetupEnvironment environment) : base(environment)
    {
        var shows = environment.Context.HasSetUpBefore
            ? environment.Settings.Settings.ShortcutsReminderEnabled
            : true;
        _yes = new KrVoiceRow(Loc.L("Yes, show the key helper"), Group,
            Loc.L("A small circle in the corner of the screen. Press and hold it to move it."),
            null, shows) { Margin = KrLayout.Below(12) };
        _no = new KrVoiceRow(Loc.L("No, I remember the keys"), Group,
            Loc.L("The shortcuts are always in the LorvoLix menu in the notification area as well."),
            null, !shows);
        // Each choice is saved as soon as it is made.
        _yes.Selected += (_, _) => Choose(true);
        _no.Selected += (_, _) => Choose(false);

        var stack = new StackPanel();
        var panel = new KrGroupPanel { Margin = KrLayout.Below(16) };
        // The group takes the step's title as its name, since the two rows have no other shared
        // label.
        AutomationProperties.SetName(panel, StepTitle);
        panel.Children.Add(_yes);
        panel.Children.Add(_no);
        stack.Children.Add(panel);
        stack.Children.Add(IconNote("\uE897", Loc.L(
            "Turn it on or off any time from the LorvoLix icon in the notification area, "
            + "or in Settings ▸ Shortcuts.")));

        _preview = Preview(environment);
        var grid = new Grid { Width = 2 * 348 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        // The preview column is Auto, so the preview keeps its natural width and the choices get
        // whatever is left of 696 after the 24-unit gutter.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(stack, 0);
        Grid.SetColumn(_preview, 2);
        grid.Children.Add(stack);
        grid.Children.Add(_preview);
        Content = grid;
        // Sets the preview's opacity for the initial selection before the step is first shown.
        Sync();
    }

    public override string StepTitle => Loc.L("Key helper");
    public override string StepSubtitle => Loc.L("Don't remember the shortcuts? "
        + "A small question mark on the screen shows them whenever you click it.");

    /// <summary>
    /// Whether to keep the key helper.
    /// </summary>
    internal bool ShowsReminder => _yes.IsSelected;

    /// <summary>
    /// Saving on commit stores the preselected answer even when neither row was clicked, and Save
    /// returns early when nothing would change.
    /// </summary>
    public override bool Commit()
    {
        Save(ShowsReminder);
        return true;
    }

    /// <summary>
    /// Called from a row's Selected event; the _syncing check keeps it from saving while Sync runs.
    /// </summary>
    private void Choose(bool shows)
    {
        if (_syncing) return;
        Save(shows);
        Sync();
    }

    private void Save(bool shows)
    {
        // No change is not a change: a mutation always notifies, and this is
        // hit on every step crossing.
        if (Environment.Settings.Settings.ShortcutsReminderEnabled == shows) return;
        Environment.Settings.Mutate(s => s.ShortcutsReminderEnabled = shows);
    }

    private void Sync()
    {
        _syncing = true;
        // When no is chosen the preview stays in place, only faded to 0.45, so the layout does not
        // shift between the two choices.
        _preview.Opacity = _yes.IsSelected ? 1 : 0.45;
        _syncing = false;
    }

    /// <summary>
    /// The real thing, populated with this PC's actual shortcuts: the card at
    /// the size it opens at, with its circle attached.
    /// </summary>
    private static FrameworkElement Preview(SetupEnvironment environment)
    {
        // Built once from the settings and license during construction, so it shows the shortcuts
        // as they were when the step was made.
        var content = ShortcutsReminderContent.Make(environment.Settings.Settings,
            environment.License.IsPro, false);
        var card = ShortcutsReminderViews.Card(content);
        KrLayout.Elevate(card, KrElevation.None);
        var bubble = ShortcutsReminderViews.Bubble(true, false, null);
        bubble.HorizontalAlignment = HorizontalAlignment.Right;
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
        stack.Children.Add(card);
        stack.Children.Add(bubble);
        // A picture of the helper, so it takes no clicks.
        var frame = new PictureFrame { Child = stack, IsHitTestVisible = false };
        AutomationProperties.SetName(frame, Loc.L("The Key helper's card, with your shortcuts"));
        return frame;
    }

    private sealed class PictureFrame : Border
    {
        /// <summary>
        /// This peer class is separate from the player step's. It reports the frame as one image
        /// under its own class name.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer() => new PicturePeer(this);

        private sealed class PicturePeer(PictureFrame owner) : FrameworkElementAutomationPeer(owner)
        {
            protected override AutomationControlType GetAutomationControlTypeCore() =>
                AutomationControlType.Image;

            protected override string GetClassNameCore() => "KeyHelperPreview";

            // A picture, not a control: its children would only double-announce
            // the helper's own accessibility.
            protected override List<AutomationPeer>? GetChildrenCore() => null;
        }
    }
}
