/*
 * Converts Markdown source into a FlowText one line at a time. Read normalises line endings and
 * tracks whether it is inside a code fence. It chooses the block shape each line opens on the
 * builder, then hands the rest of the line to Inline, which strips inline markup and appends
 * styled runs. Every line closes its block with EndBlock, so SetBlock always comes before that
 * line's text is appended. Inline calls LinkAt to find where a link or image ends.
 */
using System.Text;

namespace LorvoLix.Core.DocumentViewer;

/// <summary>
/// Markdown reduced to plain text, the display IS the read text.
/// Headings, list items and code fences become block shapes.  Inline markup
/// (* _ ` [text](url) ![alt](src) \) is stripped from the text, emphasis is
/// kept as styled ranges.  TeX (\frac{1}{2}) stays the text (it is the
/// content), only the backslashes that protect literal characters go.
/// </summary>
public static class MarkdownFlow
{
    public static FlowText Read(string source)
    {
        FlowTextBuilder builder = new();
        bool fenced = false;
        // CRLF is replaced before a lone CR so that a Windows line break becomes one newline, not
        // two; every physical line, empty ones included, becomes one block.
        foreach (string physical in source.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            string trimmed = physical.TrimEnd();
            // A fence line is never emitted; it only flips the fenced state, so an unclosed fence
            // makes the rest of the file preformatted.
            if (trimmed.TrimStart().StartsWith("```", StringComparison.Ordinal))
            {
                fenced = !fenced;
                continue;
            }
            if (fenced)
            {
                builder.SetBlock(FlowBlockKind.Preformatted);
                // Inside a fence the line keeps its leading spaces and all its markup; only
                // trailing whitespace is removed.
                builder.Append(trimmed, FlowStyle.None);
                builder.EndBlock();
                continue;
            }
            string content = trimmed.TrimStart();
            int level = content.TakeWhile(c => c == '#').Count();
            // A heading needs one to six hashes followed by a space: "## Title" gives level 2 with
            // the text "Title", while "#Title" or seven hashes stay ordinary text.
            if (level is >= 1 and <= 6 && content.Length > level && content[level] == ' ')
            {
                builder.SetBlock(FlowBlockKind.Heading, level);
                content = content[(level + 1)..];
            }
            else if (content.Length > 1 && "-*+".Contains(content[0]) && content[1] == ' ')
            {
                // Indent counts two characters of leading whitespace per level, so "    - item"
                // has 4 leading characters and indent 2; the marker and its space are replaced by
                // a bullet.
                builder.SetBlock(FlowBlockKind.ListItem, indent: (trimmed.Length - content.Length) / 2);
                content = "• " + content[2..];
            }
            else if (content.StartsWith("> ", StringComparison.Ordinal))
                content = content[2..];
            Inline(content, builder);
            builder.EndBlock();
        }
        return builder.Build();
    }

    /// <summary>
    /// Reads the inline runs: [text](url) links read as their caption, ![alt](src)
    /// images are dropped, ** and __ toggle bold, * and _ toggle italic (an _
    /// inside a word stays), backticks are dropped and \ protects a character.
    /// </summary>
    static void Inline(string text, FlowTextBuilder builder)
    {
        // Markers toggle flags in style, and piece is flushed with the style in force before each
        // toggle, so every appended run carries exactly one style.
        FlowStyle style = FlowStyle.None;
        StringBuilder piece = new();
        void Flush()
        {
            builder.Append(piece.ToString(), style);
            piece.Clear();
        }
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // A doubled marker is checked first and consumes both characters, so ** never reads as
            // two italic toggles.
            if ((c == '*' || c == '_') && i + 1 < text.Length && text[i + 1] == c)
            {
                Flush();
                style ^= FlowStyle.Bold;
                i++;
                continue;
            }
            // A single marker opens italic only when a non-space character follows it, so "a * b"
            // keeps its asterisk; while italic is on, any marker closes it.
            if ((c == '*' || c == '_') && (style.HasFlag(FlowStyle.Italic)
                || (i + 1 < text.Length && !char.IsWhiteSpace(text[i + 1]))))
            {
                // Only an underscore between two letters or digits is kept; an asterisk in the
                // same spot still toggles italic.
                if (c == '_' && i > 0 && char.IsLetterOrDigit(text[i - 1])
                    && i + 1 < text.Length && char.IsLetterOrDigit(text[i + 1]))
                {
                    piece.Append(c); // snake_case
                    continue;
                }
                Flush();
                style ^= FlowStyle.Italic;
                continue;
            }
            if (c == '`')
            {
                // Inline code reads as its own content; the backticks are markup.
                continue;
            }
            // && binds tighter than ||, so this matches any '[' or a '!' directly before '['.
            if (c == '[' || c == '!' && i + 1 < text.Length && text[i + 1] == '[')
            {
                // An image has no text to read; a link reads as its caption.
                bool image = c == '!';
                (string Caption, int After)? link = LinkAt(text, image ? i + 1 : i);
                if (link is { } l)
                {
                    if (!image)
                        piece.Append(l.Caption);
                    // i is set one before the character after ')', and the loop's i++ lands on it;
                    // when no complete link is found, the '[' or '!' falls through and is kept as
                    // text.
                    i = l.After - 1;
                    continue;
                }
            }
            // \* yields * because the next character is not a letter or digit, while \frac keeps
            // its backslash; a backslash at the very end of the line is kept as is.
            if (c == '\\' && i + 1 < text.Length && !char.IsLetterOrDigit(text[i + 1]))
            {
                // A protected character (\* \_ \.) reads as itself; \theta and the
                // rest of TeX keep their backslash, it is the content.
                piece.Append(text[++i]);
                continue;
            }
            piece.Append(c);
        }
        // The last flush emits the remaining text; because style is local to this call, an
        // unclosed marker styles only the rest of its own line.
        Flush();
    }

    /// <summary>
    /// Takes the first ']' after open, requires '(' immediately after it, then takes the first ')'
    /// after that; for "[a](b) x" at 0 it returns caption "a" and After 6. Brackets are neither
    /// nested nor balanced.
    /// </summary>
    static (string Caption, int After)? LinkAt(string text, int open)
    {
        int close = text.IndexOf(']', open + 1);
        if (close < 0 || close + 1 >= text.Length || text[close + 1] != '(')
            return null;
        int end = text.IndexOf(')', close + 2);
        return end < 0 ? null : (text[(open + 1)..close], end + 1);
    }
}
