/*
 * Maps each setup page to the sentence the voice speaks there. The English text itself is the key
 * passed to Loc.L, which translates it into the requested language. Lines turns every step that
 * has a line into a "setup."-prefixed entry named by the step's wire name. Clips collects, for
 * Hebrew and English alike, the file names TourNarration.FileName gives for those lines and for
 * the tour offer. A recording set can then be checked against the same list the runtime uses.
 */
using LorvoLix.Core.Localization;
using LorvoLix.Core.Tour;

namespace LorvoLix.Core.Setup;

/// <summary>
/// What the voice says at each setup page — ONE map, so the recorder (tools/record-clips.ps1)
/// and the runtime cannot disagree on a clip's name, and the two sets never drift apart.
/// </summary>
/// <remarks>
/// Each line is keyed as "setup." followed by the step's wire name
/// (<see cref="SetupSteps.WireName"/>).
/// </remarks>
public static class SetupNarration
{
    /// <summary>What the voice says at this page — or null where this system has no voice lines.</summary>
    public static string? Line(SetupStep step, AppLanguage? language = null)
    {
        // A null language means the current Loc.Language, read at call time, so one call speaks
        // one language throughout.
        var lang = language ?? Loc.Language;
        // The local function ties every branch to the same lang, so no single line can fall back
        // to a different language from the rest.
        string L(string key) => Loc.L(key, lang);
        // Steps without a branch return null, and Lines filters them out, so they get no clip and
        // no entry.
        return step switch
        {
            SetupStep.SignIn => L("Welcome to LorvoLix. First, sign in to your account. Your plan and your settings come with you."),
            SetupStep.Subscribe => L("To start reading, you need a subscription. Choose a plan on the website, then come back here."),
            SetupStep.Returning => L("Welcome back. You can go through the settings again, take the tour, or go straight to reading."),
            SetupStep.Welcome => L("Thank you for joining. A few short steps, and LorvoLix is reading to you."),
            SetupStep.VoiceEngine => L("The free voice is being installed on this computer. It is installed once, and then it reads even without an internet connection."),
            SetupStep.Voices => L("Choose the voice that reads to you. Press play to hear it, and set how fast it reads."),
            SetupStep.VoicesStandard => L("These are the standard voices, from the cloud. Choose one, and set its speed."),
            SetupStep.VoicesPremium => L("These are the premium voices, the most natural ones. Choose one, and set its speed."),
            SetupStep.Engine => L("Choose which voice reads by default. You can switch any time from the player's voice menu, or in Settings."),
            SetupStep.Reading => L("Make reading comfortable. Choose the color of the highlighted word, and the size of the text."),
            SetupStep.Player => L("This is the player. It shows while LorvoLix reads. Choose the size that suits you."),
            SetupStep.ShortcutsReminder => L("Don't remember the shortcuts? A small question mark on the screen can show them. Choose whether to turn it on."),
            SetupStep.Done => L("You're ready. LorvoLix waits by the clock, at the end of the taskbar. Try it now: select the sentence, and press the keys shown on the screen."),
            _ => null,
        };
    }

    /// <summary>"Before you start: a short tour shows you how to use everything. You try each
    /// action yourself, and it takes about ten minutes." — the same text on every page it
    /// appears on.</summary>
    public static TourNarration.Line TourOffer(AppLanguage? language = null)
        => new("setup.tourOffer",
            Loc.L("Before you start: a short tour shows you how to use everything. You try each action yourself, and it takes about ten minutes.", language ?? Loc.Language));

    // ------------------------------------------------------------------
    // The one list the injected clips, the audit, and a word-for-word test read from
    // ------------------------------------------------------------------

    /// <summary>Every line the voice can say at a setup page.</summary>
    public static IReadOnlyList<TourNarration.Line> Lines(AppLanguage? language = null)
        => Enum.GetValues<SetupStep>().Distinct()
            .Select(step => (Step: step, Text: Line(step, language)))
            .Where(item => !string.IsNullOrEmpty(item.Text))
            .Select(item => new TourNarration.Line("setup." + SetupSteps.WireName(item.Step), item.Text!))
            .ToList();

    /// <summary>Every clip file in BOTH languages — the setup lines and the tour offer.</summary>
    public static IReadOnlySet<string> Clips()
        => new[] { AppLanguage.Hebrew, AppLanguage.English }
            .SelectMany(language => Lines(language).Append(TourOffer(language)))
            .Select(line => TourNarration.FileName(line.Text))
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// A fixed, ordered subset of three steps, built once. It does not depend on a context, so it
    /// lists VoiceEngine and Engine even on runs where those pages are hidden.
    /// </summary>
    public static IReadOnlyList<SetupStep> WindowsLines { get; } =
        new[] { SetupStep.VoiceEngine, SetupStep.Engine, SetupStep.Done };
}
