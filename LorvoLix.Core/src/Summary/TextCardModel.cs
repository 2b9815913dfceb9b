/*
 * Holds what a summary or translation card displays: the text gathered so far, its phase, part
 * progress, truncation, failure message and spoken highlight, plus a switch that shows a
 * translation's original. SummaryController drives a summary card through the internal Preparing,
 * Append, Finish and Fail calls, and each of these raises Changed. Highlight updates raise
 * HighlightChanged separately. Translation cards are created already finished. Sample and
 * SampleTranslation build cards in a chosen state with no service behind them.
 */
using LorvoLix.Core.Localization;
using LorvoLix.Core.Models;

namespace LorvoLix.Core.Summary;

/// <summary>
/// What a card shows for a summary or a translation: the text so far, its progress, and the
/// headline. Free of UI types.
/// </summary>
public sealed class TextCardModel
{
    private bool _showsOriginal;

    public TextCardModel(TextCardKind kind = TextCardKind.Summary) => Kind = kind;

    /// <summary>
    /// A blank original is stored as null, so ShowsOriginal can never turn on for that card.
    /// </summary>
    public static TextCardModel Translation(string original, string translated) => new(TextCardKind.Translation)
    {
        Text = translated,
        Original = original.Trim() is { Length: > 0 } o ? o : null,
        Phase = TextCardPhase.Finished,
    };

    public TextCardKind Kind { get; }
    public string Text { get; private set; } = string.Empty;

    /// <summary>What to show when this is a translation and the person wants the page back.</summary>
    public string? Original { get; private set; }

    public bool ShowsOriginal
    {
        get => _showsOriginal;
        set
        {
            // Ignored when the value is unchanged, or when asking for an original that does not
            // exist.
            if (_showsOriginal == value || (value && Original is null)) return;
            _showsOriginal = value;
            Changed?.Invoke();
            // HighlightChanged also fires because the shown text switches between Original and
            // Text, while Highlight offsets always index Text.
            HighlightChanged?.Invoke();
        }
    }

    /// <summary>The text to show: the result, or its original while the other is wanted.</summary>
    public string ShownText => ShowsOriginal ? (Original ?? Text) : Text;
    public TextCardPhase Phase { get; private set; }

    /// <summary>Screens done and screens to do, when the text was long enough to read in parts.</summary>
    public (int Done, int Total) Parts { get; private set; }

    public bool Truncated { get; private set; }
    public string? Failure { get; private set; }

    /// <summary>No cost is shown.</summary>
    public string? CostLine => null;

    /// <summary>
    /// What is being read just now, as offsets into <see cref="Text"/>: the word, and the
    /// sentence it is in. Nothing is highlighted when the card is not what is being spoken.
    /// </summary>
    public (TextRange Word, TextRange? Sentence)? Highlight { get; private set; }

    public event System.Action? Changed;
    public event System.Action? HighlightChanged;
    public bool IsDone => Phase is TextCardPhase.Finished or TextCardPhase.Failed;

    public string Title => Kind == TextCardKind.Translation ? Loc.L("Translation") : Loc.L("Summary");

    public string StatusLine
    {
        get
        {
            if (ShowsOriginal) return Loc.L("The original text.");
            if (Kind == TextCardKind.Translation) return Phase == TextCardPhase.Finished ? Loc.L("Translation ready.") : Loc.L("Translating…");
            return SummaryStatus;
        }
    }

    /// <summary>
    /// Example: Parts (2, 5) shows part 3 of 5, and because Done is capped at Total, (5, 5) shows
    /// part 5 of 5. Writing, and any other phase not matched here, shows the writing status.
    /// </summary>
    private string SummaryStatus => Phase switch
    {
        TextCardPhase.Failed => Failure ?? Loc.L("The summary failed. Try again."),
        TextCardPhase.Preparing when Parts.Total > 0 => Loc.L("Reading a long text: part {0} of {1}…", System.Math.Min(Parts.Done + 1, Parts.Total), Parts.Total),
        TextCardPhase.Preparing => Loc.L("Reading a long text…"),
        TextCardPhase.Finished => Truncated ? Loc.L("The summary was cut short.") : Loc.L("Summary ready."),
        _ => Loc.L("Writing the summary…"),
    };

    // ------------------------------------------------------------------ updates

    /// <summary>A fixed card for screenshots and UI inspection, with no service behind it.</summary>
    public static TextCardModel Sample(string text, TextCardPhase phase, string? failure = null,
        (TextRange Word, TextRange? Sentence)? highlight = null)
    {
        var model = new TextCardModel();
        // Append also sets the Writing phase, which stays unless the switch below picks another.
        if (text.Length > 0) model.Append(text);
        switch (phase)
        {
            // A Preparing sample uses fixed progress of 2 of 5.
            case TextCardPhase.Preparing: model.Preparing(2, 5); break;
            case TextCardPhase.Finished: model.Finish(truncated: false); break;
            case TextCardPhase.Failed: model.Fail(failure ?? Loc.L("The summary failed. Try again.")); break;
        }
        model.SetHighlight(highlight);
        return model;
    }

    /// <summary>A fixed translation card for introspection: the original above the translation.</summary>
    public static TextCardModel SampleTranslation(string original, string translated, (TextRange Word, TextRange? Sentence)? highlight)
    {
        var card = Translation(original, translated);
        card.SetHighlight(highlight);
        return card;
    }

    internal void Preparing(int done, int total)
    {
        Phase = TextCardPhase.Preparing;
        Parts = (done, total);
        Changed?.Invoke();
    }

    internal void Append(string piece)
    {
        // Each piece puts the card back in Writing, which ends a Preparing phase.
        Phase = TextCardPhase.Writing;
        Text += piece;
        Changed?.Invoke();
    }

    internal void Finish(bool truncated)
    {
        Phase = TextCardPhase.Finished;
        Truncated = truncated;
        Changed?.Invoke();
    }

    internal void Fail(string message)
    {
        Phase = TextCardPhase.Failed;
        Failure = message;
        Changed?.Invoke();
    }

    internal void SetHighlight((TextRange Word, TextRange? Sentence)? highlight)
    {
        // The whole tuple is compared, so setting an identical highlight raises no event.
        if (Highlight == highlight) return;
        Highlight = highlight;
        HighlightChanged?.Invoke();
    }
}
