/*
 * Defines the tour's rules as extension methods on TourStep: the teaching order, each step's
 * chapter, hotkey and permissions, moving forward and back, and which events finish a step. Absorb
 * is pure. The caller passes in the TourProgress returned by the previous call and keeps the new
 * one, and that is how two-part steps remember their first moment. WireName and Named give the
 * string form that TourStateStore saves. TourEvents turns reading sources and settings diffs into
 * events, and TourChapters gives localized chapter titles.
 */
namespace LorvoLix.Core.Tour;

using LorvoLix.Core.Localization;
using LorvoLix.Core.Settings;

public static class TourSteps
{
    /// <summary>The order the app teaches by.</summary>
    public static IReadOnlyList<TourStep> Flow { get; } =
    [
        TourStep.Welcome,
        TourStep.ReadSelection,
        TourStep.PauseResume,
        TourStep.Highlight,
        TourStep.FullScreen,
        TourStep.Region,
        TourStep.Translate,
        TourStep.Dictate,
        TourStep.Proofread,
        TourStep.Summarize,
        TourStep.Document,
        TourStep.Audiobook,
        TourStep.Finish,
    ];

    /// <summary>
    /// Holds every enum member, including VoiceSpeed, which Flow leaves out. Named searches this
    /// list, so a saved VoiceSpeed still resolves.
    /// </summary>
    public static IReadOnlyList<TourStep> All { get; } = Enum.GetValues<TourStep>();

    /// <summary>The steps that ask the learner to do something, in order.</summary>
    public static IReadOnlyList<TourStep> PracticeSteps { get; } = Flow.Where(IsPractice).ToArray();

    /// <summary>
    /// Welcome and Finish have no chapter and get null. VoiceSpeed is filed under Documents even
    /// though it is not in Flow.
    /// </summary>
    public static TourChapter? Chapter(this TourStep step) => step switch
    {
        TourStep.ReadSelection or TourStep.PauseResume or TourStep.Highlight => TourChapter.Listen,
        TourStep.FullScreen or TourStep.Region or TourStep.Translate => TourChapter.Screen,
        TourStep.Dictate or TourStep.Proofread or TourStep.Summarize => TourChapter.Write,
        TourStep.Document or TourStep.VoiceSpeed or TourStep.Audiobook => TourChapter.Documents,
        _ => null,
    };

    /// <summary>The key the learner is shown for a step, and the one the app reads when that step is asked for.</summary>
    public static HotkeyAction? Hotkey(this TourStep step) => step switch
    {
        TourStep.ReadSelection => HotkeyAction.ReadText,
        TourStep.PauseResume => HotkeyAction.Pause,
        TourStep.FullScreen => HotkeyAction.FullScreen,
        TourStep.Region => HotkeyAction.Region,
        TourStep.Translate => HotkeyAction.Translate,
        TourStep.Dictate => HotkeyAction.Dictate,
        TourStep.Proofread => HotkeyAction.Proofread,
        TourStep.Summarize => HotkeyAction.Summarize,
        _ => null,
    };

    /// <summary>
    /// Only Dictate needs a permission; every other step gets an empty list.
    /// </summary>
    public static IReadOnlyList<TourPermission> Permissions(this TourStep step)
        => step switch
        {
            TourStep.Dictate => [TourPermission.Microphone],
            _ => [],
        };

    /// <summary>A step the learner answers, as opposed to one the tour shows.</summary>
    public static bool IsPractice(this TourStep step) => step is not (TourStep.Welcome or TourStep.Audiobook or TourStep.Finish);

    /// <summary>The next step in the flow, or null at the end.</summary>
    public static TourStep? Next(this TourStep step)
    {
        // A step outside Flow gives -1 and therefore null. For example, Welcome at index 0 gives
        // ReadSelection, and Finish at index 12 gives null.
        var index = IndexInFlow(step);
        return index < 0 || index + 1 >= Flow.Count ? null : Flow[index + 1];
    }

    /// <summary>The previous step in the flow, or null at the start.</summary>
    public static TourStep? Previous(this TourStep step)
    {
        var index = IndexInFlow(step);
        // Both index 0 (Welcome) and -1 (not in Flow) give null.
        return index <= 0 ? null : Flow[index - 1];
    }

    /// <summary>
    /// A linear search over Flow. Each step appears in Flow at most once, so the first match is its
    /// only position.
    /// </summary>
    private static int IndexInFlow(TourStep step)
    {
        for (var i = 0; i < Flow.Count; i++)
        {
            if (Flow[i] == step)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Whether <paramref name="e"/> does this step, and the accumulated moments a step needs more than one of.
    /// Pause is done by pausing and then reading on, Proofread by looking at the card and then taking the text.
    /// Starting a reading never counts for Pause.
    /// </summary>
    public static (TourProgress Progress, bool Advanced) Absorb(this TourStep step, TourEvent e, TourProgress progress)
        => (step, e) switch
        {
            (TourStep.ReadSelection, TourEvent.SelectionReadStarted)
                or (TourStep.FullScreen, TourEvent.FullScreenReadStarted)
                or (TourStep.Region, TourEvent.RegionReadStarted)
                or (TourStep.Translate, TourEvent.TranslationShown)
                or (TourStep.Highlight, TourEvent.HighlightChanged)
                or (TourStep.Dictate, TourEvent.DictationTyped)
                or (TourStep.Summarize, TourEvent.SummaryShown)
                or (TourStep.Document, TourEvent.SampleDocumentOpened)
                or (TourStep.VoiceSpeed, TourEvent.VoiceChanged or TourEvent.SpeedChanged)
            => (progress, true),
            (TourStep.PauseResume, TourEvent.Paused) => (progress with { SawPause = true }, false),
            (TourStep.PauseResume, TourEvent.Resumed) => (progress, progress.SawPause),
            (TourStep.Proofread, TourEvent.ProofreadShown) => (progress with { SawProofreadCard = true }, false),
            (TourStep.Proofread, TourEvent.ProofreadReplaced) => (progress, true),
            _ => (progress, false),
        };

    /// <summary>A stored name is the member's own name with a lower-case first letter, so an unknown one (an older install, a newer one) resumes nowhere.</summary>
    public static string WireName(this TourStep step)
    {
        // The first name declared for the step: ToString may give another name the tour window
        // calls the step by (Highlighting for Highlight), and that one is never stored.
        var name = TolerantEnumConverter<TourStep>.DeclaredName(step);
        // For example, PauseResume becomes pauseResume. Enum member names are never empty, so
        // name[0] always exists.
        return char.ToLowerInvariant(name[0]) + name[1..];
    }

    public static TourStep? Named(string? wireName)
    {
        // A missing or empty stored value means no lesson was open.
        if (string.IsNullOrEmpty(wireName))
        {
            return null;
        }

        foreach (var step in All)
        {
            // The comparison is ordinal, so case must match exactly: the stored text "PauseResume"
            // resolves to nothing.
            if (string.Equals(WireName(step), wireName, StringComparison.Ordinal))
            {
                return step;
            }
        }

        return null;
    }
}

public static class TourChapters
{
    public static string Title(this TourChapter chapter, AppLanguage? language = null)
    {
        // Without an explicit language, the current language from Loc is used.
        language ??= Loc.Language;
        // Any chapter other than the first three falls through to the Documents title.
        return chapter switch
        {
            TourChapter.Listen => Loc.L("Hear", language.Value),
            TourChapter.Screen => Loc.L("From the screen", language.Value),
            TourChapter.Write => Loc.L("Write", language.Value),
            _ => Loc.L("Documents", language.Value),
        };
    }

    /// <summary>Each chapter once; the other names a chapter goes by are not chapters of their own.</summary>
    public static IReadOnlyList<TourChapter> All { get; } = Enum.GetValues<TourChapter>().Distinct().ToArray();
}

/// <summary>What the learner just did, in the words the app already uses, so the screens report it and the tour reads it.</summary>
public static class TourEvents
{
    /// <summary>The tour event for a reading started from the named source, or null for a source the tour does not follow.</summary>
    public static TourEvent? ReadStarted(string kind) => kind switch
    {
        "text" => TourEvent.SelectionReadStarted,
        "full_screen" => TourEvent.FullScreenReadStarted,
        "region" => TourEvent.RegionReadStarted,
        "translate" => TourEvent.TranslateReadStarted,
        "document" => TourEvent.DocumentReadStarted,
        _ => null,
    };

    /// <summary>The tour-relevant changes between two saved settings: the whole-file save passes the old one, so a moved slider, a picked colour or a picked voice is all in here.</summary>
    public static IReadOnlyList<TourEvent> Changes(AppSettings old, AppSettings now)
    {
        // Events come out in a fixed order (highlight, voice, speed), each at most once.
        var done = new List<TourEvent>();

        // Case is ignored, so "#ABCDEF" and "#abcdef" count as the same colour.
        if (!string.Equals(old.HighlightColorHex, now.HighlightColorHex, StringComparison.OrdinalIgnoreCase))
        {
            done.Add(TourEvent.HighlightChanged);
        }

        // Switching the engine or any of the listed voice ids adds a single VoiceChanged, however
        // many of them changed together.
        if (old.SingleVoiceId != now.SingleVoiceId || old.HebrewVoiceId != now.HebrewVoiceId || old.EnglishVoiceId != now.EnglishVoiceId
            || old.TtsEngine != now.TtsEngine || old.CloudBestVoiceId != now.CloudBestVoiceId || old.CloudMediumVoiceId != now.CloudMediumVoiceId
            || old.EdgeHebrewVoiceId != now.EdgeHebrewVoiceId || old.EdgeEnglishVoiceId != now.EdgeEnglishVoiceId)
        {
            done.Add(TourEvent.VoiceChanged);
        }

        // Rates are kept per engine. The first engine whose rate differs adds SpeedChanged, and
        // break stops a duplicate. For example, a new colour plus a new rate gives
        // [HighlightChanged, SpeedChanged].
        foreach (var engine in Enum.GetValues<TtsEngineKind>())
        {
            if (old.SpeechRateFor(engine) != now.SpeechRateFor(engine))
            {
                done.Add(TourEvent.SpeedChanged);
                break;
            }
        }

        return done;
    }
}
