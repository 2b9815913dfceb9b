/*
 * Splits text into request-sized pieces whose concatenation is exactly the input. Paragraphs
 * breaks after each run of line-ending characters, Split packs whole paragraphs greedily up to the
 * limit, and Cut divides any single paragraph that is longer, preferring sentence ends and then
 * spaces. PrefixEnd keeps every forced cut on a text-element boundary, so no surrogate pair or
 * pointed letter is split.
 */
namespace LorvoLix.Core.Proofread;

/// <summary>
/// Divides text along its paragraphs. A model that is handed a whole book is slow,
/// expensive, and the answer is hard to check against what was asked of it, so
/// long text is sent a few paragraphs at a time.
/// </summary>
public static class ProofreadChunker
{
    /// <summary>The longest piece sent in one request.</summary>
    public const int MaxCharacters = 600;

    /// <summary>
    /// The text divided into pieces no longer than <paramref name="maxCharacters"/>,
    /// following the paragraphs. Joining the pieces in order gives the text back
    /// exactly, so a provider only answers per piece.
    /// </summary>
    public static List<Piece> Split(string text, int maxCharacters = MaxCharacters)
    {
        var pieces = new List<Piece>();
        var current = "";

        foreach (var paragraph in Paragraphs(text))
        {
            // A paragraph joins the current piece only if the sum fits. With the limit of 600,
            // paragraphs of 300 and 250 merge, but a following 100 makes 650 and starts a new
            // piece.
            if (current.Length + paragraph.Length <= maxCharacters)
            {
                current += paragraph;
                continue;
            }

            // The run packed so far is flushed before an oversized paragraph, so the order of the
            // text is kept.
            if (current.Length > 0)
            {
                pieces.Add(new Piece(current));
                current = "";
            }

            if (paragraph.Length <= maxCharacters)
            {
                current = paragraph;
                continue;
            }

            // A paragraph that is itself longer than a whole piece: cut it, in the
            // order the text had, so that reassembly is by concatenation throughout.
            pieces.AddRange(Cut(paragraph, maxCharacters).Select(part => new Piece(part)));
        }

        // Flushes the last packed run. Empty text yields no paragraphs, so the result is an empty
        // list.
        if (current.Length > 0) pieces.Add(new Piece(current));
        return pieces;
    }

    /// <summary>
    /// The characters that end a line: LF, VT, FF, CR, NEL, LS and PS.
    /// </summary>
    internal static bool IsNewline(char c) => c switch
    {
        '\n' or '\v' or '\f' or '\r' or '\u0085' or '\u2028' or '\u2029' => true,
        _ => false,
    };

    /// <summary>
    /// Each paragraph keeps its trailing newlines: "a\n\nb\nc" yields "a\n\n", "b\n" and "c".
    /// Newlines at the very start stay in the first paragraph.
    /// </summary>
    private static List<string> Paragraphs(string text)
    {
        var pieces = new List<string>();
        var start = 0;
        var newline = false;

        for (var i = 0; i < text.Length; i++)
        {
            if (IsNewline(text[i])) newline = true;
            else if (newline)
            {
                pieces.Add(text[start..i]);  // the boundary was just reached
                start = i;
                newline = false;
            }
        }

        if (start < text.Length) pieces.Add(text[start..]);
        return pieces;
    }

    // Each piece keeps the white space that follows its cut, so the next piece
    // opens with the text rather than with the separator.
    private static List<string> Cut(string paragraph, int maxCharacters)
    {
        var pieces = new List<string>();
        var rest = paragraph;
        while (rest.Length > maxCharacters)
        {
            // stop always covers at least one text element, so every cut below is at least 1 and
            // rest always gets shorter.
            var stop = PrefixEnd(rest, maxCharacters);

            // Prefer to end where the prose does: after a sentence end, then at the
            // last space, and only then in the middle of a word, when the word is
            // itself longer than a piece.
            var sentence = rest.LastIndexOfAny(['.', '?', '!'], stop - 1);
            var space = LastWhitespace(rest, stop);
            // LastIndexOfAny searches backward from stop-1, so the sentence end taken is the last
            // one before the limit, however early it lies. Cutting just after it keeps the mark in
            // this piece.
            var cut = sentence >= 0 ? sentence + 1 : space >= 0 ? space + 1 : stop;

            // Run the boundary on over the white space, so the separator ends the piece.
            while (cut < stop && char.IsWhiteSpace(rest[cut])) cut++;

            pieces.Add(rest[..cut]);
            rest = rest[cut..];
        }

        if (rest.Length > 0) pieces.Add(rest);
        return pieces;
    }

    /// <summary>
    /// Scans backward from before-1 and returns -1 when the prefix has no white space.
    /// </summary>
    private static int LastWhitespace(string text, int before)
    {
        for (var i = before - 1; i >= 0; i--)
            if (char.IsWhiteSpace(text[i])) return i;
        return -1;
    }

    /// <summary>
    /// How much of <paramref name="text"/>'s beginning fits in <paramref name="units"/>
    /// UTF-16 code units, and never less than one element, so that an element longer
    /// than the limit is still handed over rather than left behind. An element is a
    /// base with its joiners, separators and combining marks: a surrogate pair, a ZWJ
    /// sequence or a vowel with its points, the units the renderer takes together.
    /// </summary>
    private static int PrefixEnd(string text, int units)
    {
        // Walks whole text elements and stops before the first one that would overrun the limit.
        // If even the first element overruns, its full length is returned, which can exceed units.
        var index = 0;
        while (index < text.Length)
        {
            var element = System.Globalization.StringInfo.GetNextTextElementLength(text, index);
            if (index + element > units) break;
            index += element;
        }
        return index == 0
            ? System.Globalization.StringInfo.GetNextTextElementLength(text, 0)
            : index;
    }

    /// <summary>One request's worth of text.</summary>
    public sealed record Piece(string Text)
    {
        /// <summary>
        /// Whether the piece holds anything but white space, which no provider
        /// corrects and none should be paid to echo back.
        /// </summary>
        public bool NeedsProofreading => !string.IsNullOrWhiteSpace(Text);
    }
}
