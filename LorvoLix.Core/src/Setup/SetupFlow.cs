/*
 * Decides the order of setup pages for a given context. The entry steps come first: sign-in,
 * subscription, then a greeting. After that comes the fixed ConfigureSteps list, filtered through
 * IsShown, so a context hides pages but never reorders them. StepAfter, ResumeStep and SubStep all
 * go through the same filter, which keeps navigation, resuming and per-stage numbering in
 * agreement. IndexOfConfigureStep returns -1 for entry steps, and that is how StepAfter and
 * ResumeStep tell entry steps apart from configure pages.
 */
using LorvoLix.Core.Models;

namespace LorvoLix.Core.Setup;

/// <summary>Where setup goes next — the whole decision, as data.</summary>
public static class SetupFlow
{
    /// <summary>The pages the Configure phase visits, in order. Data, not control flow — adding a
    /// page means editing this list, not the machine.</summary>
    /// <remarks>Whether a given step appears at all is decided by the context
    /// (<see cref="SetupContext.OffersCloudVoices"/>,
    /// <see cref="SetupContext.ChoosesEngine"/>), never by a separate set of completion
    /// flags.</remarks>
    public static readonly IReadOnlyList<SetupStep> ConfigureSteps =
        new[]
        {
            SetupStep.VoiceEngine,   // background download — a person who finishes quickly lands on the install page, not the voice list
            SetupStep.Voices, SetupStep.VoicesStandard, SetupStep.VoicesPremium, SetupStep.Engine,
            SetupStep.Reading, SetupStep.Player, SetupStep.ShortcutsReminder, SetupStep.Done
        };

    /// <summary>The ordered steps this context actually goes through.</summary>
    public static IReadOnlyList<SetupStep> ConfigureStepsFor(SetupContext context)
        => ConfigureSteps.Where(step => IsShown(step, context)).ToList();

    /// <summary>The step to go to right now — before the Configure phase exists,
    /// and as the fallback when it has nothing to show. Resume and cancel separately.</summary>
    public static SetupStep FirstStep(SetupContext context)
    {
        // Signing in is checked first because the subscription belongs to an account. StepAfter
        // sends both SignIn and Subscribe back through this method, so the route re-checks the
        // context after each one.
        if (!context.IsSignedIn) return SetupStep.SignIn;
        if (!context.IsSubscribed) return SetupStep.Subscribe;
        // HasSetUpBefore only picks the greeting. Both greetings lead to the first shown configure
        // page.
        return context.HasSetUpBefore ? SetupStep.Returning : SetupStep.Welcome;
    }

    /// <summary>The step after <paramref name="step"/> in this context's flow, or null when the
    /// flow is done and should hand off to Complete.</summary>
    public static SetupStep? StepAfter(SetupStep step, SetupContext context) => step switch
    {
        SetupStep.SignIn or SetupStep.Subscribe => FirstStep(context),
        SetupStep.Returning or SetupStep.Welcome => ConfigureSteps.First(s => IsShown(s, context)),
        _ => IndexOfConfigureStep(step) is var index and >= 0
            ? ConfigureSteps.Skip(index + 1).Where(s => IsShown(s, context))
                .Select(s => (SetupStep?)s).FirstOrDefault()   // null after the last page — finish
            : null
    };

    /// <summary>A step that may no longer be in this flow — e.g. one saved as a <see cref="SetupState.ResumeStep"/>
    /// from a run where the machine started offering other choices — is replaced by the ONE its sub-steps lead to.</summary>
    public static SetupStep ResumeStep(SetupStep resume, SetupContext context)
    {
        // Any saved configure page, VoiceEngine included (index 0), goes to the install step while
        // an install runs. For example, a saved Reading becomes VoiceEngine. Entry steps have
        // index -1 and skip this branch.
        if (context.InstallsVoiceEngine && IndexOfConfigureStep(resume) >= 0)
            // The step came back saying the engine is not there yet, so the install goes
            // first and returns to this page — see the one in front of Voices.
            return SetupStep.VoiceEngine;
        // StepAfter on VoiceEngine returns the next shown page, normally Voices. Done is always
        // shown by IsShown, so the fallback to Done only covers the nullable result.
        if (resume == SetupStep.VoiceEngine && !context.InstallsVoiceEngine)
            // It was answered last time; on a run where there is nothing to download, asking
            // again means answering an empty page.
            return StepAfter(resume, context) ?? SetupStep.Done;
        // Entry steps, and configure pages on a run without an install, come back exactly as
        // saved.
        return resume;
    }

    /// <summary>Which stage a step belongs to — four drop-downs now, not twenty-six
    /// goals. Null for the entry steps, which are not real stages.</summary>
    public static SetupStage? Stage(SetupStep step) => step switch
    {
        SetupStep.Welcome => SetupStage.Intro,
        SetupStep.Voices or SetupStep.VoicesStandard or SetupStep.VoicesPremium or SetupStep.Engine or SetupStep.VoiceEngine => SetupStage.Voices,
        SetupStep.Reading or SetupStep.Player => SetupStage.Reading,
        SetupStep.Done or SetupStep.ShortcutsReminder => SetupStage.Finish,
        _ => null
    };

    /// <summary>Where <paramref name="step"/> is inside a stage that shows more than one
    /// page of this context's flow, as a position and a count. The window numbers its own
    /// elements by this. Null for the Finish stage, and wherever the stage holds
    /// one page or none.</summary>
    public static (int Position, int Count)? SubStep(SetupStep step, SetupContext context)
    {
        // Entry steps other than Welcome get a null stage and stop here, and so does the whole
        // Finish stage.
        var stage = Stage(step);
        if (stage is null or SetupStage.Finish) return null;
        // Counting within the filtered flow makes the numbers match what this context actually
        // shows. With cloud voices and an engine choice but no install, the Voices stage holds
        // Voices, VoicesStandard, VoicesPremium and Engine, so VoicesPremium gets (3, 4). With an
        // install added, it gets (4, 5).
        var steps = ConfigureStepsFor(context).Where(s => Stage(s) == stage).ToList();
        var position = steps.IndexOf(step);
        // A lone page, such as Voices when the cloud lists and the engine choice both drop out,
        // gets null. So does Welcome, which is not in ConfigureSteps and so gives an empty list. A
        // step hidden in this context gets a position of -1 and also yields null.
        return steps.Count > 1 && position >= 0 ? (position + 1, steps.Count) : null;
    }

    /// <summary>Whether a step page shows in this context. Only the pages a context
    /// narrows — the two voice lists, the engine choice, and the install step — depend
    /// on it, and that is the whole reason the list is NOT fixed.</summary>
    private static bool IsShown(SetupStep step, SetupContext context) => step switch
    {
        SetupStep.VoicesStandard or SetupStep.VoicesPremium => context.OffersCloudVoices,
        SetupStep.Engine => context.ChoosesEngine,
        SetupStep.VoiceEngine => context.InstallsVoiceEngine,
        _ => true,
    };

    /// <summary>
    /// This is a linear search over the fixed list, which holds nine entries. It is used instead of
    /// IndexOf so that a missing step returns -1 rather than throwing.
    /// </summary>
    private static int IndexOfConfigureStep(SetupStep step)
    {
        for (var i = 0; i < ConfigureSteps.Count; i++)
            if (ConfigureSteps[i] == step) return i;
        // -1 means an entry step, or any step that is not a configure page.
        return -1;
    }
}
