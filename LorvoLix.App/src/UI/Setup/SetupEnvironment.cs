/*
 * Bundles the settings, account, license, setup state and callbacks the wizard works through into
 * one record, with optional init-only overrides for the free voice engine, the voice installer,
 * tour state and the narrator. Context builds a new SetupContext on every read, so each decision
 * sees current sign-in, plan, settings and installer state rather than a snapshot. In it, a null
 * Account counts as not signed in, the cloud voices are offered only with an account, and
 * ChoosesEngine is true whenever an account exists or the engine is not Edge. InstallsVoiceEngine
 * is true only when an installer is supplied, is not installed, and can run here.
 */
using LorvoLix.App.Platform;
using LorvoLix.App.UI.Tour;
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Licensing;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Setup;
using LorvoLix.Core.Tour;
using LorvoLix.Core.Tts.Edge;
using LorvoLix.Core.Tts.Local;

namespace LorvoLix.App.UI.Setup;

/// <summary>
/// Everything the wizard reads or changes that can be somewhere else: settings, sign-in, plan,
/// and whether setup has ever finished.
///
/// The installer and the speakers arrive the same way, for the same reason: the
/// outcomes a safety net almost never hits are only reachable by replacing the thing producing
/// them.
/// </summary>
public sealed record SetupEnvironment(
    CloudAccount? Account,
    SettingsStore Settings,
    ILicense License,
    bool SubscriptionRequired,
    SetupStateStore State,
    Action ReloadEntitlement,
    Action Quit)
{
    /// <summary>
    /// A seam for tests. The hello test runs setup from start to finish, and CI has no speakers,
    /// so it has to hear the samples through something that does not touch them.
    /// </summary>
    public Func<Func<AppSettings>, ITtsEngine>? FreeVoiceEngine { get; init; }

    /// <summary>
    /// A seam for the same kind of test. Setup drives installation through exactly what the
    /// player and Settings use.
    /// </summary>
    public ILocalVoiceInstaller? VoiceEngine { get; init; }

    /// <summary>
    /// A seam for the replay test: the setup that comes out of the tour has to know the tour
    /// ran, or the user is sent away from the room they chose and a second "your first song"
    /// is pushed at them a week later.
    /// </summary>
    public TourStateStore? TourState { get; init; }

    /// <summary>
    /// The narrator the tour hands back, so a sentence the user cancels still comes back when
    /// it is their turn at the gate. Created on the one screen that needs it; every earlier
    /// step reads it through this, because the room was built before there was anything to
    /// arrive.
    /// </summary>
    public Func<ITourNarrator?>? Narrator { get; init; }

    /// <summary>
    /// Uses the override when one is set; if it is absent or returns null, an EdgeTtsEngine playing
    /// through NAudio is built instead, with settings passed as a delegate rather than a value.
    /// </summary>
    internal ITtsEngine CreateFreeVoiceEngine(Func<AppSettings> settings) =>
        FreeVoiceEngine?.Invoke(settings)
        ?? new EdgeTtsEngine(settings, NAudioSpeechOutput.Open, log: Diagnostics.Log);

    /// <summary>
    /// The context handed to <see cref="SetupFlow"/>, rebuilt wherever a decision
    /// reads it so it never goes stale.
    /// </summary>
    public SetupContext Context => new(
        IsSignedIn: Account?.State.IsSignedIn == true,
        IsSubscribed: new SubscriptionGate(License, SubscriptionRequired).IsAllowed,
        HasSetUpBefore: State.State.HasCompleted,
        OffersCloudVoices: Account is not null,
        ChoosesEngine: Account is not null || Settings.Settings.TtsEngine != TtsEngineKind.Edge,
        InstallsVoiceEngine: VoiceEngine is { IsInstalled: false, CannotRunHere: false });
}
