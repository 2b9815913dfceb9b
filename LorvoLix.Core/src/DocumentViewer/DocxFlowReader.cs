/*
 * Converts a word-processing package's main document part into FlowText in one forward pass of an
 * XmlReader. Before that pass, the styles part is read into a dictionary of per-style settings.
 * Element cases write paragraph state (heading, alignment, list flag, style id), run state (bold,
 * italic, underline, size) and a stack of table positions into shared locals, and Start and
 * RunStyle read those locals when text arrives. A block opens lazily on a paragraph's first
 * content and closes at the next paragraph, table or paragraph end.
 */
using System.Globalization;
using System.Xml;
using LorvoLix.Core.Documents;

namespace LorvoLix.Core.DocumentViewer;

/// <summary>One styled run of reflowed text.</summary>
public sealed record FlowRun(string Text, FlowStyle Style = FlowStyle.None, double? Size = null);

/// <summary>Identifies a cell: the table's document order and the cell's grid position within it.</summary>
public readonly record struct FlowCell(int Table, int Row, int Column);

/// <summary>Reads word/document.xml into reflow flow text.</summary>
public static class DocxFlowReader
{
    /// <summary>
    /// Fails with an unreadable-document error when the main part is missing or empty, and hands
    /// the styles part, which may be absent, to FromXml.
    /// </summary>
    public static FlowText Read(string path)
    {
        using var archive = ZipDocumentArchive.Open(path);
        var document = archive.ReadText("word/document.xml") ?? string.Empty;
        if (document.Length == 0) throw DocumentImportException.Unreadable(Path.GetFileName(path));
        return FromXml(document, archive.ReadText("word/styles.xml"));
    }

    public static FlowText FromXml(string documentXml, string? stylesXml = null)
    {
        // Direct run formatting, where null means the run sets nothing and the paragraph style
        // decides; reset at every run start.
        bool? bold = null, italic = null, underline = null;
        var styles = ReadStyles(stylesXml);
        var builder = new FlowTextBuilder();

        // One entry per open table, innermost on top; Row and Column start at -1 so the first row
        // and first cell each advance to 0.
        var tables = new Stack<(int Table, int Row, int Column)>();
        // Counts tables in document order, nested ones included, so the first table is 0.
        var tableIndex = -1;

        int heading = 0;
        var alignment = FlowAlignment.Natural;
        bool list = false;
        bool started = false;
        string? paragraphStyle = null;

        // Opens the block once per paragraph, on its first content, so a paragraph with no content
        // never begins one and a break before any text is dropped.
        void Start()
        {
            if (started) return;
            started = true;
            FlowCell? cell = tables.Count > 0 ? new FlowCell(tables.Peek().Table, tables.Peek().Row, tables.Peek().Column) : null;
            // Kind precedence is heading, then list item, then table cell, then paragraph; a
            // heading inside a cell stays a heading but still carries the cell position.
            builder.SetBlock(heading > 0 ? FlowBlockKind.Heading : list ? FlowBlockKind.ListItem : cell is not null ? FlowBlockKind.TableCell : FlowBlockKind.Paragraph, heading, alignment, cell, 0);
            // The bullet is appended unstyled, so it never takes the first run's bold or size.
            if (list) builder.Append("• ", FlowStyle.None, null);
        }

        // Recomputed for every appended piece because run flags and the paragraph style change
        // between pieces.
        FlowStyle RunStyle()
        {
            var chain = StyleChain(styles, paragraphStyle);
            var flags = FlowStyle.None;
            // Parsed as bold ?? (chain.Bold == true): the run's own setting wins, otherwise the
            // style chain decides, and no setting anywhere means not bold.
            if (bold ?? chain.Bold == true) flags |= FlowStyle.Bold;
            if (italic ?? chain.Italic == true) flags |= FlowStyle.Italic;
            // Underline comes only from direct run formatting, because styles record no underline.
            if (underline == true) flags |= FlowStyle.Underline;
            return flags;
        }

        double? size = null;
        bool inParagraphProperties = false;
        bool inRunProperties = false;
        // Number of open non-empty t elements; character data is appended only while it is above
        // zero.
        var capture = 0;
        // The skipped element counts 1, each non-empty descendant adds one and each end element
        // removes one, so returning to 0 means the skipped subtree has closed.
        var skipDepth = 0;
        try
        {
            using var reader = XmlReader.Create(new StringReader(documentXml), XmlElementCollector.ReaderSettings());
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    var name = XmlElementCollector.LocalName(reader.Name);
                    var empty = reader.IsEmptyElement;
                    if (skipDepth > 0)
                    {
                        if (!empty) skipDepth++;
                        continue;
                    }
                    switch (name)
                    {
                        // Deleted revisions, field instructions, fallback content, section properties,
                        // note/comment references and the former properties kept by tracked formatting
                        // changes are skipped together with everything inside them.
                        case "del" or "instrtext" or "deltext" or "fallback" or "sectpr"
                            or "footnotereference" or "endnotereference" or "commentreference" or "pprchange" or "rprchange":
                            if (!empty) skipDepth++;
                            break;

                        // Closes the preceding block so its text is not merged into the first
                        // cell.
                        case "tbl":
                            builder.EndBlock();
                            tables.Push((++tableIndex, -1, -1));
                            break;
                        case "tr":
                            // A new row keeps the table number, advances Row and resets Column to
                            // -1; rows or cells outside any table are ignored.
                            if (tables.Count > 0) { var t = tables.Pop(); tables.Push((t.Table, t.Row + 1, -1)); }
                            break;
                        case "tc":
                            // Column is the cell's order in its row, e.g. the third tc of row 1 in
                            // table 0 gives FlowCell(0, 1, 2).
                            if (tables.Count > 0) { var t = tables.Pop(); tables.Push((t.Table, t.Row, t.Column + 1)); }
                            break;
                        // Resets paragraph state but not run state, which each run resets itself.
                        case "p":
                            builder.EndBlock();
                            heading = 0;
                            alignment = FlowAlignment.Natural;
                            list = false;
                            started = false;
                            paragraphStyle = null;
                            // A self-closing paragraph has no end element, so the end-of-paragraph
                            // EndBlock is made here instead.
                            if (empty) builder.EndBlock();
                            break;
                        case "ppr":
                            // While set, rPr is ignored, so the paragraph mark's run properties do
                            // not style text, and tab stop definitions are not emitted as tabs.
                            inParagraphProperties = !empty;
                            break;
                        case "pstyle" when inParagraphProperties:
                            paragraphStyle = Attribute(reader, "val");
                            heading = StyleChain(styles, paragraphStyle).Heading;
                            break;
                        // Outline levels 0 to 5 map to headings 1 to 6 and override the style's
                        // heading; other values leave it unchanged.
                        case "outlinelvl" when inParagraphProperties && int.TryParse(Attribute(reader, "val"), out var level) && level is >= 0 and < 6:
                            heading = level + 1;
                            break;
                        case "jc" when inParagraphProperties:
                            alignment = Attribute(reader, "val") switch { "center" => FlowAlignment.Center, "both" or "distribute" => FlowAlignment.Justify, _ => FlowAlignment.Natural };
                            break;
                        case "numpr" when inParagraphProperties:
                            list = true;
                            break;
                        case "r":
                            bold = italic = underline = null;
                            size = null;
                            break;
                        case "rpr" when !inParagraphProperties:
                            inRunProperties = !empty;
                            break;
                        case "b" when inRunProperties:
                            // A b with no val, or any val but 0, false or off, turns bold on; an
                            // explicit off overrides a bold style.
                            bold = Toggle(reader);
                            break;
                        case "i" when inRunProperties:
                            italic = Toggle(reader);
                            break;
                        case "u" when inRunProperties:
                            var kind = Attribute(reader, "val");
                            // A missing val counts as underlined; only none or 0 switch it off.
                            underline = kind is not ("none" or "0");
                            break;
                        case "sz" when inRunProperties && double.TryParse(Attribute(reader, "val"), NumberStyles.Float, CultureInfo.InvariantCulture, out var half):
                            // Sizes are in half-points, so val 24 gives 12; invariant culture
                            // reads the decimal point the same on every system.
                            size = half / 2;
                            break;

                        case "t" when !empty: capture++; break;
                        // A tab becomes one space in the current run's style.
                        case "tab" when !inParagraphProperties && !inRunProperties:
                            Start(); builder.Append(" ", RunStyle(), size ?? StyleChain(styles, paragraphStyle).Size); break;
                        case "nobreakhyphen":
                            Start(); builder.Append("-", RunStyle(), size ?? StyleChain(styles, paragraphStyle).Size); break;
                        case "br" or "cr":
                            var breakKind = Attribute(reader, "type");
                            // Page and column breaks add nothing; other breaks and cr become line
                            // breaks only once the block has begun.
                            if (breakKind is "page" or "column") break;
                            if (started) builder.LineBreak();
                            break;
                    }
                    continue;
                }
                if (reader.NodeType == XmlNodeType.EndElement)
                {
                    var name = XmlElementCollector.LocalName(reader.Name);
                    // The skipped element's own end element is consumed here too, bringing the
                    // depth back to 0.
                    if (skipDepth > 0) { skipDepth--; continue; }
                    switch (name)
                    {
                        // Clamped at zero so an unmatched end tag cannot block later text.
                        case "t": capture = Math.Max(0, capture - 1); break;
                        case "ppr": inParagraphProperties = false; break;
                        case "rpr": inRunProperties = false; break;
                        case "p": builder.EndBlock(); started = false; break;
                        // Pops only this table's entry, so cells after a nested table resume the
                        // outer table's position.
                        case "tbl": builder.EndBlock(); if (tables.Count > 0) tables.Pop(); break;
                    }
                    continue;
                }
                // The pattern binds before &&, so any text-like node qualifies, but only inside a
                // t element and outside skipped content.
                if (reader.NodeType is XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace && skipDepth <= 0 && capture > 0)
                {
                    Start();
                    builder.Append(reader.Value, RunStyle(), size ?? StyleChain(styles, paragraphStyle).Size);
                }
            }
        }
        catch (XmlException) { /* Keep text recovered before malformed input. */ }
        // Reached after a normal end or after malformed XML, so text read before the error is
        // still built.
        return builder.Build();
    }

    /// <summary>
    /// Returns the first attribute whose local name matches, whatever its prefix, or null.
    /// </summary>
    private static string? Attribute(XmlReader reader, string localName)
    {
        if (!reader.HasAttributes) return null;
        for (var index = 0; index < reader.AttributeCount; index++)
        {
            reader.MoveToAttribute(index);
            if (XmlElementCollector.LocalName(reader.Name) == localName)
            {
                var value = reader.Value;
                // Returns the reader to the element so later lookups on the same node still see
                // it.
                reader.MoveToElement();
                return value;
            }
        }
        reader.MoveToElement();
        return null;
    }

    /// <summary>
    /// Reads an on/off property: a missing val or any value but 0, false and off means on.
    /// </summary>
    private static bool Toggle(XmlReader reader)
        => Attribute(reader, "val") switch { "0" or "false" or "off" => false, _ => true };

    /// <summary>Effective formatting through the basedOn chain. A style's own setting wins over its
    /// ancestors'; ancestors only fill properties the style leaves unset.</summary>
    private static Style StyleChain(Dictionary<string, Style> styles, string? id)
    {
        var heading = 0; bool? bold = null, italic = null; double? size = null;
        // Each property comes from the nearest style that sets it, and heading from the first
        // non-zero level. For example, Heading1 (heading 1, bold) based on Normal (size 11) yields
        // heading 1, bold, size 11. The 10-level cap stops circular basedOn links, and a null or
        // unknown id yields all values unset.
        for (var depth = 0; id is not null && depth < 10 && styles.TryGetValue(id, out var style); depth++)
        {
            if (heading == 0) heading = style.Heading;
            bold ??= style.Bold;
            italic ??= style.Italic;
            size ??= style.Size;
            id = style.BasedOn;
        }
        return new Style(null, heading, bold, italic, size);
    }

    /// <summary>
    /// A style's own values; null or 0 leaves the property to its ancestors.
    /// </summary>
    private sealed record Style(string? BasedOn, int Heading, bool? Bold, bool? Italic, double? Size);

    /// <summary>
    /// Maps style ids to each style's own settings; inheritance is resolved later by StyleChain.
    /// </summary>
    private static Dictionary<string, Style> ReadStyles(string? xml)
    {
        var result = new Dictionary<string, Style>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(xml)) return result;
        try
        {
            using var reader = XmlReader.Create(new StringReader(xml), XmlElementCollector.ReaderSettings());
            string? id = null, basedOn = null;
            var heading = 0; bool? bold = null, italic = null; double? size = null;
            var inRunProperties = false;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    var name = XmlElementCollector.LocalName(reader.Name);
                    switch (name)
                    {
                        // Accumulators restart per style; a style with no styleId is read but
                        // never stored.
                        case "style":
                            id = Attribute(reader, "styleid");
                            basedOn = null; heading = 0; bold = italic = null; size = null;
                            break;
                        case "name" when id is not null:
                            // For example, "Heading 2" lowercases to "heading 2" and yields
                            // heading 2, and "Title" yields 1.
                            var display = (Attribute(reader, "val") ?? string.Empty).ToLowerInvariant();
                            if (display == "title") heading = 1;
                            else if (display.StartsWith("heading ", StringComparison.Ordinal)
                                && int.TryParse(display[8..], out var headingNumber) && headingNumber is >= 1 and <= 6)
                                heading = headingNumber;
                            break;
                        case "basedon":
                            basedOn = Attribute(reader, "val");
                            break;
                        // An outline level counts only when the name gave no heading.
                        case "outlinelvl" when heading == 0 && int.TryParse(Attribute(reader, "val"), out var level)
                            && level is >= 0 and < 6:
                            heading = level + 1;
                            break;
                        case "rpr": inRunProperties = !reader.IsEmptyElement; break;
                        case "b" when inRunProperties: bold = Toggle(reader); break;
                        case "i" when inRunProperties: italic = Toggle(reader); break;
                        case "sz" when inRunProperties && double.TryParse(Attribute(reader, "val"), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out var half):
                            size = half / 2;
                            break;
                    }
                    continue;
                }
                if (reader.NodeType != XmlNodeType.EndElement) continue;
                switch (XmlElementCollector.LocalName(reader.Name))
                {
                    case "rpr": inRunProperties = false; break;
                    // Stored at the end element; a repeated id keeps the last definition.
                    case "style" when id is not null:
                        result[id] = new Style(basedOn, heading, bold, italic, size);
                        id = null;
                        break;
                }
            }
        }
        catch (XmlException) { /* Missing styles are not fatal; direct paragraph/run formatting still applies. */ }
        // After malformed XML, the styles completed before the error are still returned.
        return result;
    }
}
