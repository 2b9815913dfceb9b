/*
 * Lists the steps of first-run setup. Done is 6 and the steps declared after it take 7 to 12, so a
 * test such as step >= Done does not mean setup is over.
 */
namespace LorvoLix.Core.Setup;

/// <summary>
/// The steps of the first-run setup.
/// </summary>
public enum SetupStep
{
    /// <summary>The first page: sign in, or create an account.</summary>
    SignIn,
    /// <summary>Choosing a subscription.</summary>
    Subscribe,
    /// <summary>Setup completed on another device, offered again here.</summary>
    Returning,
    /// <summary>The brief welcome after sign-in.</summary>
    Welcome,
    Voices,
    Reading,
    /// <summary>Setup is complete.</summary>
    Done,
    VoicesStandard,
    VoicesPremium,
    Engine,
    Player,
    VoiceEngine,
    ShortcutsReminder,

    // The same voice pages under the names the setup window gives them.
    VoicesInstall = VoicesStandard,
    VoicesPick = VoicesPremium,
}
