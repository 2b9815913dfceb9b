/*
 * Converts RTF bytes into flow text in a single pass over the characters. A brace saves the
 * current State on a stack and carries on with a copy, so any formatting or skip flag set inside a
 * group is undone when the group closes. Literal characters and \'hh escapes collect as raw bytes
 * in pendingBytes. Flush decodes them through the current font's code page before any brace or
 * control word can change that font. Emit appends decoded text with the current style and size,
 * and the first text of a block decides whether it is a paragraph, a heading or a table cell.
 */
namespace LorvoLix.Core.DocumentViewer;

using System.Globalization;
using System.Text;

/// <summary>
/// Layout-preserving RTF reader. Walks the control words, groups and hex
/// escapes, decodes bytes through the code page of the font's declared charset,
/// and records paragraph alignment, bold/italic/underline, type size, table
/// cells and outline levels.
/// </summary>
public static class RtfFlowReader
{
    // Destinations whose text is not running prose.
    static readonly HashSet<string> Skipped = new(StringComparer.Ordinal)
    {
        "colortbl", "stylesheet", "info", "pict", "object", "header", "headerl",
        "headerr", "headerf", "footer", "footerl", "footerr", "footerf", "footnote",
        "fldinst", "xmlnstbl", "listtable", "listoverridetable", "rsidtbl",
        "generator", "themedata", "colorschememapping", "datastore", "latentstyles",
        "pgdsctbl", "filetbl", "revtbl", "annotation", "atnid", "atnauthor",
        "bkmkstart", "bkmkend", "nonshppict", "shp", "comment", "keywords",
        "subject", "author", "operator", "title", "doccomm", "company",
        "mmathPr", "wgrffmtfilter", "passwordhash", "protusertbl",
    };

    public static FlowText Read(byte[] bytes)
    {
        // Latin-1 for the control words (always ASCII); raw bytes for \'hh.
        string text = Encoding.Latin1.GetString(bytes);
        // Leading whitespace is allowed before the header. Anything else throws FormatException,
        // which the loader reports as an unreadable file.
        if (!text.TrimStart().StartsWith("{\\rtf", StringComparison.Ordinal))
            throw new FormatException("not RTF");

        var b = new FlowTextBuilder();
        var stack = new Stack<State>();
        var state = new State();
        // Maps a font number to its \fcharset value. Entries are recorded only while inside the
        // font table.
        var charsets = new Dictionary<int, int>();
        // Code page 1252 and "no default font" apply until \ansicpg and \deff say otherwise.
        int defaultCodePage = 1252, defaultFont = -1;
        var pendingBytes = new List<byte>();
        int skipChars = 0, table = -1, row = 0, column = 0;
        // Lets StartBlock tell whether a cell continues the current table or opens a new one.
        bool lastWasTable = false;

        // The font is the group's \f if one is set, otherwise \deff. The code page comes from that
        // font's charset, then the document default, then Latin-1 if the encoding cannot be
        // obtained. For example, a font declared with \fcharset204 decodes its bytes through code
        // page 1251.
        void Flush()
        {
            if (pendingBytes.Count == 0) return;
            int font = state.Font >= 0 ? state.Font : defaultFont;
            int codePage = charsets.TryGetValue(font, out int charset)
                ? CodePageOf(charset) ?? defaultCodePage : defaultCodePage;
            string decoded = (CodePageEncoding(codePage) ?? Encoding.Latin1)
                .GetString(pendingBytes.ToArray());
            pendingBytes.Clear();
            Emit(decoded);
        }

        // Text inside skipped destinations or the font table is dropped. Style and size are taken
        // per call, so one block can hold several runs.
        void Emit(string text)
        {
            if (state.Skip || state.FontTable || text.Length == 0) return;
            // The block kind is fixed by the state at its first text, so \intbl, \outlinelevel or
            // alignment that arrive later in the paragraph have no effect on it.
            if (!b.HasText) StartBlock();
            b.Append(text, Style(state), state.Size);
        }

        void StartBlock()
        {
            if (state.InTable)
            {
                // A cell that does not follow another cell opens a new table and resets row and
                // column to zero.
                if (!lastWasTable) { table++; row = 0; column = 0; }
                lastWasTable = true;
                b.SetBlock(FlowBlockKind.TableCell, 0, state.Alignment,
                    new FlowCell(table, row, column));
            }
            else
            {
                lastWasTable = false;
                // Outline levels start at 0, so \outlinelevel0 becomes a level-1 heading.
                if (state.Outline >= 0)
                    b.SetBlock(FlowBlockKind.Heading, state.Outline + 1,
                        state.Alignment, null);
                else
                    b.SetBlock(FlowBlockKind.Paragraph, 0, state.Alignment, null);
            }
        }

        void EndParagraph()
        {
            if (state.Skip || state.FontTable) return;
            // An empty paragraph outside a table breaks the run of cells, so the next cell starts
            // a new table.
            if (!b.HasText && !state.InTable) lastWasTable = false;
            b.EndBlock();
        }

        int index = 0;
        // Set by \*, so the next control word is read as an optional destination.
        bool star = false;
        while (index < text.Length)
        {
            char ch = text[index];
            if (ch == '{')
            {
                // Pending bytes are decoded under the outer group's font before the new group can
                // change it.
                Flush();
                stack.Push(state);
                state = state.Copy();
                index++;
            }
            else if (ch == '}')
            {
                Flush();
                // An extra closing brace keeps the current state instead of failing.
                if (stack.Count > 0) state = stack.Pop();
                index++;
            }
            else if (ch is '\r' or '\n')
            {
                // Raw line breaks in RTF source are layout only, never text.
                index++;
            }
            else if (ch != '\\')
            {
                if (skipChars > 0) { skipChars--; index++; }
                else
                {
                    // Latin-1 maps each byte to one char of the same value, so this cast recovers
                    // the original byte.
                    if (!state.Skip && !state.FontTable) pendingBytes.Add((byte)ch);
                    index++;
                }
            }
            else
            {
                index++;
                if (index >= text.Length) break;
                char next = text[index];
                // A backslash followed by a non-letter is a control symbol: a hex escape or a
                // one-character command.
                if (!char.IsAsciiLetter(next))
                {
                    index++;
                    if (next == '\'')
                    {
                        // A \'hh escape counts as one fallback character, like a literal one. The
                        // index moves on by two even when the digits do not parse, so a malformed
                        // escape is simply dropped.
                        if (index + 2 <= text.Length
                            && byte.TryParse(text.AsSpan(index, 2),
                                NumberStyles.HexNumber, null, out byte value))
                        {
                            if (skipChars > 0) skipChars--;
                            else if (!state.Skip && !state.FontTable) pendingBytes.Add(value);
                        }
                        index += 2;
                    }
                    else
                    {
                        Flush();
                        switch (next)
                        {
                            case '*': star = true; break;
                            case '~': Emit("\u00A0"); break;
                            case '_': Emit("-"); break;
                            case '\\' or '{' or '}': Emit(next.ToString()); break;
                            // A backslash before a source line break ends the paragraph, like
                            // \par.
                            case '\n' or '\r': EndParagraph(); break;
                        }
                    }
                    continue;
                }
                // A control word is a run of ASCII letters, optionally followed by a signed
                // number.
                int start = index;
                while (index < text.Length && char.IsAsciiLetter(text[index])) index++;
                string word = text[start..index];
                int? parameter = null;
                int numberStart = index;
                // A lone '-' with no digits fails the parse, so the parameter stays null.
                if (index < text.Length && (text[index] == '-' || char.IsAsciiDigit(text[index])))
                {
                    index++;
                    while (index < text.Length && char.IsAsciiDigit(text[index])) index++;
                    if (int.TryParse(text.AsSpan(numberStart, index - numberStart),
                            out int value)) parameter = value;
                }
                // A single space after a control word is its delimiter and is not text.
                if (index < text.Length && text[index] == ' ') index++;

                // \binN skips N raw data bytes. A negative or missing count skips none.
                if (word == "bin") { index += Math.Max(0, parameter ?? 0); continue; }
                if (word != "u") Flush();

                if (star)
                {
                    star = false;
                    // \pn and \listtext are kept so list numbers and bullets show. Every other
                    // optional destination is hidden until its group closes.
                    if (word is not ("pn" or "listtext")) state.Skip = true;
                    continue;
                }
                if (Skipped.Contains(word)) { state.Skip = true; continue; }

                switch (word)
                {
                    // Inside the table, \f names the font being declared and \fcharset records its
                    // charset against that number.
                    case "fonttbl": state.FontTable = true; break;
                    case "f": state.Font = parameter ?? -1; break;
                    case "ansicpg":
                        defaultCodePage = parameter ?? 1252;
                        break;
                    case "deff": defaultFont = parameter ?? -1; break;
                    case "fcharset":
                        if (state.FontTable && state.Font >= 0)
                            charsets[state.Font] = parameter ?? 0;
                        break;
                    case "u":
                        Flush();
                        if (parameter is not int code) break;
                        Emit(((char)(code < 0 ? code + 65536 : code)).ToString());
                        skipChars = state.UnicodeSkip;
                        break;
                    case "uc": state.UnicodeSkip = Math.Max(0, parameter ?? 1); break;
                    case "par" or "pard" or "sect":
                        // \pard resets paragraph properties without ending the paragraph.
                        // Character formatting is left as it is.
                        if (word == "pard")
                        {
                            state.Alignment = FlowAlignment.Natural;
                            state.InTable = false;
                            state.Outline = -1;
                        }
                        else EndParagraph();
                        break;
                    // A cell ends the current block and moves to the next column; an empty cell that
                    // comes first still opens its table. A row moves down and returns to column 0.
                    case "cell" or "nestcell":
                        if (!lastWasTable) { table++; row = 0; column = 0; lastWasTable = true; }
                        b.EndBlock();
                        column++;
                        break;
                    case "row" or "nestrow":
                        b.EndBlock();
                        row++;
                        column = 0;
                        break;
                    case "intbl": state.InTable = true; break;
                    case "b": state.Bold = parameter != 0; break;
                    case "i": state.Italic = parameter != 0; break;
                    case "ul": state.Underline = parameter != 0; break;
                    case "ulnone": state.Underline = false; break;
                    case "plain":
                        state.Bold = state.Italic = state.Underline = false;
                        state.Size = null;
                        break;
                    case "fs":
                        // \fs is in half-points, so \fs24 gives 12.0. A zero, negative or missing
                        // value clears the size.
                        state.Size = parameter is > 0 ? parameter / 2.0 : null;
                        break;
                    case "qc": state.Alignment = FlowAlignment.Center; break;
                    case "qj": state.Alignment = FlowAlignment.Justify; break;
                    case "ql" or "qr" or "qd":
                        state.Alignment = FlowAlignment.Natural;
                        break;
                    case "outlinelevel":
                        // Only levels 0 to 5 make headings. Anything else marks a plain paragraph.
                        state.Outline = parameter is >= 0 and < 6 ? parameter.Value : -1;
                        break;
                    case "tab": Emit(" "); break;
                    // A line break is added only inside a block that already has text.
                    case "line": if (!state.Skip && b.HasText) b.LineBreak(); break;
                    case "emdash": Emit("—"); break;
                    case "endash": Emit("–"); break;
                    case "emspace" or "enspace" or "qmspace": Emit(" "); break;
                    case "bullet": Emit("•"); break;
                    case "lquote": Emit("‘"); break;
                    case "rquote": Emit("’"); break;
                    case "ldblquote": Emit("“"); break;
                    case "rdblquote": Emit("”"); break;
                }
            }
        }
        // Decodes any bytes left after the last group closes.
        Flush();
        return b.Build();
    }

    /// <summary>Copyable reader state; groups snapshot and restore it.</summary>
    sealed class State
    {
        public bool Bold, Italic, Underline, Skip, FontTable, InTable;
        public int Font = -1, UnicodeSkip = 1, Outline = -1;
        public double? Size;
        public FlowAlignment Alignment;

        /// <summary>
        /// Gives a separate object, so changes inside a nested group never reach the state saved on
        /// the stack.
        /// </summary>
        public State Copy() => (State)MemberwiseClone();
    }

    /// <summary>
    /// Bit flags: bold with underline gives Bold | Underline.
    /// </summary>
    static FlowStyle Style(State state)
        => (state.Bold ? FlowStyle.Bold : FlowStyle.None)
         | (state.Italic ? FlowStyle.Italic : FlowStyle.None)
         | (state.Underline ? FlowStyle.Underline : FlowStyle.None);

    /// <summary>
    /// The Windows ANSI code page a font's charset names, or null for a
    /// charset that names none (the document's default code page applies).
    /// </summary>
    static int? CodePageOf(int charset) => charset switch
    {
        0 => 1252,    // ANSI
        161 => 1253,  // Greek
        162 => 1254,  // Turkish
        177 => 1255,  // Hebrew
        178 => 1256,  // Arabic
        186 => 1257,  // Baltic
        204 => 1251,  // Russian
        238 => 1250,  // Central European
        _ => null,
    };

    /// <summary>
    /// Registering the code-pages provider makes the Windows ANSI pages available to
    /// Encoding.GetEncoding. A page that is unknown or unsupported returns null, and Flush then
    /// falls back to Latin-1.
    /// </summary>
    static Encoding? CodePageEncoding(int codePage)
    {
        try
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(codePage);
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
