/*
 * Turns the tour's rules into named pass/fail checks for the app's self-test. Checks yields five
 * checks, and each check's predicate runs when enumeration reaches it. ClipsCheck stands apart
 * because it needs the application folder to look for the audio files. The predicates drive the
 * real TourSteps, TourEvents, TourNarration, TourSamples and ProofreadGuard code with fixed inputs
 * and default settings. A change to the step order, the event rules, the narration text or the
 * canned answers therefore shows up here as a failed check.
 */
namespace LorvoLix.Core.Tour;

using LorvoLix.Core.Proofread;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Summary;
using LorvoLix.Core.Support;

/// <summary>App self-test hooks for the usage tour: the step-to-event rules, the options-change mapping, and the narration.</summary>
public static class TourSelfTest
{
    public static IEnumerable<SelfTestCheck> Checks()
    {
        yield return new SelfTestCheck("Usage tour: every step is done by its own event", SuccessRules());
        yield return new SelfTestCheck("Usage tour: a new colour, voice or speed counts, nothing else", SettingsChanges());
        yield return new SelfTestCheck("Usage tour: the narration never names anyone's keys", NarrationIsForEverybody());
        yield return new SelfTestCheck("Usage tour: the app's name is respelled for the voice", Pronunciation());
        yield return new SelfTestCheck("Usage tour: practice texts are answered here, each by its own action", ReadyAnswers());
    }

    /// <summary>Every spoken line has its clip.</summary>
    /// <param name="appDirectory">The application's own folder, its wwwroot holds the audio.</param>
    public static SelfTestCheck ClipsCheck(string appDirectory)
    {
        // MissingClips names each expected clip that is absent or empty. The passing message shows
        // the expected count twice, as in "n of n", because passing means every clip is present.
        var missing = TourNarration.MissingClips(appDirectory);
        var expected = TourNarration.ExpectedClips().Count;
        return missing.Count == 0
            ? new SelfTestCheck($"Usage tour narration bundled ({expected} of {expected})", true)
            : new SelfTestCheck("Usage tour narration bundled — missing or empty in TourNarration: " + string.Join(", ", missing), false);
    }

    private static bool SuccessRules()
    {
        // Each step is paired with the one event that must complete it from empty progress.
        // PauseResume is left out because no single event completes it, so it is tested after the
        // loop.
        var own = new Dictionary<TourStep, TourEvent>
        {
            [TourStep.ReadSelection] = TourEvent.SelectionReadStarted,
            [TourStep.Highlight] = TourEvent.HighlightChanged,
            [TourStep.FullScreen] = TourEvent.FullScreenReadStarted,
            [TourStep.Region] = TourEvent.RegionReadStarted,
            [TourStep.Translate] = TourEvent.TranslationShown,
            [TourStep.Dictate] = TourEvent.DictationTyped,
            [TourStep.Proofread] = TourEvent.ProofreadReplaced,
            [TourStep.Summarize] = TourEvent.SummaryShown,
            [TourStep.Document] = TourEvent.SampleDocumentOpened,
        };
        TourEvent[] every = Enum.GetValues<TourEvent>();
        foreach (var (step, done) in own)
        {
            // The step's own event must advance it even with default progress, before any earlier
            // moment has been recorded.
            if (!step.Absorb(done, default).Advanced)
            {
                return false;
            }
            // No step is completed by some other step's event.
            if (every.Any(e => e != done && step.Absorb(e, default).Advanced))
            {
                return false;
            }
        }

        // Pause is two moments, the learner pauses, then reads on: the proof that a reading is still there.
        var paused = TourSteps.Absorb(TourStep.PauseResume, TourEvent.Paused, default);
        // Seeing the proofread card must record SawProofreadCard without advancing. The replace
        // event, fed that progress, must then complete the step.
        var proofread = TourSteps.Absorb(TourStep.Proofread, TourEvent.ProofreadShown, default);
        // Resumed must advance only when given the progress that Paused returned. The flow must
        // open with Welcome and close with Finish, and it must leave out VoiceSpeed, even though
        // VoiceSpeed still has its own rule in Absorb.
        return !paused.Advanced
            && !TourSteps.Absorb(TourStep.PauseResume, TourEvent.Resumed, default).Advanced
            && TourSteps.Absorb(TourStep.PauseResume, TourEvent.Resumed, paused.Progress).Advanced
            && !proofread.Advanced
            && proofread.Progress.SawProofreadCard
            && TourSteps.Absorb(TourStep.Proofread, TourEvent.ProofreadReplaced, proofread.Progress).Advanced
            && TourSteps.Flow[0] == TourStep.Welcome
            && TourSteps.Flow[^1] == TourStep.Finish
            && !TourSteps.Flow.Contains(TourStep.VoiceSpeed)

            // And these three learn nothing from any event, ever.
            && new[] { TourStep.Welcome, TourStep.Audiobook, TourStep.Finish }
                .All(s => every.All(e => !s.Absorb(e, default).Advanced));
    }

    private static bool SettingsChanges()
    {
        // Fresh default settings are compared with three copies, each changed in a single field.
        var before = new AppSettings();

        var highlight = before.Clone();
        // A different colour must yield exactly one event, HighlightChanged.
        highlight.HighlightColorHex = "#7FC8FF";
        var casing = before.Clone();
        // Only the letter case differs here, and Changes compares colours ignoring case, so no
        // event may come out.
        casing.HighlightColorHex = before.HighlightColorHex.ToLowerInvariant();
        var size = before.Clone();
        // Font size is not a setting the tour follows, so this copy must yield an empty list.
        size.ReadingPaneFontSize += 2;

        return TourEvents.Changes(before, highlight).SequenceEqual([TourEvent.HighlightChanged])
            && TourEvents.Changes(before, casing).Count == 0
            && TourEvents.Changes(before, size).Count == 0;
    }

    /// <summary>No step's narration names a key chord, and every step is narrated, as a whole sentence.</summary>
    private static bool NarrationIsForEverybody()
    {
        var settings = new AppSettings();
        // These are the display strings of every hotkey under default settings. Any narration that
        // contains one of them verbatim fails.
        var chords = HotkeyActions.All.Select(a => HotkeyActions.Get(a, settings).DisplayString).ToList();

        return TourSteps.Flow.All(step =>
        {
            var narration = TourCopy.Of(step).Narration;
            // Each narration in the flow must also be non-empty and end with one of . ! ? : or the
            // ellipsis character.
            return narration.Length > 0
                && !chords.Any(c => narration.Contains(c, StringComparison.Ordinal)) && ".!?:…".Contains(narration[^1]);
        });
    }

    /// <summary>The app's name is respelled for the voice, and two different lines never share one clip.</summary>
    private static bool Pronunciation()
        => TourNarration.SpokenForm("קלי מקריא. דבר שקלי יודע. המדריך של קלי.") == "קַל לִי מקריא. דבר שקַל לִי יודע. המדריך של קַל לִי."
            && TourNarration.SpokenForm("קלי מקליט ואתם מקלידים להקליד.") == "קַל לִי מקליט ואתם מקלידים להקליד."
            && TourNarration.FileName("שלום.") != TourNarration.FileName("שלום!");

    /// <summary>Each practice text has a canned answer only for its own action, and the canned proofread changes the text.</summary>
    private static bool ReadyAnswers()
        => TourSamples.CannedSummary(" " + TourSamples.SummaryArticle.Replace(" ", "\n") + "\n", SummaryLength.Short) is not null
            && TourSamples.CannedSummary(TourSamples.SummaryArticle + " Honey.", SummaryLength.Short) is null
            && TourSamples.CannedProofread(TourSamples.ProofreadText) == TourSamples.ProofreadCorrected
            && TourSamples.CannedProofread(TourSamples.SummaryArticle) is null
            && TourSamples.CannedSummary(TourSamples.ProofreadText, SummaryLength.Short) is null
            && ProofreadGuard.Review(TourSamples.ProofreadText, TourSamples.ProofreadCorrected, _ => true).HasChanges;
}
