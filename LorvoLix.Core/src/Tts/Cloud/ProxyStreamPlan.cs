/*
 * Turns a list of speech runs into proxy request pieces. Tokens splits each run's text at
 * whitespace and cuts any word longer than the cap, PlanPerRun packs those tokens into pieces
 * whose target grows from the first target by Growth, and MakePiece groups each piece's
 * consecutive same-voice tokens into spans with source ranges. ForRead uses the streaming limits
 * only when the proxy has answered yes; an unknown or negative answer falls back to one-voice
 * pieces of at most 1,000 characters. Sentence and clause detection look at the last character of
 * a token that is not a closing quote or bracket.
 */
using System.Globalization;
using LorvoLix.Core.Models;

namespace LorvoLix.Core.Tts.Cloud;

/// <summary>One streamed request boundary.</summary>
public sealed record ProxyStreamSpan(string Text, string Voice, TextRange SourceRange);

/// <summary>One playable portion of a streamed request. A boundary can start a new span without breaking the
/// piece.</summary>
public sealed record ProxyStreamPiece(
    IReadOnlyList<ProxyStreamSpan> Spans, IReadOnlyList<TextRange> Words, int CharacterCount)
{
    /// <summary>
    /// An empty piece reports 0 for both ends; otherwise the range runs from the first span's start
    /// to the last span's end, including any source whitespace between spans.
    /// </summary>
    public int SourceStart => Spans.Count > 0 ? Spans[0].SourceRange.Location : 0;
    public int SourceEnd => Spans.Count > 0 ? Spans[^1].SourceRange.End : 0;

    public IReadOnlyList<ProxyTtsSegment> Segments =>
        Spans.Select(s => new ProxyTtsSegment(s.Text, s.Voice)).ToList();

    /// <summary>
    /// Joining with single spaces matches how CharacterCount is accumulated (token lengths plus one
    /// per gap), so for pieces built here Text.Length equals CharacterCount.
    /// </summary>
    public string Text => string.Join(' ', Spans.Select(s => s.Text));
}

/// <summary>Cuts proxy narration runs into request-sized pieces.
///
/// This is a separate decision from <see cref="ProxyStartBuffer"/>: the buffer is how much audio is merged
/// before the device starts from a cold stream, while these numbers are how much one proxy request carries.
/// The start is small — 140 characters is about four seconds at normal speed — and each following piece
/// grows until it reaches the cap.</summary>
public static class ProxyStreamPlan
{
    /// <summary>The first piece covers enough to speak immediately; it is also what the standard local path uses
    /// as its clause cut.</summary>
    public const int FirstPieceTarget = 140;

    /// <summary>Each following piece is this many times longer than the last, until it reaches its cap.</summary>
    public const int Growth = 3;

    /// <summary>The default span cap: scattered voice marks split spans, not requests.</summary>
    public const int MaxSpansPerPiece = 50;

    /// <summary>The local speech engines' ceiling.</summary>
    public const int MaxPieceLength = 5_000;

    /// <summary>The premium cap.</summary>
    public const int PremiumMaxPieceLength = 3_000;

    /// <summary>
    /// Only Best gets the 3,000 premium cap; every other tier gets 5,000.
    /// </summary>
    public static int CapFor(ProxyTtsTier tier) => tier == ProxyTtsTier.Best ? PremiumMaxPieceLength : MaxPieceLength;

    /// <summary>The cut for proxy playback: unbounded spans over a streaming server, one span per boundary
    /// elsewhere. Capability is checked, not version.</summary>
    public static IReadOnlyList<ProxyStreamPiece> ForRead(
        IReadOnlyList<SpeechRun> runs, ProxyTtsTier tier,
        Func<TextScript, string> voiceForScript, bool? supportsStreamingSegments)
        => supportsStreamingSegments == true
            ? Plan(runs, voiceForScript, FirstPieceTarget, CapFor(tier))
            : Plan(runs, voiceForScript, FirstPieceTarget, LegacyMaxPieceLength, maxSpans: 1);

    /// <summary>A legacy local server encodes the whole request before its first chunk, so its cut bounds
    /// startup there rather than merely what is cached.</summary>
    public const int LegacyMaxPieceLength = 1_000;

    /// <summary>Cuts for a voice-per-script read; the reading path's run-aware cut is
    /// <see cref="PlanPerRun"/>.</summary>
    public static IReadOnlyList<ProxyStreamPiece> Plan(
        IReadOnlyList<SpeechRun> runs, Func<TextScript, string> voice,
        int firstTarget = FirstPieceTarget, int cap = MaxPieceLength, int maxSpans = MaxSpansPerPiece)
    {
        ArgumentNullException.ThrowIfNull(voice);
        // Adapts a per-script voice lookup to the per-run form by reading each run's Script.
        return PlanPerRun(runs, run => voice(run.Script), firstTarget, cap, maxSpans);
    }

    /// <summary>Cuts proxy narration runs into source-aware request pieces.
    ///
    /// Stops follow natural text: a sentence ends a piece once the target is reached, a comma-like mark ends
    /// one at the cap, and whitespace is the fallback. A run boundary with the same voice does not end a piece,
    /// and span boundaries are recorded for alignment and voice-attribution playback rather than for network
    /// pacing.</summary>
    public static IReadOnlyList<ProxyStreamPiece> PlanPerRun(
        IReadOnlyList<SpeechRun> runs, Func<SpeechRun, string> voiceForRun,
        int firstTarget = FirstPieceTarget, int cap = MaxPieceLength, int maxSpans = MaxSpansPerPiece)
    {
        ArgumentNullException.ThrowIfNull(runs);
        ArgumentNullException.ThrowIfNull(voiceForRun);
        ArgumentOutOfRangeException.ThrowIfLessThan(firstTarget, 1);
        // A cap of 2 or more means a surrogate pair always fits in one split token, so
        // SplitOverlong never yields an empty one.
        ArgumentOutOfRangeException.ThrowIfLessThan(cap, 2);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxSpans, 1);

        List<ProxyStreamPiece> pieces = [];
        List<Token> current = [];
        // count is the length the piece's joined text will have; spanCount is the number of voice
        // changes in the current piece plus one.
        int count = 0;
        int spanCount = 0;

        // The target is firstTarget multiplied by Growth once per piece already emitted, stopping
        // once it reaches the cap; with the defaults and cap 5,000 it runs 140, 420, 1,260, 3,780,
        // then 5,000 for every later piece.
        int Target()
        {
            int target = firstTarget;
            for (int i = 0; i < pieces.Count && target < cap; i++)
                target *= Growth;
            return Math.Min(target, cap);
        }

        void Flush()
        {
            if (current.Count == 0) return;
            pieces.Add(MakePiece(current, count));
            current = [];
            count = 0;
            spanCount = 0;
        }

        foreach (var token in Tokens(runs, voiceForRun, cap))
        {
            int target = Target();
            // The hard limit is half again the target but never above the cap; for the first piece
            // that is 140 + 70 = 210.
            int ceiling = Math.Min(cap, target + target / 2);

            // Scattered voice marks in mixed-language text make runs one to six words long. The piece boundary is
            // the safety boundary; additional spans are control boundaries and should not force needless network
            // calls once a coherent sentence has accumulated.
            bool startsSpan = current.Count == 0 || current[^1].Voice != token.Voice;
            // Counts the space that will join this token to the previous one.
            int separator = current.Count != 0 ? 1 : 0;
            // Cuts before adding when the token would push past the ceiling, which is the
            // whitespace fallback, or when it would open a span beyond maxSpans; with maxSpans 1
            // every voice change starts a new piece.
            if (current.Count > 0 && (count + token.Text.Length + separator > ceiling
                || startsSpan && spanCount >= maxSpans))
                Flush();

            // Repeats the startsSpan test because Flush may have just emptied current, making this
            // token the first span of a new piece.
            if (current.Count == 0 || current[^1].Voice != token.Voice) spanCount++;
            count += token.Text.Length + (current.Count != 0 ? 1 : 0);
            current.Add(token);

            // A sentence end closes the piece once it holds two fifths of the target (56 of 140);
            // a comma-like or sentence end closes it at the full target; otherwise the piece grows
            // until the ceiling check cuts it.
            if (count >= target * 2 / 5 && EndsSentence(token.Text)) Flush();
            else if (count >= target && EndsClause(token.Text)) Flush();
        }
        // Emits the trailing tokens; with no tokens at all the result is an empty list.
        Flush();
        return pieces;
    }

    /// <summary>
    /// Yields each run's whitespace-separated words, any word longer than the cap split so no token
    /// exceeds it, each carrying its absolute source offset.
    /// </summary>
    private static IEnumerable<Token> Tokens(
        IReadOnlyList<SpeechRun> runs, Func<SpeechRun, string> voice, int cap)
    {
        foreach (var run in runs)
        {
            if (string.IsNullOrEmpty(run.Text)) continue;
            string? runVoice = null;
            foreach (var (start, length) in WhitespaceTokens(run.Text))
            foreach (var (tokenStart, tokenLength) in SplitOverlong(run.Text, start, length, cap))
            {
                // The voice is looked up once per run and only when the run yields a token, so a
                // whitespace-only run never calls voiceForRun.
                runVoice ??= voice(run);
                // Start is run.GlobalOffset plus the position within the run, so ranges refer to
                // the whole source text.
                yield return new Token(run.Text.Substring(tokenStart, tokenLength),
                    run.GlobalOffset + tokenStart, runVoice);
            }
        }
    }

    /// <summary>
    /// Yields start and length of each maximal non-whitespace stretch; empty or all-whitespace text
    /// yields nothing.
    /// </summary>
    internal static IEnumerable<(int Start, int Length)> WhitespaceTokens(string text)
    {
        int index = 0;
        while (true)
        {
            while (index < text.Length && char.IsWhiteSpace(text[index])) index++;
            if (index >= text.Length) yield break;
            int start = index;
            while (index < text.Length && !char.IsWhiteSpace(text[index])) index++;
            yield return (start, index - start);
        }
    }

    /// <summary>
    /// Splits one token into pieces of at most limit code units, cutting between text elements so a
    /// combining sequence stays whole; for limit 4 a ten-letter word gives (0,4), (4,4), (8,2)
    /// relative to start.
    /// </summary>
    private static IEnumerable<(int Start, int Length)> SplitOverlong(
        string text, int start, int length, int limit)
    {
        if (length <= limit)
        {
            yield return (start, length);
            yield break;
        }

        int end = start + length;
        int pieceStart = start;
        int index = start;
        while (index < end)
        {
            int textElementLength = Math.Min(StringInfo.GetNextTextElementLength(text, index), end - index);
            // A single text element longer than the limit cannot stay whole, so the piece so far
            // is emitted and the element is then cut between code points, never inside a surrogate
            // pair.
            if (textElementLength > limit)
            {
                if (index > pieceStart)
                {
                    yield return (pieceStart, index - pieceStart);
                    pieceStart = index;
                }

                int cursor = index;
                int elementEnd = index + textElementLength;
                while (cursor < elementEnd)
                {
                    int codeUnits = char.IsHighSurrogate(text[cursor]) && cursor + 1 < elementEnd ? 2 : 1;
                    if (cursor + codeUnits - pieceStart > limit)
                    {
                        yield return (pieceStart, cursor - pieceStart);
                        pieceStart = cursor;
                    }
                    cursor += codeUnits;
                }
                index += textElementLength;
                continue;
            }

            // Adding this element would exceed the limit, so the piece ends before it.
            if (index + textElementLength - pieceStart > limit)
            {
                yield return (pieceStart, index - pieceStart);
                pieceStart = index;
            }
            index += textElementLength;
        }

        if (pieceStart < end) yield return (pieceStart, end - pieceStart);
    }

    /// <summary>
    /// Groups consecutive same-voice tokens into one span whose text is joined with single spaces
    /// and whose range runs from the first token's start to the last token's end.
    /// </summary>
    private static ProxyStreamPiece MakePiece(List<Token> tokens, int characterCount)
    {
        List<ProxyStreamSpan> spans = [];
        for (int first = 0; first < tokens.Count;)
        {
            string voice = tokens[first].Voice;
            int last = first;
            while (last + 1 < tokens.Count && tokens[last + 1].Voice == voice) last++;

            int start = tokens[first].Start;
            int end = tokens[last].End;
            string text = string.Join(' ', tokens.Skip(first).Take(last - first + 1).Select(t => t.Text));
            spans.Add(new ProxyStreamSpan(text, voice, new TextRange(start, end - start)));
            first = last + 1;
        }

        // Word ranges are taken per token at its source offset, so highlighting follows source
        // positions rather than positions in the joined text.
        List<TextRange> words = [];
        foreach (var token in tokens)
            words.AddRange(CloudHighlightEstimate.WordRanges(token.Text, token.Start));
        return new ProxyStreamPiece(spans, words, characterCount);
    }

    private readonly record struct Token(string Text, int Start, string Voice)
    {
        public int End => Start + Text.Length;
    }

    /// <summary>A closing quote or bracket after the final punctuation is not itself sentence punctuation, so
    /// it is skipped when looking for the mark that ends the token.</summary>
    private static bool IsCloser(char c) => c is '"' or '\'' or ')' or ']' or '}' or '»' or '״' or '’'
        or '“' or '”' or '„';

    /// <summary>
    /// Returns the last character that is not a closer, so a token ending in a period and a closing
    /// quote yields the period; a token made only of closers yields null and ends neither a
    /// sentence nor a clause.
    /// </summary>
    private static char? LastMeaningful(string token)
    {
        for (int i = token.Length - 1; i >= 0; i--)
            if (!IsCloser(token[i])) return token[i];
        return null;
    }

    /// <summary>
    /// Colon and semicolon count as sentence ends here, so they can close a piece at two fifths of
    /// the target.
    /// </summary>
    public static bool EndsSentence(string token)
        => LastMeaningful(token) is '.' or '!' or '?' or ':' or ';' or '…' or '׃';

    /// <summary>
    /// Any sentence end is also a clause end.
    /// </summary>
    public static bool EndsClause(string token)
        => LastMeaningful(token) is ',' or '،' || EndsSentence(token);
}
