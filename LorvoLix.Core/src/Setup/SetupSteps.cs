/*
 * Maps each SetupStep to the fixed string stored in the resume record and back again. These
 * strings are what setup.json holds, so changing one makes existing records lose their resume
 * point.
 */
namespace LorvoLix.Core.Setup;

/// <summary>
/// Wire names for the tour's steps, used by the resume record.
/// </summary>
public static class SetupSteps
{
    /// <summary>
    /// Throws for a step with no wire name, so a newly added step must be listed here before it can
    /// be saved as a resume point.
    /// </summary>
    public static string WireName(this SetupStep step) => step switch
    {
        SetupStep.SignIn => "signIn",
        SetupStep.Subscribe => "subscribe",
        SetupStep.Returning => "returning",
        SetupStep.Welcome => "welcome",
        SetupStep.Voices => "voices",
        SetupStep.Reading => "reading",
        SetupStep.Done => "done",
        SetupStep.VoicesStandard => "voicesStandard",
        SetupStep.VoicesPremium => "voicesPremium",
        SetupStep.Engine => "engine",
        SetupStep.Player => "player",
        SetupStep.VoiceEngine => "voiceEngine",
        SetupStep.ShortcutsReminder => "shortcutsReminder",
        _ => throw new ArgumentOutOfRangeException(nameof(step)),
    };

    /// <summary>
    /// Gives null for a null or unrecognized name. The store treats that as having no resume step,
    /// so the tour starts from its usual beginning.
    /// </summary>
    public static SetupStep? Named(string? wireName) => wireName switch
    {
        "signIn" => SetupStep.SignIn,
        "subscribe" => SetupStep.Subscribe,
        "returning" => SetupStep.Returning,
        "welcome" => SetupStep.Welcome,
        "voices" => SetupStep.Voices,
        "reading" => SetupStep.Reading,
        "done" => SetupStep.Done,
        "voicesStandard" => SetupStep.VoicesStandard,
        "voicesPremium" => SetupStep.VoicesPremium,
        "engine" => SetupStep.Engine,
        "player" => SetupStep.Player,
        "voiceEngine" => SetupStep.VoiceEngine,
        "shortcutsReminder" => SetupStep.ShortcutsReminder,
        _ => null,
    };
}
