/*
 * The setup's way through: a first run signs in, subscribes, is greeted and then visits only the
 * pages its machine offers, in their order, to the end; a run stopped part-way comes back on the
 * voice install while one runs, and past an install page with nothing left to install.
 */
using LorvoLix.Core.Setup;

namespace LorvoLix.Core.Tests.Setup;

public sealed class SetupFlowTests
{
    [Fact]
    public void AFirstRunVisitsThePagesItsMachineOffersAndResumesPastAnsweredOnes()
    {
        var context = new SetupContext(false, false, false, OffersCloudVoices: false, ChoosesEngine: false);
        var steps = new List<SetupStep> { SetupFlow.FirstStep(context) };
        // The window asks for the next step after each page, the sign-in and the purchase done.
        context = context with { IsSignedIn = true };
        steps.Add(SetupFlow.StepAfter(steps[^1], context)!.Value);
        context = context with { IsSubscribed = true };
        while (SetupFlow.StepAfter(steps[^1], context) is { } next) steps.Add(next);

        Assert.Equal([SetupStep.SignIn, SetupStep.Subscribe, SetupStep.Welcome, SetupStep.Voices, SetupStep.Reading,
            SetupStep.Player, SetupStep.ShortcutsReminder, SetupStep.Done], steps);
        Assert.Equal(SetupStep.VoiceEngine, SetupFlow.ResumeStep(SetupStep.Reading, context with { InstallsVoiceEngine = true }));
        Assert.Equal(SetupStep.Voices, SetupFlow.ResumeStep(SetupStep.VoiceEngine, context));
    }
}
