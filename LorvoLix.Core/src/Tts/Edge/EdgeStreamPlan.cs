/*
 * Turns speech runs into Edge pieces, each with its own voice and language and a per-character map
 * back to source offsets. Plan packs each run's voice and language into one string key, so the
 * per-run planner groups by both at once. It then unpacks each piece's first span into an
 * EdgeStreamPiece and builds its map with SourceIndexOf. SourceRangeOf later uses that map to turn
 * a span of piece text into a source range.
 */
using LorvoLix.Core.Models;
using LorvoLix.Core.Tts.Cloud;

namespace LorvoLix.Core.Tts.Edge;

/// <summary>
/// One segment synthesized over Edge's streaming websocket — the bare text plus its own
/// voice/language. Sibling of <see cref="LorvoLix.Core.Tts.Cloud.ProxyStreamPiece"/>.
/// </summary>
public sealed record EdgeStreamPiece(
    string Text,
    string Voice,
    string Language,
    IReadOnlyList<TextRange> Words,
    int CharacterCount,
    int SourceStart,
    IReadOnlyList<int> SourceIndex)
{
    /// <summary>Maps a span of the piece's <see cref="Text"/> back to source coordinates — `start`/`length` are indexes into <see cref="Text"/>, not the source — by searching <see cref="SourceIndex"/>, the per-character source map. Returns null when no character in the span has a source index.</summary>
    public TextRange? SourceRangeOf(int start, int length)
    {
        // SourceIndex has one entry per character of Text, so clamping to Text.Length keeps the
        // scan in bounds. For example, with map [10,11,-1,13], start 1 and length 3 give first 11
        // and last 13, which yields range (11,3), interior whitespace included.
        var end = Math.Min(Text.Length, start + length);
        var first = -1;
        var last = -1;
        for (var i = Math.Max(0, start); i < end; i++)
        {
            // Whitespace and unmapped characters hold -1 and neither start nor end the range.
            if (SourceIndex[i] < 0) continue;
            if (first < 0) first = SourceIndex[i];
            last = SourceIndex[i];
        }
        return first < 0 ? null : new TextRange(first, last - first + 1);
    }
}

/// <summary>
/// Pure planning for Edge's streaming path: runs the proxy's per-run planning
/// (`ProxyStreamPlan.PlanPerRun`) with the voice resolved through <paramref name="voiceFor"/> and
/// packed into one delimited key, then unpacks each piece's voice and language again.
/// </summary>
public static class EdgeStreamPlan
{
    /// <summary>The default largest piece the planner may send.</summary>
    public const int Cap = 500;

    /// <summary>Separates voice and language in the packed key; it can appear in neither a voice id nor a language tag.</summary>
    private const char KeySeparator = '\n';

    public static IReadOnlyList<EdgeStreamPiece> Plan(IReadOnlyList<SpeechRun> runs, Func<SpeechRun, (string Voice, string Language)> voiceFor, int firstTarget = 140, int cap = Cap)
    {
        ArgumentNullException.ThrowIfNull(voiceFor);
        // The separator is a newline, so the packed key splits back into exactly one voice and one
        // language.
        // One span a piece: a request speaks in one voice, so a change of voice starts a new piece.
        return ProxyStreamPlan.PlanPerRun(runs, run => { var (voice, language) = voiceFor(run); return voice + EdgeStreamPlan.KeySeparator + language; }, firstTarget, cap, maxSpans: 1)
            .Select(piece =>
            {
                var span = piece.Spans[0];
                // Everything before the first separator is the voice and everything after it is
                // the language.
                var split = span.Voice.IndexOf(EdgeStreamPlan.KeySeparator);
                return new EdgeStreamPiece(span.Text,
                    span.Voice[..split],
                    span.Voice[(split + 1)..],
                    piece.Words,
                    piece.CharacterCount,
                    piece.SourceStart,
                    EdgeStreamPlan.SourceIndexOf(span.Text, span.SourceRange, runs));
            }).ToList();
    }

    /// <summary>One entry per `char` of <paramref name="text"/>: the source index of the next non-whitespace source character within <paramref name="range"/>, or `-1` for whitespace and for characters past the last source character.</summary>
    internal static int[] SourceIndexOf(string text, TextRange range, IReadOnlyList<SpeechRun> runs)
    {
        var sources = new List<int>(text.Length);
        foreach (var run in runs)
        {
            // Clip the range to this run using global offsets; a run outside the range gives from
            // >= to and adds nothing.
            var from = Math.Max(0, range.Location - run.GlobalOffset);
            var to = Math.Min(run.Text.Length, range.End - run.GlobalOffset);
            for (var i = from; i < to; i++)
                if (!char.IsWhiteSpace(run.Text[i])) sources.Add(run.GlobalOffset + i);
        }
        var map = new int[text.Length];
        var next = 0;
        for (var i = 0; i < text.Length; i++)
            map[i] = char.IsWhiteSpace(text[i]) || next >= sources.Count ? -1 : sources[next++];
        return map;
    }
}
