/*
 * Reads HTML or XHTML in one pass from left to right, feeding a FlowTextBuilder held in a Walk.
 * Read splits the input into text, comments, CDATA and tags. Tag names each tag and routes it to
 * Open or Close, which adjust the Walk's counters for emphasis, lists, preformatted text, skipped
 * elements and table position, and start or end builder blocks. Text decodes entities and appends
 * the result in the current style, one block per line inside pre. Counters floored at zero stand
 * in for nesting, so unmatched tags only shift styles or blocks.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace LorvoLix.Core.DocumentViewer;

/// <summary>
/// Reads the reader's own HTML (and epub content, which is XHTML) into a
/// <see cref="FlowText"/>, keeping the styling the formats mean: paragraphs,
/// headings, emphasis, tables, lists, and preformatted text, with anything
/// layout-only (styles, scripts, hidden elements) dropped. Malformed markup is
/// walked tag by tag rather than parsed as a tree, so a stray character never
/// loses the text around it.
/// </summary>
public static partial class HtmlFlowReader
{
    /// <summary>Elements whose content is a block of its own: a break is drawn before and after them.</summary>
    private static readonly HashSet<string> Blocks = new(StringComparer.Ordinal)
    {
        "p", "div", "h1", "h2", "h3", "h4", "h5", "h6", "li", "tr", "td", "th",
        "blockquote", "section", "article", "header", "footer", "aside", "dd", "dt",
        "figcaption", "pre", "table", "ul", "ol", "hr", "nav", "figure", "caption",
        "address", "body", "main", "center", "dl",
    };

    /// <summary>Elements whose content is never text a reader shows.</summary>
    private static readonly HashSet<string> Skipped = new(StringComparer.Ordinal)
    {
        "script", "style", "head", "noscript", "template", "svg", "math", "title",
        "iframe", "object", "select",
    };

    /// <summary>
    /// Null or empty input gives a FlowText with no blocks.
    /// </summary>
    public static FlowText Read(string html)
    {
        var walk = new Walk();
        if (string.IsNullOrEmpty(html))
            return walk.Builder.Build();

        var index = 0;
        while (index < html.Length)
        {
            var tagStart = html.IndexOf('<', index);
            if (tagStart < 0)
                tagStart = html.Length;
            // Text between tags is dropped while the walk is inside a skipped element.
            if (tagStart > index && walk.Skip == 0)
                Text(walk, html[index..tagStart]);
            if (tagStart >= html.Length)
                break;

            // An unterminated comment swallows the rest of the input.
            if (string.CompareOrdinal(html, tagStart, "<!--", 0, 4) == 0)
            {
                var end = html.IndexOf("-->", tagStart + 4, StringComparison.Ordinal);
                index = end < 0 ? html.Length : end + 3;
                continue;
            }
            // A CDATA section holds literal content a document wants read as
            // text (XHTML escapes what would otherwise look like markup).
            if (string.CompareOrdinal(html, tagStart, "<![CDATA[", 0, 9) == 0)
            {
                var end = html.IndexOf("]]>", tagStart + 9, StringComparison.Ordinal);
                // CDATA content still goes through Text, so entity references in it are decoded
                // too.
                if (walk.Skip == 0)
                    Text(walk, html[(tagStart + 9)..(end < 0 ? html.Length : end)]);
                index = end < 0 ? html.Length : end + 3;
                continue;
            }

            var close = TagEnd(html, tagStart + 1);
            // A '<' whose tag never closes, for example because of an unbalanced quote, is read as
            // plain text together with everything after it.
            if (close < 0)
            {
                if (walk.Skip == 0)
                    Text(walk, html[tagStart..]);
                break;
            }
            // Tag receives what lies between '<' and '>', without the brackets.
            Tag(walk, html[(tagStart + 1)..close]);
            index = close + 1;
            // Script and style content is raw text, so only its own closing tag ends it.
            if (walk.RawText is { } raw)
            {
                walk.RawText = null;
                var rawEnd = html.IndexOf("</" + raw, index, StringComparison.OrdinalIgnoreCase);
                index = rawEnd < 0 ? html.Length : rawEnd;
            }
        }
        return walk.Builder.Build();
    }

    /// <summary>The index of a tag's closing '>', ignoring ones inside quoted attribute values.</summary>
    private static int TagEnd(string html, int from)
    {
        // Either quote kind opens a value that only the same kind closes, so in <a title="x>y">
        // the tag ends at the last '>'.
        var quote = '\0';
        for (var i = from; i < html.Length; i++)
        {
            var ch = html[i];
            if (quote != '\0')
            {
                if (ch == quote)
                    quote = '\0';
                continue;
            }
            if (ch is '"' or '\'')
                quote = ch;
            else if (ch == '>')
                return i;
        }
        return -1;
    }

    private static void Text(Walk walk, string raw)
    {
        // Entities are decoded before the split, so an encoded line feed such as &#10; inside pre
        // also starts a new line.
        var text = WebUtility.HtmlDecode(raw);
        if (walk.Pre > 0)
        {
            // Preformatted content keeps its line breaks, so each source line
            // becomes a block of its own.
            var lines = text.Replace("\r\n", "\n").Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                // LineBreak ends the previous line's block. An empty source line has no text, so
                // it adds no block. SetBlock is repeated because a break after an empty line
                // returns the builder to a paragraph, and giving only the kind also clears any
                // cell or alignment for these lines.
                if (i > 0)
                    walk.Builder.LineBreak();
                walk.Builder.SetBlock(FlowBlockKind.Preformatted);
                walk.Builder.Append(lines[i], style: walk.Style);
            }
            return;
        }
        walk.Builder.Append(text, style: walk.Style);
    }

    private static void Tag(Walk walk, string tag)
    {
        // Declarations, comments, and processing instructions open no element.
        if (tag.StartsWith('!') || tag.StartsWith('?'))
            return;
        // A trailing '/' marks a self-closing tag, and "br/" still matches the name "br".
        var closing = tag.StartsWith('/');
        var body = closing ? tag[1..] : tag;
        var selfClosing = body.EndsWith('/');
        var match = NamePattern().Match(body);
        // A tag body that does not start with a letter opens and closes nothing.
        if (!match.Success)
            return;
        var name = match.Value.ToLowerInvariant();
        // Namespaced names (<w:t>, <svg:rect>) are that namespace's markup, so
        // only the local part identifies the element
        name = name[(name.LastIndexOf(':') + 1)..];

        // Skipped elements nest by count, so <svg><title>…</title></svg> stays skipped until the
        // svg closes. A self-closed one changes nothing, and a stray closing tag cannot push the
        // count below 0.
        if (Skipped.Contains(name))
        {
            if (selfClosing)
                return;
            if (closing)
                walk.Skip = Math.Max(0, walk.Skip - 1);
            else
            {
                walk.Skip++;
                if (name is "script" or "style")
                    walk.RawText = name;
            }
            return;
        }
        // Inside skipped content, no other tag changes blocks or styles.
        if (walk.Skip > 0)
            return;

        if (closing)
        {
            Close(walk, name);
            return;
        }
        Open(walk, name, body);
        // Void and self-closed elements are closed at once, so their counters do not stay raised.
        if (selfClosing || IsVoid(name))
            Close(walk, name, voidElement: true);
    }

    private static bool IsVoid(string name) => name is "br" or "hr" or "img" or "wbr"
        or "col" or "meta" or "link" or "area" or "base" or "input" or "source";

    private static void Open(Walk walk, string name, string tag)
    {
        var b = walk.Builder;
        switch (name)
        {
            case "strong" or "b":
                walk.Bold++;
                break;
            case "em" or "i" or "cite" or "var" or "dfn":
                walk.Italic++;
                break;
            case "u" or "ins":
                walk.Underline++;
                break;
            case "br":
                // LineBreak resets an empty block to a paragraph, so the cell position is put
                // back.
                b.LineBreak();
                RestoreCell(walk);
                break;
            case "img":
                break;
            default:
                if (!Blocks.Contains(name))
                    break;
                // Every block element first closes the block in progress, even one with no text of
                // its own, such as table or ul.
                b.EndBlock();
                switch (name)
                {
                    case "table":
                        // Tables counts every table seen and never goes down, so each table gets
                        // its own number starting at 0, and its rows start over. The enclosing
                        // table's position is kept until this table closes.
                        walk.Outer.Push((walk.Table, walk.Row, walk.Column, walk.Cell));
                        walk.Table = ++walk.Tables;
                        walk.Row = -1;
                        break;
                    case "tr":
                        walk.Row++;
                        walk.Column = -1;
                        break;
                    case "td" or "th":
                        walk.Column++;
                        // A cell outside a table or row is clamped to table 0 and row 0.
                        walk.Cell = new FlowCell(Math.Max(walk.Table, 0), Math.Max(walk.Row, 0), walk.Column);
                        if (name == "th")
                            walk.Bold++;
                        break;
                    case "ul" or "ol":
                        walk.ListDepth++;
                        break;
                    case "pre":
                        walk.Pre++;
                        break;
                }
                var alignment = AlignmentOf(tag);
                // Only h1–h6 are in Blocks, so the digit always gives a level from 1 to 6.
                if (name.Length == 2 && name[0] == 'h' && char.IsDigit(name[1]))
                    b.SetBlock(FlowBlockKind.Heading, headingLevel: name[1] - '0', alignment: alignment, cell: walk.Cell);
                else if (name == "li")
                {
                    // Depth 1 gives indent 0, and an li outside any list also gets 0. The bullet
                    // is real text in the block, so it appears in Text and counts in offsets, and
                    // its space stays pending until the item's text arrives.
                    b.SetBlock(FlowBlockKind.ListItem, alignment: alignment, cell: walk.Cell, indent: Math.Max(0, walk.ListDepth - 1));
                    b.Append("• ");
                }
                else if (name == "pre")
                    b.SetBlock(FlowBlockKind.Preformatted, alignment: alignment, cell: walk.Cell);
                else
                    b.SetBlock(walk.Cell is null ? FlowBlockKind.Paragraph : FlowBlockKind.TableCell, alignment: alignment, cell: walk.Cell);
                break;
        }
    }

    private static void Close(Walk walk, string name, bool voidElement = false)
    {
        switch (name)
        {
            case "strong" or "b":
                walk.Bold = Math.Max(0, walk.Bold - 1);
                break;
            case "em" or "i" or "cite" or "var" or "dfn":
                walk.Italic = Math.Max(0, walk.Italic - 1);
                break;
            case "u" or "ins":
                walk.Underline = Math.Max(0, walk.Underline - 1);
                break;
            case "br" or "img":
                break;
            default:
                // Self-closed block elements such as <div/> arrive with voidElement set, so they
                // do not end the block that Open just started. hr is the one void block element,
                // and it is ended here like any other.
                if (!Blocks.Contains(name) || (voidElement && name != "hr"))
                    break;
                walk.Builder.EndBlock();
                switch (name)
                {
                    case "th":
                        walk.Bold = Math.Max(0, walk.Bold - 1);
                        // Once Cell is cleared, text after the cell is no longer tied to it.
                        // Closing a nested table restores the outer cell.
                        walk.Cell = null;
                        break;
                    case "td":
                        walk.Cell = null;
                        break;
                    case "table":
                        walk.Cell = null;
                        if (walk.Outer.TryPop(out var outer))
                            (walk.Table, walk.Row, walk.Column, walk.Cell) = outer;
                        break;
                    case "ul" or "ol":
                        walk.ListDepth = Math.Max(0, walk.ListDepth - 1);
                        break;
                    case "pre":
                        walk.Pre = Math.Max(0, walk.Pre - 1);
                        break;
                }
                // After a p or div closes inside a cell, the text that follows is again a table
                // cell at the same position.
                RestoreCell(walk);
                break;
        }
    }

    /// <summary>A table cell carries its grid position through every block it ends up holding.</summary>
    private static void RestoreCell(Walk walk)
    {
        if (walk.Cell is { } cell)
            walk.Builder.SetBlock(FlowBlockKind.TableCell, cell: cell);
    }

    /// <summary>The paragraph alignment a tag states, either in a CSS text-align or an align attribute.</summary>
    private static FlowAlignment AlignmentOf(string tag)
    {
        // Takes the first match anywhere in the tag, so a text-align in any attribute counts. Left
        // and right match but map to Natural, as does no match at all.
        var match = AlignPattern().Match(tag);
        return match.Success
            ? match.Groups[1].Value.ToLowerInvariant() switch
            {
                "center" => FlowAlignment.Center,
                "justify" => FlowAlignment.Justify,
                _ => FlowAlignment.Natural,
            }
            : FlowAlignment.Natural;
    }

    /// <summary>Where a tag's name ends: a letter, then letters, digits, or separators.</summary>
    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9:_-]*")]
    private static partial Regex NamePattern();

    /// <summary>An alignment as a CSS text-align or an align attribute states it.</summary>
    [GeneratedRegex(@"(?:text-align\s*:\s*|\balign\s*=\s*[""']?)(center|justify|left|right)", RegexOptions.IgnoreCase)]
    private static partial Regex AlignPattern();

    /// <summary>The state the walk carries between tags: emphasis levels to count, the open tag stack, and skip depth.</summary>
    private sealed class Walk
    {
        public readonly FlowTextBuilder Builder = new();
        public readonly Stack<string> Open = new();
        public readonly Stack<(int Table, int Row, int Column, FlowCell? Cell)> Outer = new();

        /// <summary>
        /// These are counters rather than flags, so in &lt;b&gt;&lt;b&gt;x&lt;/b&gt; y&lt;/b&gt;
        /// the text stays bold until the outer element closes. Every close is floored at 0.
        /// </summary>
        public int Bold, Italic, Underline, Pre, Skip, ListDepth;
        /// <summary>
        /// Each starts at -1 so that the first table, row or cell increments it to 0.
        /// </summary>
        public int Table = -1, Row = -1, Column = -1, Tables = -1;
        public FlowCell? Cell;
        public string? RawText;

        public FlowStyle Style =>
            (Bold > 0 ? FlowStyle.Bold : FlowStyle.None)
            | (Italic > 0 ? FlowStyle.Italic : FlowStyle.None)
            | (Underline > 0 ? FlowStyle.Underline : FlowStyle.None);
    }
}
