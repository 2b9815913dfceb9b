/*
 * Reduces Markdown to plain prose with a fixed sequence of regex passes. Backslash escapes are
 * first parked as private-use characters so that later passes cannot treat them as syntax. Code
 * blocks and link constructs go next, then a line-by-line pass removes block markers, and then
 * emphasis markers are unwrapped. Finally the parked characters are restored. The order of the
 * passes in Strip keeps one construct from being read as another.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace LorvoLix.Core.Tts.Local.Text.Normalization;

/// <summary>
/// Removes Markdown syntax so that only prose reaches the normalization rules.
/// </summary>
/// <remarks>
/// GFM (CommonMark + tables + strikethrough), not CommonMark alone. A full Markdown parser is
/// deliberately not taken on for this.
/// </remarks>
internal static partial class MarkdownStripper
{
    /// <summary>Private Use Area base for parked escapes: \[ must survive the link rules.</summary>
    private const char PrivateUseBase = '\uE000';

    /// <summary>
    /// The closer must repeat the opener's fence through the backreference, and the whole block is
    /// removed together with its contents.
    /// </summary>
    [GeneratedRegex(@"(?ms)^[ \t]*(?<f>```|~~~)[^\n]*\n.*?^[ \t]*\k<f>[^\n]*$\n?")]
    private static partial Regex Fence();

    [GeneratedRegex(@"(?m)^[ \t]*(?:```|~~~)[^\n]*$\n?")]
    private static partial Regex LoneFence();

    [GeneratedRegex(@"<(?:https?|mailto|tel):[^>\s]*>")]
    private static partial Regex AutoLink();

    [GeneratedRegex(@"!\[[^\]\n]*\]\([^)\n]*\)")]
    private static partial Regex Image();

    [GeneratedRegex(@"\[([^\]\n]*)\]\([^)\n]*\)")]
    private static partial Regex InlineLink();

    [GeneratedRegex(@"\[([^\]\n]*)\]\[[^\]\n]*\]")]
    private static partial Regex ReferenceLink();

    [GeneratedRegex(@"(?m)^[ \t]*\[[^\]\n]+\]:[^\n]*$\n?")]
    private static partial Regex LinkDefinition();

    /// <summary>
    /// The backreference and lookarounds require a closing backtick run of exactly the opener's
    /// length. Only the text inside is kept.
    /// </summary>
    [GeneratedRegex(@"(?<!`)(`+)(?!`)([^`\n]+?)\1(?!`)")]
    private static partial Regex InlineCode();

    /// <summary>
    /// Applied to one line at a time, so ^ and $ mark that line. A trailing run of # after a space
    /// is dropped along with the marker.
    /// </summary>
    [GeneratedRegex(@"^[ \t]{0,3}#{1,6}[ \t]+(?<text>[^\n]*?)(?:[ \t]+#+)?[ \t]*$")]
    private static partial Regex Heading();

    [GeneratedRegex(@"^[ \t]{0,3}(?<c>[-*_])(?:[ \t]*\k<c>){2,}[ \t]*$")]
    private static partial Regex ThematicBreak();

    [GeneratedRegex(@"^[ \t]{0,3}>+[ \t]?")]
    private static partial Regex BlockQuote();

    [GeneratedRegex(@"^[ \t]*(?:[-*+]|[0-9]{1,9}[.)])[ \t]+")]
    private static partial Regex ListMarker();

    /// <summary>
    /// The dashes-and-colons rule line under a table header: <c>| --- | :--- |</c>.
    /// </summary>
    [GeneratedRegex(@"^[ \t]*\|?[ \t]*:?-{2,}:?[ \t]*(?:\|[ \t]*:?-+:?[ \t]*)*\|?[ \t]*$")]
    private static partial Regex TableDivider();

    [GeneratedRegex(@"(?s)~~(?=\S)(.+?)(?<=\S)~~")]
    private static partial Regex Strike();

    [GeneratedRegex(@"(?s)\*\*(?=\S)(.+?)(?<=\S)\*\*")]
    private static partial Regex BoldStar();

    [GeneratedRegex(@"(?s)(?<![\w\u0590-\u05FE])__(?=\S)(.+?)(?<=\S)__(?![\w\u0590-\u05FE])")]
    private static partial Regex BoldUnderscore();

    [GeneratedRegex(@"\*(?=[^\s*])([^*\n]+?)(?<=\S)\*")]
    private static partial Regex ItalicStar();

    [GeneratedRegex(@"(?<![\w\u0590-\u05FE])_(?=\S)([^_\n]+?)(?<=\S)_(?![\w\u0590-\u05FE])")]
    private static partial Regex ItalicUnderscore();

    [GeneratedRegex(@"\\([\\`*_{}\[\]()#+\-.!~>|])")]
    private static partial Regex Escaped();

    [GeneratedRegex("[\uE000-\uE07F]")]
    private static partial Regex Parked();

    public static string Strip(string text)
    {
        // Each escaped character is shifted into the private-use block by its code, so \[ becomes
        // U+E05B. Every escapable character is below U+0080, so the Parked range covers them all.
        var stripped = Escaped().Replace(
            text,
            m => (char)(PrivateUseBase + m.Groups[1].Value[0]) + "");
        // Fences are removed before inline code, so backticks inside a code block are never taken
        // as inline spans.
        stripped = Fence().Replace(stripped, "");
        // a lone fence line with no closer after it is removed wholesale, like a closed fence
        stripped = LoneFence().Replace(stripped, "");
        stripped = InlineCode().Replace(stripped, "$2");
        stripped = LinkDefinition().Replace(stripped, "");
        // Images must go before inline links, or the link pass would match the bracketed part and
        // leave the ! and the alt text behind.
        stripped = Image().Replace(stripped, "");
        stripped = InlineLink().Replace(stripped, "$1");
        stripped = ReferenceLink().Replace(stripped, "$1");
        stripped = AutoLink().Replace(stripped, "");
        // Block markers are removed before emphasis, so a list bullet * or a *** rule line is not
        // paired up as emphasis.
        stripped = StripBlockSyntax(stripped);
        stripped = Strike().Replace(stripped, "$1");
        stripped = BoldStar().Replace(stripped, "$1");
        stripped = BoldUnderscore().Replace(stripped, "$1");
        // Single-marker italics run after the bold passes, so a ** pair is not read as two italic
        // markers.
        stripped = ItalicStar().Replace(stripped, "$1");
        stripped = ItalicUnderscore().Replace(stripped, "$1");

        // the emphasis must be gone before the escapes are back, or the markers would return
        // as emphasis; a * or _ escape collapses to the empty string
        return Parked().Replace(stripped, m =>
        {
            // Undoes the shift from the escape pass.
            var ch = (char)(m.Value[0] - PrivateUseBase);
            return ch is '*' or '_' ? "" : ch + "";
        });
    }

    /// <summary>
    /// Only line-initial markers are block syntax; prose mid-line that merely contains a quote,
    /// a pipe or a dash is never a table row, a rule or a quote.
    /// </summary>
    private static string StripBlockSyntax(string text)
    {
        var lines = text.Split('\n');
        var result = new StringBuilder(text.Length);
        for (var i = 0; i < lines.Length; i++)
        {
            if (i > 0)
            {
                result.Append('\n');
            }

            var line = lines[i];
            // A dropped line still gets its newline, so the line count is kept. The thematic-break
            // check runs before the list check, so - - - is not taken as an empty list item.
            if (ThematicBreak().IsMatch(line))
            {
                continue;
            }

            var heading = Heading().Match(line);
            if (heading.Success)
            {
                // Heading text gets no added full stop, unlike list items and table rows.
                result.Append(heading.Groups["text"].Value.Trim());
                continue;
            }

            var tableRow = TableRow(line);
            if (tableRow != null)
            {
                result.Append(tableRow);
                continue;
            }

            // All leading > markers are removed at once, which flattens nested quotes and still
            // lets a list inside a quote be recognized.
            var body = BlockQuote().Replace(line, "");
            var marker = ListMarker().Match(body);
            // Example: - milk becomes milk. with a full stop added, while 1) eggs, keeps its
            // comma.
            result.Append(marker.Success
                ? Terminate(body[(marker.Index + marker.Length)..])
                : body);
        }

        return result.ToString();
    }

    /// <summary>
    /// A table row is read as its non-empty cells joined by commas and ended like a phrase.
    /// The dashes-and-colons line a header needs below it comes back empty — it carries no
    /// content.
    /// </summary>
    private static string? TableRow(string line)
    {
        var row = line.Trim();
        // A line counts as a row only if it contains a pipe and begins or ends with one, so prose
        // with a pipe mid-line passes through unchanged.
        if (!row.Contains('|') || (!row.StartsWith('|') && !row.EndsWith('|')))
        {
            return null;
        }
        if (TableDivider().IsMatch(row))
        {
            return "";
        }

        // Example: | a | | b | yields a, b. with a full stop. A row whose cells are all empty
        // comes back empty.
        IEnumerable<string> cells = row.Trim('|').Split('|').Select(c => c.Trim()).Where(c => c.Length > 0);
        return Terminate(string.Join(", ", cells));
    }

    /// <summary>What reads as a phrase already: a listed item must end like one, or two list
    /// items run together; one that already closes is left alone.</summary>
    private static readonly char[] EndsPhrase = ['.', ',', ';', ':', '!', '?', '…', '׃', '־'];

    private static string Terminate(string text)
    {
        text = text.Trim();
        // Empty text stays empty rather than becoming a lone full stop.
        return text.Length == 0 || Array.IndexOf(EndsPhrase, text[^1]) >= 0
            ? text
            : text + ".";
    }
}
