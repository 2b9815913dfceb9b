/*
 * The one question dictation asks before its first cleanup: whether the dictated text may be
 * tidied by the AI service. It holds the question's wording and the notices that confirm either
 * answer, each passed through Loc.L on every read, and the rule for when the question is due:
 * never asked yet, no consent given already, cleanup not skipped and no local target.
 */
using LorvoLix.Core.Localization;

namespace LorvoLix.Core.Ai;

/// <summary>Consent to tidy dictated text with the AI service, asked once.</summary>
public static class DictationConsent
{
    public static string Title => Loc.L("Tidy up dictated text with AI?");

    public static string AgreeButton => Loc.L("Yes, tidy it up");

    public static string DeclineButton => Loc.L("No, type exactly what I say");

    /// <summary>Shown after a yes; the press that asked recorded nothing.</summary>
    public static string AgreedNotice => Loc.L("Thanks. Now hold the key and speak.");

    /// <summary>Shown after a no; dictation then types what it heard.</summary>
    public static string DeclinedNotice => Loc.L("Dictation will type exactly what you say. You can change this in Settings.");

    /// <summary>How long either notice stays up.</summary>
    public static readonly TimeSpan NoticeDuration = TimeSpan.FromSeconds(4);

    /// <summary>
    /// True when the press must ask: the question was never asked, consent is not given yet, the
    /// cleanup would run at all, and the text goes to the app rather than to a local target.
    /// </summary>
    public static bool ShouldAsk(bool asked, bool consentGiven, bool skipCleanup, bool localTarget) =>
        !asked && !consentGiven && !skipCleanup && !localTarget;
}
