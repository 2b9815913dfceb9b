/*
 * Supplies the wording of the consent dialog and its settings toggle, each passed through Loc.L on
 * every read. IsGiven reads the stored flag from AppSettings and changes nothing.
 */
using LorvoLix.Core.Localization;
using LorvoLix.Core.Settings;

namespace LorvoLix.Core.Ai;

/// <summary>
/// Consent to send text to Claude.
///
/// The Summarize, Proofread and Dictation extras move the selected text off the
/// machine, and that has to be something the user agreed to rather than an
/// exchange that happens quietly.
/// </summary>
public static class AiConsent
{
    public static string Title => Loc.L("Send the selected text to an AI service?");

    public static string Body => Loc.L(
        "To summarize, proofread or tidy up dictation, LorvoLix sends that text through " +
        "our servers to Claude, Anthropic's AI service, which writes the answer. Only that " +
        "text is sent, and only when you ask. Don't use these actions on text you must keep " +
        "private. You can read more in Settings ▸ About & privacy.");

    public static string AgreeButton => Loc.L("I agree, continue");

    public static string DeclineButton => Loc.L("Not now");

    /// <summary>The toggle under Settings ▸ About & privacy that withdraws the consent again.</summary>
    public static string ToggleLabel => Loc.L("Allow Summarize, Proofread and Dictation to send text");

    public static string ToggleSubtitle => Loc.L("When off, they ask before sending anything.");

    /// <summary>True once the user has agreed; until then the three actions ask first.</summary>
    public static bool IsGiven(AppSettings settings) => settings.AiConsentGiven;
}
