/*
 * Builds the localized text of the lock card for a premium feature the current plan does not
 * include, choosing title, detail and buttons from the feature and the state of its free tries.
 * The constructor looks up the plan that unlocks the feature and then fills the lines by state.
 * With tries left the card offers a trial and a way to the plans; once they are used up it says
 * how many were spent; any other state shows only the upgrade. DictationCleanupTries uses the same
 * tries wording for a standalone line.
 */
using LorvoLix.Core.Localization;

namespace LorvoLix.Core.Licensing;

/// <summary>
/// Words for the Pro lock card — used wherever a Pro feature would otherwise just disable itself.
/// Every string goes through <see cref="Loc"/> so they translate with the rest.
/// </summary>
public sealed record LockCardCopy
{
    /// <summary>What the feature is, in plain words.</summary>
    public string Title { get; }

    /// <summary>One sentence on what it gives the reader.</summary>
    public string Detail { get; }

    /// <summary>How the free tries stand — null when there are no tries to speak of.</summary>
    public string? TriesLine { get; }

    /// <summary>True while there is still something to gain by pressing it.</summary>
    public bool TriesLineIsGood { get; }

    /// <summary>The button that acts — "Try now" while tries remain, an upgrade once they run out.</summary>
    public string Primary { get; }

    /// <summary>The way to the Plan section while tries remain; null otherwise.</summary>
    public string? Secondary { get; }

    /// <summary>Closes the card and plays nothing.</summary>
    public string Dismiss { get; }

    /// <summary>What is spoken when the card appears: the title, then the tries line if any.</summary>
    public string Announcement => TriesLine != null ? Title + ". " + TriesLine : Title;

    public LockCardCopy(PremiumFeature feature, LockCardState state)
    {
        var required = PremiumFeatureCopy.RequiredPlan(feature);
        Title = TitleOf(feature);
        Detail = DetailOf(feature);
        Dismiss = Loc.L("Not now");
        // A feature whose required plan is unknown, or is Basic (UpgradeTo has no Basic case),
        // falls back to the generic plan chooser.
        var upgradeToPlan = required is { } p ? UpgradeTo(p) : Loc.L("Choose a Plan…");

        // Any state other than the two handled here leaves TriesLine and Secondary null and
        // TriesLineIsGood false, so the card has only the upgrade and dismiss buttons.
        switch (state)
        {
            case LockCardState.TriesLeftState tries:
                TriesLine = TriesLeftLine(tries.Remaining, tries.Cap);
                TriesLineIsGood = true;
                Primary = Loc.L("Try now");
                Secondary = Loc.L("Upgrade plan");
                break;
            case LockCardState.UsedUpState used:
                // Worded by the cap: 1 gives "You've used your free try", 3 gives "You've used the
                // 3 free tries", and a cap of 0 or less gives the wording without a count.
                TriesLine = used.Cap == 1
                    ? Loc.L("You've used your free try")
                    : used.Cap > 1
                        ? Loc.L("You've used the {0} free tries", used.Cap)
                        : Loc.L("You've used the free tries");
                // TriesLineIsGood stays false and Secondary null, so the used-up card offers only
                // the upgrade.
                Primary = upgradeToPlan;
                break;
            default:
                Primary = upgradeToPlan;
                break;
        }
    }

    /// <summary>
    /// The dictation cleanup line: its name, then how the free tries stand.
    /// </summary>
    public static string DictationCleanupTries(int remaining, int cap) =>
        Loc.L("Dictation cleanup") + ": " + (remaining > 0 ? TriesLeftLine(remaining, cap) :
            cap == 1 ? Loc.L("You've used your free try") :
            cap > 1 ? Loc.L("You've used the {0} free tries", cap) :
            Loc.L("You've used the free tries"));

    /// <summary>
    /// Remaining 1 with cap 3 gives "You have one of 3 free tries left", and with cap 1 "You have
    /// one free try"; any other count reads as remaining of cap.
    /// </summary>
    private static string TriesLeftLine(int remaining, int cap) =>
        remaining == 1
            ? (cap > 1 ? Loc.L("You have one of {0} free tries left", cap) : Loc.L("You have one free try"))
            : Loc.L("You have {0} of {1} free tries left", remaining, cap);

    private static string UpgradeTo(SubscriptionPlan plan) => plan switch
    {
        SubscriptionPlan.Plus => Loc.L("Upgrade to Plus"),
        SubscriptionPlan.Extended => Loc.L("Upgrade to Extended"),
        _ => Loc.L("Choose a Plan…"),
    };

    /// <summary>
    /// Features without their own line here, such as PremiumVoices, get the generic subscription
    /// title.
    /// </summary>
    private static string TitleOf(PremiumFeature feature) => feature switch
    {
        PremiumFeature.Summary => Loc.L("Summary is included in the Extended plan"),
        PremiumFeature.Proofread => Loc.L("Proofreading is included in the Extended plan"),
        PremiumFeature.SaveToAudio => Loc.L("Saving as audio is included in the Extended plan"),
        PremiumFeature.DictationCleanup => Loc.L("Dictation cleanup is included in the Plus plan"),
        PremiumFeature.DocumentImport => Loc.L("Opening documents is included in the Plus plan"),
        PremiumFeature.CloudOcr => Loc.L("Premium text recognition is included in the Plus plan"),
        _ => Loc.L("This needs an active subscription"),
    };

    private static string DetailOf(PremiumFeature feature) => feature switch
    {
        PremiumFeature.Summary => Loc.L("Summarizes a long text and reads you the main points."),
        PremiumFeature.Proofread => Loc.L("Finds spelling mistakes and shows you every fix before anything changes."),
        PremiumFeature.SaveToAudio => Loc.L("Turns a reading or a whole book into an audio file to listen to anywhere."),
        PremiumFeature.DictationCleanup => Loc.L("Tidies dictated text: punctuation, and words that were misheard."),
        PremiumFeature.DocumentImport => Loc.L("Opens files, books and scans in their own window, and the page moves with the voice."),
        PremiumFeature.CloudOcr => Loc.L("Recognizes text on hard-to-read screens and scans more accurately."),
        _ => PremiumFeatureCopy.DisplayName(feature),
    };
}
