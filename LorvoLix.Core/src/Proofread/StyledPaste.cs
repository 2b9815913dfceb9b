/*
 * Turns plain text into clipboard payloads that keep each line's direction, alignment and font.
 * Lines splits the text, and Rtf writes one paragraph per line from the matching style, collecting
 * fonts into a table that it prepends at the end. HtmlFragment wraps each line in a right-to-left
 * div, and ClipboardHtml puts that fragment into the Windows HTML clipboard format, whose header
 * carries UTF-8 byte offsets.
 */
using System.Text;

namespace LorvoLix.Core.Proofread;

public static class StyledPaste
{
    /// <summary>
    /// CRLF is replaced before lone CR, so "a\r\nb\rc" gives three lines rather than an extra empty
    /// one. A trailing newline yields a final empty line.
    /// </summary>
    public static string[] Lines(string text)
    {
        return text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
    }
    public static string? Rtf(string text, IReadOnlyList<PasteParagraphStyle> styles)
    {
        // With no styles there is no RTF at all, and the caller gets null.
        if (styles.Count == 0) return null;
        var fonts = new List<string>();
        var body = new StringBuilder();
        var lines = Lines(text);
        for (var index = 0; index < lines.Length; index++)
        {
            var style = styles[Math.Min(index, styles.Count - 1)];
            // \pard\plain resets paragraph and character formatting, so one line's bold or font
            // does not carry into the next. Each a-prefixed twin (\af, \afs, \ab, \ai) repeats the
            // property for associated characters, so right-to-left runs get it too.
            body.Append("\\pard\\plain").Append(style.RightToLeft ? "\\rtlpar" : "\\ltrpar")
                .Append(style.Alignment switch
                {
                    PasteAlignment.Right => "\\qr",
                    PasteAlignment.Center => "\\qc",
                    PasteAlignment.Justify => "\\qj",
                    _ => "\\ql",
                })
                .Append(style.RightToLeft ? "\\rtlch" : "\\ltrch");
            // Blank font names get -1 and emit no font keyword. Otherwise the index is shared by
            // every line using that name.
            var font = FontIndex(style.FontName, fonts);
            if (font >= 0) body.Append(System.FormattableString.Invariant($"\\f{font}\\af{font}"));
            if (style.FontSizePoints is { } size && size > 0)
            {
                // RTF sizes count half-points, so 12 pt becomes \fs24 and 11.5 pt becomes \fs23.
                var halfPoints = (int)Math.Round(size * 2);
                body.Append(System.FormattableString.Invariant($"\\fs{halfPoints}\\afs{halfPoints}"));
            }
            if (style.Bold) body.Append("\\b\\ab");
            if (style.Italic) body.Append("\\i\\ai");
            // The space ends the last control word, so the line's first letters are not read as
            // part of it.
            body.Append(' ');
            AppendEscaped(body, lines[index]);
            // \par only goes between lines, so no empty paragraph follows the last one.
            if (index < lines.Length - 1) body.Append("\\par").Append("\r\n");
        }
        var rtf = new StringBuilder("{\\rtf1\\ansi\\deff0\\uc1");
        if (fonts.Count > 0)
        {
            rtf.Append("{\\fonttbl");
            for (var index = 0; index < fonts.Count; index++)
            {
                rtf.Append(System.FormattableString.Invariant($"{{\\f{index}\\fnil "));
                AppendEscaped(rtf, fonts[index]);
                rtf.Append(";}");
            }
            rtf.Append('}');
        }
        rtf.Append("\r\n").Append(body).Append('}');
        return rtf.ToString();
    }

    private static void AppendEscaped(StringBuilder into, string text)
    {
        foreach (var character in text)
        {
            switch (character)
            {
                case '\\': into.Append("\\\\"); continue;
                case '{': into.Append("\\{"); continue;
                case '}': into.Append("\\}"); continue;
                case '\t': into.Append("\\tab "); continue;
            }
            if (character < 128) into.Append(character);
            else into.Append(System.FormattableString.Invariant($"\\u{(short)character}?"));
        }
    }

    public static string? HtmlFragment(string text, string? sourceHtml)
    {
        // This is a plain case-insensitive substring test anywhere in the source HTML.
        if (sourceHtml is null || !sourceHtml.Contains("rtl", StringComparison.OrdinalIgnoreCase)) return null;
        var fragment = new StringBuilder();
        foreach (var line in Lines(text))
        {
            // Empty lines become <br> so they keep their height. & is escaped first so the
            // entities added for < and > are not escaped again.
            fragment.Append("<div dir=\"rtl\">")
                .Append(line.Length == 0 ? "<br>" : line.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;"))
                .Append("</div>");
        }
        return fragment.ToString();
    }

    public static string ClipboardHtml(string fragment)
    {
        // D10 pads every offset to ten digits, so the header has the same length whatever the
        // numbers are; that lets it be measured with zeros first.
        const string HeaderFormat =
            "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
        var utf8 = Encoding.UTF8;
        var headerBytes = utf8.GetByteCount(string.Format(System.Globalization.CultureInfo.InvariantCulture,
            HeaderFormat, 0, 0, 0, 0));
        // Offsets are UTF-8 byte counts from the start of the whole string. Despite its name,
        // startHtml is where the fragment begins, just after the StartFragment marker, while the
        // StartHTML field receives headerBytes.
        var startHtml = headerBytes
            + utf8.GetByteCount("<html><head><meta charset=\"utf-8\"></head><body>\r\n<!--StartFragment-->");
        var endFragment = startHtml + utf8.GetByteCount(fragment);
        var endHtml = endFragment + utf8.GetByteCount("<!--EndFragment-->\r\n</body></html>");
        return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                HeaderFormat, headerBytes, endHtml, startHtml, endFragment)
            + "<html><head><meta charset=\"utf-8\"></head><body>\r\n<!--StartFragment-->"
            + fragment + "<!--EndFragment-->\r\n</body></html>";
    }

    /// <summary>
    /// IndexOf is case-sensitive, so "Arial" and "arial" get separate table entries.
    /// </summary>
    private static int FontIndex(string? name, List<string> fonts)
    {
        if (string.IsNullOrWhiteSpace(name)) return -1;
        var existing = fonts.IndexOf(name);
        if (existing >= 0) return existing;
        fonts.Add(name);
        return fonts.Count - 1;
    }
}
