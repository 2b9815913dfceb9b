/*
 * Splits a string into word and punctuation tokens with start and end offsets into it, never
 * emitting whitespace. Tokenize cuts the text into whitespace-separated runs, and Split peels
 * punctuation off each run's two edges, keeping a sign that stands before a digit with its number.
 * Make builds each token with StripNikud of its text as the key. It marks a word as protected when
 * it holds an ASCII letter, any digit, the '@' sign or an emoji, and punctuation is never
 * protected.
 */
namespace LorvoLix.Core.Proofread;

/// <summary>
/// One unit for proofreading: a run of letters/digits, or punctuation.
/// Whitespace is never a token.
/// </summary>
public sealed record ProofreadToken(string Text, int Start, int End, bool IsPunctuation, string Key, bool IsProtected)
{
    /// <summary>
    /// Marks in this set are split only at a run's edges, so a hyphen, slash or Hebrew maqaf inside
    /// a word stays part of that word.
    /// </summary>
    private const string Punctuation = ".,?!:;\"'()[]{}…–—-־״׳«»/";

    /// <summary>
    /// Splits the text into words and punctuation, with offsets into the original
    /// string. Punctuation is always its own token, and a token never crosses a
    /// whitespace, so a word is never fused with the mark beside it.
    ///
    /// A mark is split off only from the word's edges, and a sign right before a
    /// number is kept: "1-10", "-5" and "+5" are one token each, not "1", "-",
    /// "10" with a mark in the middle.
    /// </summary>
    public static List<ProofreadToken> Tokenize(string text)
    {
        var tokens = new List<ProofreadToken>();
        var at = 0;
        while (at < text.Length)
        {
            // Whitespace is skipped without adding anything, so the offsets of later tokens still
            // index the original string.
            if (char.IsWhiteSpace(text[at]))
            {
                at++;
                continue;
            }

            // A run of punctuation is one token: "..." cannot become ". . ."
            // once whitespace is stripped.
            var start = at;
            while (at < text.Length && !char.IsWhiteSpace(text[at])) at++;
            // Example: for "(word)," the run is split into "(" at 0–1, "word" at 1–5 and ")," at
            // 5–7.
            Split(text, start, at, tokens);
        }
        return tokens;
    }

    static void Split(string text, int start, int end, List<ProofreadToken> into)
    {
        // A sign right before a digit belongs to the number, so "-5" and "+5"
        // stay one word instead of losing their sign to the punctuation.
        bool Marker(int at) => "-+−".Contains(text[at]) && at + 1 < end && char.IsNumber(text, at + 1);

        var body = start;
        while (body < end && Punct(text[body]) && !Marker(body)) body++;
        var tail = end;
        while (tail > body && Punct(text[tail - 1])) tail--;

        // A run made only of marks, such as "...", ends up here as one punctuation token, and the
        // next two checks add nothing for it.
        if (start < body) into.Add(Make(text, start, body, punctuation: true));

        if (body < tail) into.Add(Make(text, body, tail, punctuation: false));

        // The marks after the word, as one token, so the text still comes back whole.
        if (body < tail && tail < end) into.Add(Make(text, tail, end, punctuation: true));
    }

    static bool Punct(char c) => Punctuation.Contains(c);

    static ProofreadToken Make(string text, int start, int end, bool punctuation)
    {
        var word = text[start..end];
        // Protected text keeps its own spelling: English, numbers, addresses and emoji.
        return new ProofreadToken(word, start, end, punctuation, HebrewWordMetrics.StripNikud(word),
            !punctuation && IsProtectedWord(word));
    }

    // ASCII letters and digits, any digit, the e-mail sign, or an emoji: an address
    // never breaks apart while Hebrew words around it are free to.
    static bool IsProtectedWord(string word)
    {
        foreach (var rune in word.EnumerateRunes())
        {
            // Rune.IsDigit accepts decimal digits of any script. One such rune protects the whole
            // word, so a Hebrew word with a digit inside it is protected too.
            if ((rune.IsAscii && System.Text.Rune.IsLetterOrDigit(rune)) || System.Text.Rune.IsDigit(rune) ||
                rune.Value == '@' || IsEmoji(rune))
                return true;
        }
        return false;
    }

    /// <summary>
    /// A pictograph, in the ranges emoji actually live in: the Misc Symbols and
    /// Dingbats blocks, which hold the old ones like ★ and the pencil, a few from
    /// the technical, geometric-shape and arrow blocks, and the supplementary-plane
    /// ranges, which hold the bulk of the face and symbol emoji. Flag letters arrive
    /// as regional indicators, so they need none.
    /// </summary>
    static bool IsEmoji(System.Text.Rune rune)
    {
        var code = rune.Value;
        // Any code point outside these ranges and single values returns false, and then only the
        // other checks can protect the word.
        return code is (>= 0x1F000 and <= 0x1FAFF) or (>= 0x2600 and <= 0x27BF)
                    or (>= 0x23E9 and <= 0x23FA) or (>= 0x25AA and <= 0x25FE)
                    or (>= 0x2B05 and <= 0x2B55)
            || code is 0x24C2 or 0x2934 or 0x2935
                    or 0x3030 or 0x303D or 0x3297 or 0x3299;
    }
}
