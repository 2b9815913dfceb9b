/*
 * Streams a summary of selected text from SummaryClient into a TextCardModel and hands complete
 * sentences to the narrator through the Speech callbacks as they arrive. Each request gets a
 * generation number. Dismiss or a newer Summarize bumps it, and a running stream loop stops
 * handling events once its number is stale. Speech is tied to the narrator's count of started
 * readings: the count when the request starts decides whether the summary may speak at all, and
 * the count stored for the card decides whether word callbacks may highlight it. Balance updates,
 * plan refusals, completion and failures go out through the constructor callbacks and the events.
 */
using LorvoLix.Core.Ai;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Models;

namespace LorvoLix.Core.Summary;

/// <summary>
/// Runs one summary request at a time. The text is put on a card as it arrives, and each
/// complete sentence is read aloud as soon as it is there.
/// </summary>
public sealed class SummaryController
{
    private readonly SummaryClient _client;
    private readonly System.Action<decimal> _onBalance;
    private readonly System.Action<string> _announce;
    /// <summary>
    /// Cancels the stream of the current request; it is replaced on each request and cleared by
    /// Dismiss.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Bumped by every Summarize and Dismiss; a request acts only while its own copy still equals
    /// this.
    /// </summary>
    private int _generation;
    /// <summary>
    /// True while a streamed narration opened with Begin is running, so later text goes to Append,
    /// and End or Stop closes it.
    /// </summary>
    private bool _isSpeaking;
    /// <summary>
    /// Narrator read count when the request started; any other count later means another reading
    /// began.
    /// </summary>
    private int _readsAtRequest;
    /// <summary>
    /// Set once another reading is seen, and from then on the rest of this request's text is never
    /// spoken.
    /// </summary>
    private bool _isSilenced;
    /// <summary>
    /// Read count of the reading that speaks this card, or null when none does; word highlights
    /// apply only while it is still the latest.
    /// </summary>
    private int? _cardRead;
    /// <summary>
    /// Whether that reading came from ReadAloud, which Dismiss ends with StopRead rather than Stop.
    /// </summary>
    private bool _cardReadIsReplay;
    /// <summary>
    /// Received text not yet handed to the narrator, held until a sentence end arrives.
    /// </summary>
    private string _unspoken = string.Empty;

    public SummaryController(SummaryClient client,
        Speech speech,
        System.Action<decimal> onBalance, System.Action<string> announce)
    {
        _client = client;
        _speech = speech;
        _onBalance = onBalance;
        _announce = announce;
    }

    /// <summary>What the controller needs from the narrator.</summary>
    public sealed record Speech(
        System.Func<int> ReadsStarted,
        System.Action<string> Begin, System.Action<string> Append, System.Action End, System.Action Stop,
        System.Action<string> Replay, System.Action StopRead);

    public TextCardModel? Card { get; private set; }

    /// <summary>Whether the card is still showing the newest reading.</summary>
    public bool IsShowingTheLatestRead => Card is not null && _cardRead == _speech.ReadsStarted();

    public event System.Action<TextCardModel>? CardShown;
    public event System.Action? CardDismissed;
    public event System.Action? Finished;
    public event System.Action<PlanRequired>? PlanRequired;

    private readonly SummaryController.Speech _speech;

    // ------------------------------------------------------------------ request

    public async Task Summarize(string selection, SummaryLength length)
    {
        var input = selection.Trim();
        // A blank selection starts nothing and leaves any current card in place.
        if (input.Length == 0) return;

        Dismiss();

        // Dismiss already bumped the generation; taking one more gives this request a number that
        // any older loop still running sees as stale.
        var generation = ++_generation;
        var card = new TextCardModel();
        Card = card;
        _unspoken = string.Empty;
        _isSpeaking = false;
        _isSilenced = false;
        _cardRead = null;
        _cardReadIsReplay = false;
        // Snapshot used by Say: if any reading starts after this, the summary stays silent.
        _readsAtRequest = _speech.ReadsStarted();
        var cts = new CancellationTokenSource();
        _cts = cts;
        CardShown?.Invoke(card);

        try
        {
            await foreach (var response in _client.SummarizeAsync(input, length, cts.Token))
            {
                // A newer request or Dismiss has taken over, so this loop stops without touching
                // the card.
                if (generation != _generation) return;
                Handle(response, card);
            }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Dismissed.
        }
        catch (LorvoLix.Core.Ai.AiException failure)
        {
            if (generation != _generation) return;
            // A plan refusal replaces the card with the PlanRequired prompt only when someone
            // listens to that event; otherwise it is shown as an ordinary failure.
            if (failure.Kind == AiFailure.PlanRequired && failure.Refusal is { } refusal && PlanRequired is { } ask)
            {
                Dismiss();
                ask(refusal);
                return;
            }
            Fail(SummaryClient.Message(failure), card);
        }
        catch (System.Exception failure)
        {
            if (generation != _generation) return;
            // The stream broke before the server said how: report it as worth trying again.
            Fail(SummaryClient.Message(new LorvoLix.Core.Ai.AiException(AiFailure.TryAgain, failure.Message, null, null, false, false, failure, null)), card);
        }
    }

    public void Dismiss()
    {
        // Incrementing first makes any running Summarize loop return at its next event or failure.
        _generation++;
        _cts?.Cancel();
        _cts = null;
        // Only a narration this controller opened is stopped.
        if (_isSpeaking) _speech.Stop();
        // A replay is stopped only while it is still the latest reading, so a reading started
        // since then is left alone.
        if (_cardReadIsReplay && _cardRead == _speech.ReadsStarted()) _speech.StopRead();
        _isSpeaking = false;
        _cardRead = null;
        _cardReadIsReplay = false;

        // Speech state is reset even when there is no card; the event fires only when a card was
        // shown.
        if (Card is null) return;
        Card = null;
        CardDismissed?.Invoke();
    }

    // ------------------------------------------------------------------ card actions

    /// <summary>Reads the finished card aloud from the start.</summary>
    public void ReadAloud()
    {
        // Only a finished or failed card that has text can be read; a card still streaming is
        // ignored.
        if (Card is not { IsDone: true, Text.Length: > 0 } card) return;
        // Marked as not streaming, so Dismiss ends this reading with StopRead instead of Stop.
        _isSpeaking = false;
        _speech.Replay(card.Text);
        // Read after Replay so it matches the count that WordSpoken and Dismiss compare against.
        _cardRead = _speech.ReadsStarted();
        _cardReadIsReplay = true;
    }

    /// <summary>
    /// A word of the card, called back while it is being spoken: the word and its sentence, as
    /// offsets into the text being read, moved into the card's text. When the card is not what
    /// is being read, the highlight is cleared.
    /// </summary>
    public void WordSpoken(TextRange word, TextRange? sentence, string? readingText)
    {
        if (Card is not { } card) return;
        // Offsets are moved only when the current reading is the card's own and its text can be
        // found in the card's text.
        if (_cardRead != _speech.ReadsStarted() || readingText is null
            || OffsetOf(readingText, card.Text) is not { } shift)
        {
            card.SetHighlight(null);
            return;
        }
        // Example: a word at 3 in a reading whose text starts 7 characters into the card moves to
        // location 10; lengths stay the same.
        card.SetHighlight((new TextRange(word.Location + shift, word.Length),
            sentence is { } s ? new TextRange(s.Location + shift, s.Length) : null));
    }

    // ------------------------------------------------------------------ responses

    private void Handle(SummaryEvent response, TextCardModel card)
    {
        switch (response)
        {
            // A Started event that carries no balance is ignored.
            case SummaryEvent.Started { Balance: { } balance } : _onBalance(balance); break;
            case SummaryEvent.Progress { Done: var done, Total: var total }: card.Preparing(done, total); break;
            case SummaryEvent.Text { Piece: var piece }:
                card.Append(piece);
                // The card shows every piece at once, but speech waits in the buffer until a
                // sentence is complete.
                _unspoken += piece;
                SpeakCompleteSentences();
                break;
            case SummaryEvent.Finished { Truncated: var truncated, Balance: var balance }:
                if (balance is { } remaining) _onBalance(remaining);
                card.Finish(truncated);
                // Speaks whatever is left without a sentence end, then closes the narration.
                FinishSpeech();
                _announce(Loc.L("The summary is ready"));
                Finished?.Invoke();
                break;
        }
    }

    private void Fail(string message, TextCardModel card)
    {
        card.Fail(message);
        // Text received before the failure is still spoken, then the narration closes.
        FinishSpeech();
        _announce(message);
    }

    private void SpeakCompleteSentences()
    {
        // Example: a buffer holding "Hello world. Next" gives end 13, so "Hello world. " is said
        // and "Next" waits for more text.
        if (EndOfLastSentence(_unspoken) is { } end && end > 0)
        {
            var speakable = _unspoken[..end];
            _unspoken = _unspoken[end..];
            Say(speakable);
        }
    }

    private void FinishSpeech()
    {
        var rest = _unspoken;
        _unspoken = string.Empty;
        // Leftovers made only of whitespace are dropped.
        if (!string.IsNullOrWhiteSpace(rest)) Say(rest);
        // Leaves the buffer empty, whatever Say did with it.
        _unspoken = string.Empty;

        if (_isSpeaking) _speech.End();
        _isSpeaking = false;
    }

    private void Say(string text)
    {
        // A cut made only of line breaks, such as a lone "\n" at the start of the buffer, reaches
        // here.
        if (string.IsNullOrWhiteSpace(text))
        {
            // Nothing spoken in it — remember it, with what is said next.
            _unspoken = text + _unspoken;
            return;
        }
        // Once a narration is open it keeps running, even if other readings started in the
        // meantime.
        if (_isSpeaking) { _speech.Append(text); return; }
        // Another reading started since the request: the summary stays silent from then on.
        if (_isSilenced) return;
        // Checked only before the first sentence; the flag makes the decision final for this
        // request.
        if (_speech.ReadsStarted() != _readsAtRequest) { _isSilenced = true; return; }
        _isSpeaking = true;
        _speech.Begin(text);
        // Remembered so WordSpoken highlights this card while this narration is the latest
        // reading.
        _cardRead = _speech.ReadsStarted();
        _cardReadIsReplay = false;
    }

    // ------------------------------------------------------------------ pure logic

    /// <summary>The index after the last sentence end or line break, if there is one.</summary>
    public static int? EndOfLastSentence(string text)
    {
        // Example: in "Hi! 1. Item\nMore" a sentence ends at 4 after "! ", the list dot is
        // skipped, and one ends at 12 after the line break; the last end found is returned.
        int? end = null;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c is '\n' or '\r') { end = i + 1; continue; }
            var sentenceDot = (c == '.' && !IsListNumber(text, i)) || c is '!' or '?' or ':';
            // A mark at the very end of the text does not count yet; the sentence waits for the
            // whitespace that follows, and that whitespace is included in the cut.
            if (sentenceDot && i + 1 < text.Length && char.IsWhiteSpace(text[i + 1]))
                end = i + 2;
        }
        return end;
    }

    private static bool IsListNumber(string text, int dot)
    {
        // Walks back over the digits before the dot.
        var start = dot;
        while (start > 0 && char.IsDigit(text[start - 1])) start--;
        // No digit before the dot means an ordinary full stop.
        if (start == dot) return false;
        // Digits at the start of the text or after whitespace count as a list number, as in "2. "
        // or " 10. ".
        return start == 0 || char.IsWhiteSpace(text[start - 1]);
    }

    /// <summary>Where the text being read starts within the card's text, if it can be found.</summary>
    public static int? OffsetOf(string reading, string card)
    {
        if (reading.Length == 0) return null;
        // Fast path: the reading is the card's text from its start.
        if (card.StartsWith(reading, System.StringComparison.Ordinal)) return 0;
        var lead = reading.Trim();
        // Matches on at most the first 40 characters of the trimmed reading.
        var probe = lead[..System.Math.Min(40, lead.Length)];
        if (probe.Length == 0) return null;
        var at = card.IndexOf(probe, System.StringComparison.Ordinal);
        // Example: reading "  Hello world" in the card "Summary: Hello world" finds the probe at 9
        // in the card and at 2 in the reading, so the shift is 7; a negative shift gives null.
        return at >= 0 ? at - reading.IndexOf(probe, System.StringComparison.Ordinal) is var d && d >= 0 ? d : null : null;
    }
}
