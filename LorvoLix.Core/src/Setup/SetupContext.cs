namespace LorvoLix.Core.Setup;

/// <summary>What decides how far the setup window goes. Everything else derives from one.</summary>
/// <remarks>The one thing STORED about setup is how LorvoLix was set up
/// (SetupFlowMode). Every value here is PRESENT — whatever holds at the moment:
/// signed in or not comes from the session, it is not a setting on this machine.
/// Keep this free of any single step's own state (a Goal, a chosen voice, a
/// player size), so adding a step never changes this shape.</remarks>
/// <param name="IsSignedIn">Present: the current session has an account.</param>
/// <param name="IsSubscribed">Present: that account has a subscription.</param>
/// <param name="HasSetUpBefore">Persisted: this machine finished setup at least once
/// (any version). Decides the first greeting when both flags above hold, and nothing
/// else — the first step shown does not depend on it.</param>
/// <param name="OffersCloudVoices">Whether this machine reaches the cloud voices at all.
/// A machine that cannot — e.g. one that reads NVDA's own voice, local, with no
/// account — has no filter choice to make, so the Standard/Premium pages and their
/// early-step plumbing drop out entirely.</param>
/// <param name="ChoosesEngine">Whether there is more than one voice ENGINE to choose from.
/// When there is not (one voice, one quality, no cloud at all), the Engine step has
/// nothing to offer and drops out of the flow on its own.</param>
/// <param name="InstallsVoiceEngine">Whether the default voice is downloaded in the
/// background, right after sign-in, so it is usually ready before the person reaching
/// the Voices step. False where the engine already exists on a fresh install — every
/// Windows machine — because "installing" there would be a progress bar reading "99%".</param>
public readonly record struct SetupContext(bool IsSignedIn, bool IsSubscribed,
    bool HasSetUpBefore, bool OffersCloudVoices = true, bool ChoosesEngine = true,
    bool InstallsVoiceEngine = false);
