/*
 * Builds the localized text the tour shows and speaks for each step, with every string looked up
 * through Loc.L in a language that falls back to Loc.Language when none is given. Of maps a
 * TourStep to one TourCopy holding a title, explanation lines, instructions and a success message.
 * Narration joins the title, the lines and each instruction's spoken form into one string, and
 * Sentence gives each part closing punctuation so the voice pauses between them. The static
 * helpers add the proofreading Replace instruction, the audiobook credits line, plan notes for
 * paid steps and the microphone permission prompts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Licensing;

namespace LorvoLix.Core.Tour;

/// <summary>
/// The words the tour reads aloud, for each step.
/// </summary>
/// <remarks>
/// Kept apart from the window itself, so it is straightforward to check that
/// every step <em>teaches</em> what the app does: that each sentence ends in a
/// full stop so the voice pauses between them, that an instruction is phrased
/// as something the pupil can do, and that the translation files all cover
/// these same keys.
/// </remarks>
public sealed record TourCopy(
    string Title,
    IReadOnlyList<string> Lines,
    IReadOnlyList<TourInstruction> Instructions,
    string Success)
{
    /// <summary>
    /// Builds a fresh record on every call, so changing the language only needs another call with
    /// the new language. A step with no case of its own gets the closing copy from the default
    /// branch.
    /// </summary>
    public static TourCopy Of(TourStep step, AppLanguage? language = null)
    {
        // The language is read once and passed to every lookup, so all the strings of one step
        // come from the same language.
        var lang = language ?? Loc.Language;

        // A static local function cannot capture lang, so the language is passed to it on each
        // call.
        static string Ls(string key, AppLanguage inLanguage) => Loc.L(key, inLanguage);
        // Leaves ShowsShortcut false and Spoken null, so Narration reads the shown Text itself.
        TourInstruction Do(string text) => new(text);
        // Anything which needs pressing is shown AND spoken, with the keys
        // as they were set, so the voice always follows what is on the
        // screen rather than naming keys which are no longer in use.
        TourInstruction Key(string text, string? spoken = null) =>
            new(text, true, spoken ?? Ls("Press the keys shown on the screen.", lang));

        // Welcome, Audiobook and the closing copy pass an empty success message, and Welcome and
        // the closing copy also have no instructions. Narration never includes Success; it only
        // drops empty title, line and instruction parts.
        return step switch
        {
            TourStep.Welcome => new(Ls("Welcome to the LorvoLix tour", lang),
                [Ls("In about ten minutes you'll try everything LorvoLix does.", lang),
                 Ls("Every step waits for you. You can skip any of them.", lang)],
                [],
                ""),

            TourStep.ReadSelection => new(Ls("LorvoLix reads any text you select", lang),
                [Ls("It works in websites, documents and email. In any app.", lang)],
                [Do(Ls("Select the sentence on the page.", lang)),
                 Key(Ls("Press", lang))],
                Ls("Great, it worked! It works the same in any app.", lang)),

            TourStep.PauseResume => new(Ls("Pause and carry on", lang),
                [Ls("Need a moment? Stop the voice and carry on from the same word.", lang)],
                [Do(Ls("Start the reading with the button on the page.", lang)),
                 Key(Ls("To pause, press", lang), Ls("To pause, press the keys shown on the screen.", lang)),
                 Do(Ls("Press it again to carry on.", lang))],
                Ls("Exactly. The voice waits for you.", lang)),

            TourStep.Highlight => new(Ls("Follow the highlighted word", lang),
                [Ls("While LorvoLix reads, the word being read lights up.", lang),
                 Ls("Pick the color that's easiest for you.", lang)],
                [Do(Ls("Press Listen on the page.", lang)),
                 Do(Ls("Choose a color.", lang))],
                Ls("Saved. Every reading will use it.", lang)),

            TourStep.FullScreen => new(Ls("Read the whole screen", lang),
                [Ls("No text to select? A picture, a scan or a locked page?", lang),
                 Ls("LorvoLix reads whatever is on the screen.", lang)],
                [Key(Ls("Press", lang))],
                Ls("LorvoLix is reading the screen. Stop it with the pause shortcut.", lang)),

            TourStep.Region => new(Ls("Read just one part", lang),
                [Ls("Only want one paragraph? Draw a frame around it.", lang)],
                [Key(Ls("Press", lang)),
                 Do(Ls("Drag a frame around the card on the page.", lang))],
                Ls("Exactly. Only what's inside the frame is read.", lang)),

            TourStep.Translate => new(Ls("Translate part of the screen", lang),
                [Ls("Text in another language? LorvoLix translates it and reads it to you.", lang)],
                [Key(Ls("Press", lang)),
                 Do(Ls("Drag a frame around the paragraph in the other language.", lang))],
                Ls("Here is the translation. You choose its language in Settings.", lang)),

            TourStep.Dictate => new(Ls("Speak instead of typing", lang),
                [Ls("Hold the keys, say a sentence, and let go.", lang),
                 Ls("The text is typed where the cursor is.", lang)],
                [Do(Ls("Click in the box on the page.", lang)),
                 Key(Ls("Hold, speak, release:", lang),
                     Ls("Hold the keys shown on the screen, speak, and let go.", lang))],
                Ls("You wrote without typing. It works in any app.", lang)),

            TourStep.Proofread => new(Ls("Fix spelling mistakes", lang),
                [Ls("LorvoLix finds the mistakes and shows you every change.", lang),
                 Ls("Nothing changes until you choose.", lang)],
                [Do(Ls("Select the paragraph with the mistakes.", lang)),
                 Key(Ls("Press", lang))],
                Ls("Done. The fixed sentence took the place of the old one.", lang)),

            TourStep.Summarize => new(Ls("Get the main points", lang),
                [Ls("A long text? LorvoLix summarizes it and reads the summary to you.", lang),
                 Ls("You choose how short.", lang)],
                [Do(Ls("Select the article on the page.", lang)),
                 Key(Ls("Press", lang)),
                 Do(Ls("Choose a length.", lang))],
                Ls("That's the summary. You can hear it again from the card.", lang)),

            TourStep.Document => new(Ls("Open a whole document", lang),
                [Ls("Files, books and scans open in LorvoLix's own window.", lang),
                 Ls("The page moves along with the voice.", lang)],
                [Do(Ls("Open the sample document.", lang)),
                 Do(Ls("Click any word to read from there.", lang))],
                Ls("That's the document window. Open your own files from the LorvoLix icon in the notification area.", lang)),

            TourStep.VoiceSpeed => new(Ls("Pick a voice and a speed", lang),
                [Ls("Faster, slower, another voice. Whatever is easiest to listen to.", lang)],
                [Do(Ls("Change the speed or the voice.", lang)),
                 Do(Ls("Listen to the difference.", lang))],
                Ls("Saved. Every reading will use it.", lang)),

            TourStep.Audiobook => new(Ls("Turn a book into an audiobook", lang),
                [Ls("Any document or book becomes an audio file. Listen on the way, on a walk, or before sleep.", lang)],
                [Do(Ls("Open the library from the LorvoLix icon in the notification area.", lang)),
                 Do(Ls("Press “Convert a file to audiobook”, or drag a file onto the library.", lang)),
                 Do(Ls("LorvoLix records it in the background. You can keep working.", lang)),
                 Do(Ls("When it's ready, the book waits on the shelf. Press it to listen.", lang))],
                ""),

            _ => new(Ls("You've finished the tour", lang),
                [Ls("You're ready to hear the world.", lang),
                 Ls("If you'd like a refresher, or to change one of your shortcuts, you can do it on this screen.", lang)],
                [],
                "")
        };
    }

    /// <summary>Everything the voice says, in order, as one piece.</summary>
    /// <remarks>
    /// Kept here rather than in the window: <see cref="Of(TourStep, AppLanguage?)"/>
    /// is the single authority for what each step says, and a second list
    /// assembled elsewhere would drift the moment one step changes.
    /// </remarks>
    public string Narration =>
        string.Join(" ", new[] { Title }
            .Concat(Lines)
            .Concat(Instructions.Select(i => i.Spoken ?? i.Text))
            .Where(p => p.Length > 0)
            .Select(Sentence));

    /// <summary>End a line so the voice pauses before the next one starts.</summary>
    /// <remarks>
    /// Kept deliberately small: <see cref="Narration"/> is speech the pupil
    /// hears, so inventing markup here would only get spoken aloud.
    /// </remarks>
    private static string Sentence(string line)
    {
        // Parts that already end in a full stop, !, ?, a colon or an ellipsis are left alone. For
        // example, the Dictate key instruction shows "Hold, speak, release:", which keeps its
        // colon. The length test comes first because line[^1] would throw on an empty string.
        if (line.Length == 0 || ".!?:…".Contains(line[^1]))
        {
            // Parts such as "Press the keys shown on the screen." already end in a full stop, so
            // they come back unchanged and no second stop is added.
            return line;
        }
        // The Welcome title "Welcome to the LorvoLix tour" has no closing punctuation, so
        // Narration speaks it as "Welcome to the LorvoLix tour.", which gives the voice its
        // pause.
        return line + ".";
    }

    /// <summary>
    /// The instruction which asks the pupil to accept the proofreading card's change.
    /// </summary>
    public static TourInstruction ProofreadReplace(AppLanguage? language = null)
    {
        // The "Replace" button is the app's own and is spoken translated like
        // every other UI string.
        var lang = language ?? Loc.Language;
        // Built with the defaults: ShowsShortcut stays false and Spoken stays null, so the
        // instruction shows no key and is spoken as its text.
        return new(Loc.L("Now press “Replace” in the card.", lang));
    }

    /// <summary>
    /// What the tour says before the audiobook step's download prompt, so the
    /// pupil hears <i>why</i> there are credits and what they apply to.
    /// </summary>
    public static string AudiobookCost(AppLanguage? language = null)
    {
        // Resolved the same way as in Of, so the credits line matches the language of the steps
        // around it.
        var lang = language ?? Loc.Language;
        // A fixed sentence that does not depend on any step or plan value.
        return Loc.L(
            "A long book in a cloud voice uses credits. LorvoLix says how many before it starts.",
            lang);
    }

    /// <summary>
    /// The plan note for a tour step's feature, or <c>null</c> where the step
    /// uses no paid feature, the caller does not want tries mentioned, or the
    /// feature has no free tries.
    /// </summary>
    /// <remarks>
    /// Derived from <see cref="PlanFeature"/>, so every step names the same plan
    /// for the same feature.
    /// </remarks>
    /// <param name="mentionsTries">
    /// Whether the note should be given for the feature at all. The quoted tries
    /// follow the feature, not the tour step.
    /// </param>
    public static string? PlanNote(TourStep step, Func<PremiumFeature, bool> mentionsTries)
    {
        // Any one of three conditions gives null: the step has no paid feature, the callback
        // declines that feature, or FeatureGate.FreeTries returns null for it. The "is not { } x"
        // patterns bind the non-null values to feature and tries. For example, Summarize maps to
        // Summary, and if the callback accepts it and FreeTries gives 3, the note says 3 free
        // tries.
        if (PlanFeature(step) is not { } feature || !mentionsTries(feature)
            || FeatureGate.FreeTries(feature) is not { } tries)
        {
            return null;
        }

        // Unlike the other methods, these lookups pass the tries count where the others pass a
        // language. The SaveToAudio note does not insert the count, yet it still needs FreeTries
        // to be non-null, because the check above runs first. Features without a case here also
        // give null.
        return feature switch
        {
            PremiumFeature.DictationCleanup => Loc.L("Dictation works on every plan. Tidying the text is part of the Plus plan, with {0} free tries.", tries),
            PremiumFeature.Proofread => Loc.L("Proofreading is part of the Extended plan, with {0} free tries.", tries),
            PremiumFeature.Summary => Loc.L("Summaries are part of the Extended plan, with {0} free tries.", tries),
            PremiumFeature.DocumentImport => Loc.L("Opening your own documents is part of the Plus plan, with {0} free tries.", tries),
            PremiumFeature.SaveToAudio => Loc.L("Audiobooks are part of the Extended plan, with one free try."),
            _ => null,
        };
    }

    /// <summary>
    /// The paid feature a tour step uses, or <c>null</c> where the step is on
    /// the free plan.
    /// </summary>
    public static PremiumFeature? PlanFeature(TourStep step) => step switch
    {
        TourStep.Dictate => PremiumFeature.DictationCleanup,
        TourStep.Proofread => PremiumFeature.Proofread,
        TourStep.Summarize => PremiumFeature.Summary,
        TourStep.Document => PremiumFeature.DocumentImport,
        TourStep.Audiobook => PremiumFeature.SaveToAudio,
        _ => null,
    };

    /// <summary>
    /// Every permission value gets the same microphone title. PermissionHeading and PermissionLine
    /// build on this title.
    /// </summary>
    public static string PermissionTitle(TourPermission permission, AppLanguage? language = null)
    {
        var lang = language ?? Loc.Language;
        return Loc.L("Microphone", lang);
    }

    /// <summary>
    /// Like the title, the reason is the same for every permission value.
    /// </summary>
    public static string PermissionReason(TourPermission permission, AppLanguage? language = null)
    {
        var lang = language ?? Loc.Language;
        return Loc.L("Dictation needs to hear you.", lang);
    }

    /// <summary>The heading which introduces an inline permission prompt: "First, allow Microphone." Said before the Allow button is focused, so the pupil hears what is being asked of them. One string per language rather than a chain of fragments, whose word order each tongue breaks in its own way.</summary>
    public static string PermissionHeading(TourPermission permission, AppLanguage? language = null)
    {
        // The same lang is passed on to PermissionTitle, so the template and the name it inserts
        // always come from one language.
        var lang = language ?? Loc.Language;
        // The localized template is filled with the localized title. With the keys as written,
        // this gives "First, allow Microphone.".
        return string.Format(Loc.L("First, allow {0}.", lang), PermissionTitle(permission, lang));
    }

    /// <summary>Heading and reason together, for a screen which has room for both.</summary>
    public static string PermissionLine(TourPermission permission, AppLanguage? language = null)
    {
        // Resolved once here so the heading and the reason cannot end up in different languages.
        var lang = language ?? Loc.Language;
        // Heading, then one space, then the reason. With the keys as written, this gives "First,
        // allow Microphone. Dictation needs to hear you.".
        return PermissionHeading(permission, lang) + " " + PermissionReason(permission, lang);
    }
}

/// <summary>One thing the pupil does, and whether the screen shows a key for it.</summary>
/// <remarks>
/// Kept separate from the text because the key must follow the setting, not
/// be written into the sentence: a hand-written <c>Ctrl+R</c> goes stale the
/// moment the pupil picks other keys.
/// </remarks>
public sealed record TourInstruction(string Text, bool ShowsShortcut = false, string? Spoken = null);
