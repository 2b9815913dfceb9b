/*
 * Prepares mixed Hebrew and Latin text for speech. SpeakAddresses rewrites e-mail addresses and
 * URLs as plain words. Segment splits text into trimmed Hebrew and English runs in document order.
 * Everything outside a Latin run, including digits, punctuation and letters of other scripts, goes
 * into a Hebrew run. DropForeignLetters can then blank the letters that are not Hebrew.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace LorvoLix.Core.Tts.Local.Text;

/// <summary>A maximal run of one script, in document order.</summary>
public readonly record struct ScriptSegment(SegmentLanguage Language, string Text)
{
    /// <summary>The language tag for this run: "he" or "en".</summary>
    public string Tag => Language == SegmentLanguage.Hebrew ? "he" : "en";
}

/// <summary>
/// Cuts mixed text into Hebrew and Latin runs, and spells out e-mail addresses and URLs
/// so they can be spoken.
/// </summary>
public static partial class ScriptSegmenter
{
    /// <summary>The Latin letters: ASCII and U+00C0–U+024F.</summary>
    private const string Latin = @"A-Za-zÀ-ɏ";

    /// <summary>
    /// The last character may not be whitespace, a quote, sentence punctuation or a closing
    /// bracket, so a period or parenthesis after a link stays out of the match.
    /// </summary>
    [GeneratedRegex(@"(?:https?://|www\.)[^\s<>""'׳״]*[^\s<>""'׳״.,;:!?)\]]", RegexOptions.IgnoreCase)]
    private static partial Regex Url();

    [GeneratedRegex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)+")]
    private static partial Regex Email();

    /// <summary>
    /// A Latin run: a word of Latin letters and digits, linked inside by
    /// <c>[.'’\-_&+]</c> (U.S., AT&T, we'll), followed by further such words joined by
    /// spaces, a comma and spaces, or <c>&</c> and <c>+</c>.
    /// </summary>
    [GeneratedRegex(@"[A-Za-zÀ-ɏ][A-Za-zÀ-ɏ0-9]*(?:[.'’\-_&+][A-Za-zÀ-ɏ0-9]+)*(?:(?:,?[ ]+|[ ]*[&+][ ]*)[A-Za-zÀ-ɏ][A-Za-zÀ-ɏ0-9]*(?:[.'’\-_&+][A-Za-zÀ-ɏ0-9]+)*)*")]
    private static partial Regex LatinRun();

    [GeneratedRegex(@"(?<=[A-Za-z0-9])\.(?=[A-Za-z0-9])")]
    private static partial Regex InnerDot();

    /// <summary>
    /// Rewrites e-mail addresses and URLs as words a speech engine can read:
    /// an address becomes "user at example dot com", and a URL keeps only its host,
    /// without scheme and "www", with its dots read as "dot".
    /// </summary>
    public static string SpeakAddresses(string text)
    {
        // Addresses first, then URLs.
        var pass = Email().Replace(text, m =>
        {
            var at = m.Value.IndexOf('@');
            return $" {Dotted(m.Value[..at])} at {Dotted(m.Value[(at + 1)..])} ";
        });

        return Url().Replace(pass, m =>
        {
            var address = Regex.Replace(m.Value, @"^(?:https?://)?(?:www\.)?", "", RegexOptions.IgnoreCase);
            var path = address.IndexOfAny(['/', '?', '#', ':']);
            return " " + Dotted(path >= 0 ? address[..path] : address) + " ";
        });
    }

    /// <summary>
    /// Empty labels from doubled or edge dots are skipped; for example, "a..b_c" gives "a dot b c".
    /// </summary>
    private static string Dotted(string address) =>
        string.Join(" dot ",
            address
                .Split('.', StringSplitOptions.RemoveEmptyEntries)
                .Select(label => label.Replace('_', ' ').Replace('-', ' ')));

    /// <summary>Hebrew and Latin runs. Only these two languages exist here.</summary>
    public static IReadOnlyList<ScriptSegment> Segment(string text)
    {
        var segments = new List<ScriptSegment>();
        var index = 0;

        foreach (Match match in LatinRun().Matches(text))
        {
            // The text since the previous match is a Hebrew run; Add trims it and drops it if
            // empty, so adjacent Latin runs or surrounding whitespace create no empty segment.
            Add(segments, SegmentLanguage.Hebrew, text[index..match.Index]);

            // A dot inside a term is read as the word "dot".
            Add(segments, SegmentLanguage.English, InnerDot().Replace(match.Value, " dot "));
            // Example: "v1.2" is one Latin run and becomes "v1 dot 2". A trailing dot, as in
            // "U.S.", is outside the match and goes to the following Hebrew run.
            index = match.Index + match.Length;
        }

        Add(segments, SegmentLanguage.Hebrew, text[index..]);
        return segments;
    }

    private static void Add(List<ScriptSegment> segments, SegmentLanguage language, string text)
    {
        var trimmed = text.Trim();
        if (trimmed.Length > 0)
        {
            segments.Add(new ScriptSegment(language, trimmed));
        }
    }

    /// <summary>
    /// Replaces the letters outside Hebrew in a Hebrew run with spaces, rune by rune.
    /// </summary>
    internal static string DropForeignLetters(string hebrew)
    {
        var kept = new StringBuilder(hebrew.Length);
        foreach (var rune in hebrew.EnumerateRunes())
        {
            // Only runes that Rune.IsLetter accepts are judged, so digits, punctuation and
            // whitespace are kept whatever their script, and letters in U+0590–U+05FF are kept
            // too.
            var foreign = Rune.IsLetter(rune) && rune.Value is not (>= 0x0590 and <= 0x05FF);

            // A space rather than nothing, so the words on either side do not run together.
            kept.Append(foreign ? " " : rune.ToString());
        }
        return kept.ToString();
    }
}
