/*
 * Shows three mutually exclusive options to someone who has completed setup before, and turns the
 * selected one into the step's continue label and its Commit result. Each row's Selected event
 * raises OnStateChanged, so the continue label, which is computed from the selection every time it
 * is read, can be read again. Commit and ContinueTitle test the rows in the same order, tour
 * before straight, with the configure row as the fall-through.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Localization;

namespace LorvoLix.App.UI.Setup;

/// <summary>
/// Offered instead of the welcome when setup has already been completed.
///
/// <para>
/// Three ways back in, because "run setup again" means three different things:
/// walking back through every choice with today's values pre-filled, taking
/// the usage tour, or getting on with reading.
/// </para>
/// </summary>
internal sealed class SetupReturningStep : SetupStepView
{
    /// <summary>
    /// One group name is shared by all three rows. The configure row is built selected, so an
    /// untouched step continues into the settings walk-through.
    /// </summary>
    private const string Group = "setup-returning";

    private readonly KrVoiceRow _configure = new(Loc.L("Go through the settings again"), Group,
        Loc.L("Each screen opens with your current choices. Nothing changes unless you change it."),
        null, true) { Margin = KrLayout.Below(12) };
    private readonly KrVoiceRow _tour = new(Loc.L("Usage tour"), Group,
        Loc.L("Try every action yourself, step by step. About ten minutes."),
        null, false) { Margin = KrLayout.Below(12) };
    private readonly KrVoiceRow _straight = new(Loc.L("Take me straight to LorvoLix"), Group,
        Loc.L("Everything you chose last time is still here."), null, false);

    public SetupReturningStep(SetupEnvironment environment) : base(environment)
    {
        var column = Column();
        column.Children.Add(Body(Loc.L("LorvoLix is already set up on this PC. What would you like to do?")));
        var options = new KrGroupPanel { Margin = KrLayout.Below(16) };
        // An unnamed list is announced as an anonymous group, which is useless
        // when this step has no other way of saying what the options are for.
        AutomationProperties.SetName(options, StepTitle);
        options.Children.Add(_configure);
        options.Children.Add(_tour);
        options.Children.Add(_straight);
        column.Children.Add(options);
        column.Children.Add(IconNote("\uE713", Loc.L(
            "Reopen this setup any time from Settings ▸ General, under “Run setup again”.")));
        _configure.Selected += (_, _) => OnStateChanged?.Invoke();
        _tour.Selected += (_, _) => OnStateChanged?.Invoke();
        _straight.Selected += (_, _) => OnStateChanged?.Invoke();
        Content = column;
    }

    public override string StepTitle => Loc.L("Welcome back");

    public override bool AllowsBack => false;

    /// <summary>
    /// Follows the same selection tests as Commit, so the button's label always names what pressing
    /// it will do.
    /// </summary>
    public override string ContinueTitle => _straight.IsSelected
        ? Loc.L("Open LorvoLix")
        : _tour.IsSelected ? Loc.L("Open the Tour") : Loc.L("Continue");

    /// <summary>
    /// Only the configure choice returns true. The tour and straight-to-app choices raise their own
    /// callback first and return false, and this step writes no settings either way.
    /// </summary>
    public override bool Commit()
    {
        if (_tour.IsSelected)
        {
            OnOpenTour?.Invoke();
            return false;
        }

        if (_straight.IsSelected)
        {
            OnFinish?.Invoke();
            return false;
        }

        return true;
    }
}
