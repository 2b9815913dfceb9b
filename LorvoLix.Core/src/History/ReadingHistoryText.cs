/*
 * Derives the text figures a history entry stores from what was read: how many words it holds
 * (in all, or up to the point the voice got to), a one-line snippet that names it in the list,
 * and the bounded copy kept for reading it again.
 */
using System.Text;

namespace LorvoLix.Core.History;

/// <summary>
/// Words, snippets and reread text for the reading history.
/// </summary>
public static class ReadingHistoryText
{
    /// <summary>The longest snippet, in characters, ellipsis included.</summary>
    public const int SnippetLength = 120;

    /// <summary>The most text an entry keeps for reading it again, so one long document does
    /// not swell the history file.</summary>
    public const int MaxRereadChars = 20_000;

    /// <summary>
    /// Words in the text: runs of non-space characters holding at least one letter or digit,
    /// so a dash or a bullet standing alone is not a word.
    /// </summary>
    public static int WordCount(string text) => WordCount(text, int.MaxValue);

    /// <summary>
    /// Words in the first <paramref name="spokenThrough"/> characters; a word the offset cuts
    /// counts as heard.
    /// </summary>
    public static int WordCount(string text, int spokenThrough)
    {
        var end = Math.Clamp(spokenThrough, 0, text?.Length ?? 0);
        int words = 0;
        var inWord = false;
        var counted = false;
        for (var i = 0; i < end; i++)
        {
            var c = text![i];
            if (char.IsWhiteSpace(c))
            {
                inWord = false;
                continue;
            }
            if (!inWord) counted = false;
            inWord = true;
            if (!counted && char.IsLetterOrDigit(c))
            {
                words++;
                counted = true;
            }
        }
        return words;
    }

    /// <summary>
    /// The text on one line with its white space collapsed, cut at a word boundary to at most
    /// <paramref name="maxLength"/> characters with an ellipsis when it runs longer.
    /// </summary>
    public static string Snippet(string? text, int maxLength = SnippetLength)
    {
        var line = Collapse(text);
        if (line.Length <= maxLength) return line;
        var cut = Math.Max(1, maxLength - 1);
        var space = line.LastIndexOf(' ', cut);
        // A boundary in the first half would waste most of the room, so the word is cut instead.
        if (space > cut / 2) cut = space;
        if (char.IsHighSurrogate(line[cut - 1])) cut--;
        return line[..cut].TrimEnd() + "…";
    }

    /// <summary>
    /// The text kept to read again: the text as read, trimmed, and when it is longer than
    /// <see cref="MaxRereadChars"/> cut at the last white space before that length.
    /// </summary>
    public static string RereadText(string? text)
    {
        var value = (text ?? string.Empty).Trim();
        if (value.Length <= MaxRereadChars) return value;
        var cut = MaxRereadChars;
        var space = value.LastIndexOfAny([' ', '\n', '\t'], cut);
        if (space > MaxRereadChars / 2) cut = space;
        else if (char.IsHighSurrogate(value[cut - 1])) cut--;
        return value[..cut].TrimEnd();
    }

    static string Collapse(string? text)
    {
        var builder = new StringBuilder();
        var space = false;
        foreach (var c in text ?? string.Empty)
        {
            if (char.IsWhiteSpace(c))
            {
                space = builder.Length > 0;
                continue;
            }
            if (space) builder.Append(' ');
            space = false;
            builder.Append(c);
        }
        return builder.ToString();
    }
}
