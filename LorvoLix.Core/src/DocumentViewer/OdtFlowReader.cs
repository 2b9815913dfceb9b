/*
 * Converts an OpenDocument text package into a FlowText by streaming content.xml once with an
 * XmlReader. First, style definitions from styles.xml and then content.xml are gathered into one
 * dictionary keyed by name. Resolve walks each style's parent chain to fill in unset properties.
 * During the main pass, counters and stacks track skipped subtrees, list nesting, the table, row
 * and cell position, and the style names of enclosing paragraphs and spans. Each text run is
 * styled by combining those names, innermost first. Malformed XML ends the pass early, and the
 * text built so far is returned.
 */
using System.Xml;
using LorvoLix.Core.Documents;

namespace LorvoLix.Core.DocumentViewer;

/// <summary>
/// Reads OpenDocument text (<c>content.xml</c>) into a <see cref="FlowText"/> body.
/// Headings, paragraph alignment and character direct formatting are preserved; lists
/// gain a bullet per item, table paragraphs keep their cell position, and notes,
/// annotations and tracked changes are skipped. Unknown style names simply fall back
/// to the default look.
/// </summary>
public static class OdtFlowReader
{
    /// <summary>
    /// Only content.xml is required; a missing or empty one is reported as unreadable by file name
    /// alone. Whatever ReadText returns for styles.xml is passed on as is.
    /// </summary>
    public static FlowText Read(string path)
    {
        using var archive = ZipDocumentArchive.Open(path);
        var contentXml = archive.ReadText("content.xml") ?? string.Empty;
        if (contentXml.Length == 0)
        {
            throw DocumentImportException.Unreadable(Path.GetFileName(path));
        }

        return FromXml(contentXml, archive.ReadText("styles.xml"));
    }

    public static FlowText FromXml(string contentXml, string? stylesXml = null)
    {
        // The order matters: the indexer assignment in ReadStyles lets a content.xml definition
        // replace a styles.xml one with the same name.
        var styles = new Dictionary<string, Style>(StringComparer.Ordinal);
        ReadStyles(stylesXml, styles);
        ReadStyles(contentXml, styles);  // automatic styles live in content.xml

        var builder = new FlowTextBuilder();
        // Holds the style-name attribute of every open p, h, span and a element, with null when it
        // has none, so each end tag pops exactly one entry.
        var spans = new Stack<string?>();
        // One entry per open table, innermost on top. Row and column start at -1 so the first row
        // and first cell become 0, and nextTableId starts at -1 so the first table gets id 0.
        // Popping an inner table on its end tag restores the outer table's position.
        var tables = new Stack<(int Id, int Row, int Column)>();
        var nextTableId = -1;
        var listDepth = 0;
        // Element depth inside an ignored subtree; zero means content is being processed.
        var skip = 0;
        // Number of open p/h elements; text, spaces, tabs and line breaks are only emitted while
        // it is above zero, so text outside paragraphs is dropped.
        var inBlockText = 0;

        try
        {
            using var reader = XmlReader.Create(new StringReader(contentXml), XmlElementCollector.ReaderSettings());
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                    {
                        var name = XmlElementCollector.LocalName(reader.Name);
                        var empty = reader.IsEmptyElement;
                        // An empty element gets no EndElement, so only non-empty ones deepen the
                        // count. For example, <note><p>x</p></note> goes 1, 2, 1, 0 and resumes
                        // after </note>.
                        if (skip > 0)
                        {
                            if (!empty)
                            {
                                skip++;
                            }

                            continue;
                        }

                        switch (name)
                        {
                            // Everything under these elements is ignored. The automatic-styles
                            // subtree was already consumed by ReadStyles, so it is not walked
                            // again here. An empty variant has no end tag, so skip stays 0.
                            case "note" or "annotation" or "tracked-changes"
                                or "font-face-decls" or "automatic-styles"
                                or "sequence-decls" or "variable-decls":
                                if (!empty)
                                {
                                    skip = 1;
                                }

                                break;
                            case "table":
                                // Any open block is closed before the table begins, so preceding
                                // text does not merge into the first cell.
                                builder.EndBlock();
                                tables.Push((++nextTableId, -1, -1));
                                break;
                            case "table-row":
                                if (tables.Count > 0)
                                {
                                    // Stack entries are immutable tuples, so the top is popped and
                                    // replaced. A new row resets the column to -1, and rows
                                    // outside any table are ignored.
                                    var top = tables.Pop();
                                    tables.Push((top.Id, top.Row + 1, -1));
                                }

                                break;
                            // Covered cells also advance the column, so cells after a merged span
                            // keep their grid column. A cell spanning two columns, then its
                            // covered cell, then a plain cell, gives columns 0, 1 and 2.
                            case "table-cell" or "covered-table-cell":
                                if (tables.Count > 0)
                                {
                                    var top = tables.Pop();
                                    tables.Push((top.Id, top.Row, top.Column + 1));
                                }

                                break;
                            case "list":
                                if (!empty)
                                {
                                    listDepth++;
                                }

                                break;
                            case "h" or "p":
                            {
                                // Closes whatever block is still open, so consecutive paragraphs
                                // never share a block.
                                builder.EndBlock();
                                var styleName = Attr(reader, "style-name");
                                // Here the resolved style is used only for alignment; character
                                // formatting is worked out per text run from the spans stack.
                                var style = Resolve(styles, styleName);
                                // The cell position comes from the innermost table.
                                FlowCell? cell = tables.Count > 0 ? new FlowCell(tables.Peek().Id, tables.Peek().Row, tables.Peek().Column) : null;
                                if (name == "h")
                                {
                                    // A missing or non-numeric outline-level counts as 1, and the
                                    // result is clamped to 1..6, so level 9 becomes 6. Headings
                                    // are checked before lists, so a heading inside a list stays a
                                    // heading.
                                    var level = int.TryParse(Attr(reader, "outline-level"), out var lvl) ? lvl : 1;
                                    builder.SetBlock(FlowBlockKind.Heading, Math.Clamp(level, 1, 6), style.Alignment.GetValueOrDefault(), cell);
                                }
                                else if (listDepth > 0 && cell is null)
                                {
                                    // Paragraphs in a list but inside a table cell fall through to
                                    // TableCell instead. Nesting sets the indent: a top-level list
                                    // gives 0 and a list inside it gives 1.
                                    builder.SetBlock(FlowBlockKind.ListItem, headingLevel: 0, style.Alignment.GetValueOrDefault(), indent: listDepth - 1);
                                    builder.Append("• ");
                                }
                                else
                                {
                                    builder.SetBlock(cell is null ? FlowBlockKind.Paragraph : FlowBlockKind.TableCell, headingLevel: 0, style.Alignment.GetValueOrDefault(), cell);
                                }

                                // An empty <p/> or <h/> has no end tag, so its block is closed at
                                // once and nothing is pushed that would never be popped.
                                if (empty)
                                {
                                    builder.EndBlock();
                                }
                                else
                                {
                                    // The paragraph's own style name sits beneath any span names,
                                    // so runs directly in the paragraph use it and spans override
                                    // it.
                                    spans.Push(styleName);
                                    inBlockText++;
                                }

                                break;
                            }
                            // Hyperlinks take part in styling like spans; empty ones push nothing
                            // because they get no end tag.
                            case "span" or "a":
                                if (!empty)
                                {
                                    spans.Push(Attr(reader, "style-name"));
                                }

                                break;
                            case "s":
                                if (inBlockText > 0)
                                {
                                    // The c attribute repeats the space; it is clamped to 1..8, so
                                    // c="20" yields 8 spaces and a missing value yields 1.
                                    var count = int.TryParse(Attr(reader, "c"), out var c) ? Math.Clamp(c, 1, 8) : 1;
                                    Emit(new string(' ', count));
                                }

                                break;
                            case "tab":
                                if (inBlockText > 0)
                                {
                                    // A tab is rendered as a single space in the current style.
                                    Emit(" ");
                                }

                                break;
                            case "line-break":
                                if (inBlockText > 0)
                                {
                                    builder.LineBreak();
                                }

                                break;
                        }

                        break;
                    }
                    case XmlNodeType.EndElement:
                    {
                        // Every end tag inside a skipped subtree only unwinds the depth, including
                        // the ignored element's own end tag, which brings skip back to 0.
                        if (skip > 0)
                        {
                            skip--;
                            break;
                        }

                        var name = XmlElementCollector.LocalName(reader.Name);
                        switch (name)
                        {
                            case "h" or "p":
                                // Closes the block, drops the paragraph's style name and floors
                                // the counter at zero so that unbalanced end tags cannot make it
                                // negative.
                                builder.EndBlock();
                                if (spans.Count > 0)
                                {
                                    spans.Pop();
                                }

                                inBlockText = Math.Max(0, inBlockText - 1);
                                break;
                            case "span" or "a":
                                if (spans.Count > 0)
                                {
                                    spans.Pop();
                                }

                                break;
                            case "list":
                                // Floored at zero so a stray end tag cannot give negative indents.
                                listDepth = Math.Max(0, listDepth - 1);
                                break;
                            case "table":
                                // Closes the last cell's block and, for a nested table, returns to
                                // the outer table's position.
                                builder.EndBlock();
                                if (tables.Count > 0)
                                {
                                    tables.Pop();
                                }

                                break;
                        }

                        break;
                    }
                    // Whitespace node types are included so that, when the reader reports them,
                    // spaces between spans are kept.
                    case XmlNodeType.Text or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace:
                        if (skip == 0 && inBlockText > 0)
                        {
                            Emit(reader.Value);
                        }

                        break;
                }
            }
        }
        catch (XmlException)
        {
            // Keep whatever text was already recognised.
        }

        // Reached after normal completion or after an XmlException, in which case the blocks
        // appended so far are built.
        return builder.Build();

        // Captures the surrounding builder, styles and spans, so formatting reflects the elements
        // open at the moment the text is read.
        void Emit(string text)
        {
            var style = CurrentStyle(styles, spans, out var size);
            builder.Append(text, style, size);
        }
    }

    /// <summary>
    /// The first non-null value found along the chain from the named style through its parents
    /// wins, so a child overrides its parent. For example, P1 with bold unset and parent Heading
    /// with bold true resolves to bold. The depth cap of 10 ends cyclic parent chains, and an
    /// unknown or null name yields all nulls. Parent is null in the result because the chain is
    /// already flattened.
    /// </summary>
    private static Style Resolve(Dictionary<string, Style> styles, string? name)
    {
        bool? bold = null, italic = null, underline = null;
        double? size = null;
        FlowAlignment? alignment = null;
        for (var depth = 0; name is not null && depth < 10 && styles.TryGetValue(name, out var style); depth++)
        {
            bold ??= style.Bold;
            italic ??= style.Italic;
            underline ??= style.Underline;
            size ??= style.Size;
            alignment ??= style.Alignment;
            name = style.Parent;
        }

        return new Style(null, bold, italic, underline, size, alignment);
    }

    /// <summary>
    /// One pass keeps the style currently open. Attributes of its text-properties and
    /// paragraph-properties children accumulate into the locals, and the style is stored when its
    /// end tag arrives. Property elements outside a style are ignored.
    /// </summary>
    private static void ReadStyles(string? xml, Dictionary<string, Style> styles)
    {
        if (string.IsNullOrEmpty(xml))
        {
            return;
        }

        try
        {
            using var reader = XmlReader.Create(new StringReader(xml), XmlElementCollector.ReaderSettings());
            string? current = null;
            string? parent = null;
            bool? bold = null, italic = null, underline = null;
            double? size = null;
            FlowAlignment? alignment = null;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    var name = XmlElementCollector.LocalName(reader.Name);
                    switch (name)
                    {
                        case "style":
                            current = Attr(reader, "name");
                            parent = Attr(reader, "parent-style-name");
                            // Reset for each style so that values never carry over from the
                            // previous definition.
                            bold = italic = underline = null;
                            size = null;
                            alignment = null;
                            // A self-closing style has no end tag, so it is stored immediately
                            // with only its parent link.
                            if (reader.IsEmptyElement && current is not null)
                            {
                                styles[current] = new Style(parent, bold, italic, underline, size, alignment);
                            }

                            break;
                        case "text-properties" when current is not null:
                        {
                            if (Attr(reader, "font-weight") is { } weight)
                            {
                                // "bold" and weights 600 to 900 count as bold. Any other weight,
                                // such as "normal" or "400", is stored as an explicit false, which
                                // overrides a bold parent.
                                bold = weight is "bold" or "600" or "700" or "800" or "900";
                            }

                            if (Attr(reader, "font-style") is { } style)
                            {
                                italic = style is "italic" or "oblique";
                            }

                            if (Attr(reader, "text-underline-style") is { } underlineStyle)
                            {
                                // Any underline style other than "none" counts as underlined.
                                underline = underlineStyle != "none";
                            }

                            // Only point sizes are read, parsed with the invariant culture after
                            // the "pt" suffix is removed, so "12pt" gives 12. Values like "120%"
                            // leave the size unset.
                            if (Attr(reader, "font-size") is { } fontSize && fontSize.EndsWith("pt", StringComparison.Ordinal)
                                && double.TryParse(fontSize[..^2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var pt))
                            {
                                size = pt;
                            }

                            break;
                        }
                        case "paragraph-properties" when current is not null:
                            // A missing text-align keeps the value already gathered for this
                            // style. Center and justify map directly, and any other value, such as
                            // start or end, maps to Natural.
                            alignment = Attr(reader, "text-align") switch
                            {
                                "center" => FlowAlignment.Center,
                                "justify" => FlowAlignment.Justify,
                                null => alignment,
                                _ => FlowAlignment.Natural,
                            };

                            break;
                    }
                }
                else if (reader.NodeType == XmlNodeType.EndElement && XmlElementCollector.LocalName(reader.Name) == "style" && current is not null)
                {
                    // A later definition with the same name replaces this entry.
                    styles[current] = new Style(parent, bold, italic, underline, size, alignment);
                    current = null;
                }
            }
        }
        catch (XmlException)
        {
            // Styles are a convenience; the document is still readable without them.
        }
    }

    /// <summary>
    /// Matches by local name, ignoring any prefix, and returns the first match. MoveToElement is
    /// needed so that later reads of Name, IsEmptyElement or further attributes see the element
    /// again rather than an attribute.
    /// </summary>
    private static string? Attr(XmlReader reader, string localName)
    {
        if (!reader.HasAttributes)
        {
            return null;
        }

        for (var i = 0; i < reader.AttributeCount; i++)
        {
            reader.MoveToAttribute(i);
            if (XmlElementCollector.LocalName(reader.Name) == localName)
            {
                var value = reader.Value;
                reader.MoveToElement();
                return value;
            }
        }

        reader.MoveToElement();
        return null;
    }

    /// <summary>
    /// Stack enumeration runs from the top, so the innermost span is resolved first and outer spans
    /// only fill in unset properties. For example, a bold paragraph with an italic span gives bold
    /// and italic, while a span with bold set to false inside it gives not bold. Alignment is
    /// ignored here, and the size is returned separately.
    /// </summary>
    private static FlowStyle CurrentStyle(Dictionary<string, Style> styles, Stack<string?> spans, out double? size)
    {
        bool? bold = null, italic = null, underline = null;
        size = null;
        foreach (var name in spans)
        {
            var style = Resolve(styles, name);
            bold ??= style.Bold;
            italic ??= style.Italic;
            underline ??= style.Underline;
            size ??= style.Size;
        }

        return (bold == true ? FlowStyle.Bold : FlowStyle.None)
            | (italic == true ? FlowStyle.Italic : FlowStyle.None)
            | (underline == true ? FlowStyle.Underline : FlowStyle.None);
    }

    /// <summary>
    /// A null property means unset, leaving the value to a parent style or an enclosing span.
    /// </summary>
    private sealed record Style(string? Parent, bool? Bold, bool? Italic, bool? Underline, double? Size, FlowAlignment? Alignment);
}
