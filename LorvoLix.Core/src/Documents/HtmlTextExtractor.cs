/*
 * Strips HTML markup to plain text. PlainText scans the markup once, then decodes entities and
 * hands the result to DocumentChunker.Normalize.
 */
using System.Linq;

namespace LorvoLix.Core.Documents {
    /// <summary>
    /// Single forward scan with no tree: text characters are copied, tags vanish, and block-level
    /// tags leave a line break, so "&lt;p&gt;a&lt;/p&gt;&lt;p&gt;b&lt;/p&gt;" yields "\na\n\nb\n"
    /// before normalization.
    /// </summary>
    public static class HtmlTextExtractor {
        public static string PlainText(string html) {
            if (string.IsNullOrEmpty(html)) {
                return string.Empty;
            }
            System.Text.StringBuilder builder = new(html.Length);
            int position = 0;
            int length = html.Length;
            while (position < length) {
                if (html[position] != '<') {
                    builder.Append(html[position]);
                    position++;
                    continue;
                }
                // An unterminated comment swallows the rest of the input.
                if (Matches(html, position, "<!--")) {
                    position = IndexAfter(html, position + 4, "-->") ?? length;
                    continue;
                }
                // CDATA contents are copied verbatim, markers removed; without a closing "]]>"
                // everything after the opener is kept as text.
                if (Matches(html, position, "<![CDATA[")) {
                    int from = position + 9;
                    int end = html.IndexOf("]]>", from, System.StringComparison.Ordinal);
                    if (end < 0) {
                        builder.Append(html, from, length - from);
                        position = length;
                    }
                    else {
                        builder.Append(html, from, end - from);
                        position = end + 3;
                    }
                    continue;
                }
                // A '<' not followed by a letter, '/', '!' or '?' is literal text, so "a < b" and
                // "<3" survive.
                if (!LooksLikeTag(html, position)) {
                    builder.Append('<');
                    position++;
                    continue;
                }
                int close = TagEnd(html, position);
                // With no closing '>' the '<' is treated as text and the scan resumes on the next
                // character, so the tag's inner text is kept.
                if (close < 0) {
                    builder.Append('<');
                    position++;
                    continue;
                }
                (string name, bool closing, bool selfClosing) = ParseTag(html.Substring(position + 1, close - position - 1));
                if (name != null) {
                    // Only an opening raw-text tag skips ahead past its matching close; a stray
                    // "</script>" or a self-closing "<script/>" is simply dropped.
                    if (SkippedElements.Contains(name) && !closing && !selfClosing) {
                        position = FindRawTextClose(html, close + 1, name) ?? length;
                        continue;
                    }
                    // Opening, closing and self-closing forms all add a break, so a paragraph
                    // contributes one before and one after its text.
                    if (BlockElements.Contains(name)) {
                        builder.Append('\n');
                    }
                }
                position = close + 1;
            }
            // Decoding runs after stripping, so "&lt;b&gt;" becomes the literal text "<b>" instead
            // of being removed as a tag.
            return DocumentChunker.Normalize(Decode(builder.ToString()));
        }
        internal static string Decode(string text) {
            // Fast path: with no '&' and no soft hyphen there is nothing to decode or remove.
            if (!text.Contains('&') && !text.Contains('\u00AD')) {
                return text;
            }
            // Soft hyphens are removed after decoding so that ones written as entities are removed
            // too.
            return System.Net.WebUtility.HtmlDecode(text).Replace("\u00AD", string.Empty);
        }
        /// <summary>
        /// The length check makes a marker cut off by the end of the input count as no match.
        /// </summary>
        private static bool Matches(string s, int at, string marker) => at + marker.Length <= s.Length && string.CompareOrdinal(s, at, marker, 0, marker.Length) == 0;
        /// <summary>
        /// Returns the index just past the marker, or null when it is absent; the start is clamped
        /// to the string length.
        /// </summary>
        private static int? IndexAfter(string s, int from, string marker) {
            int found = s.IndexOf(marker, System.Math.Min(from, s.Length), System.StringComparison.Ordinal);
            return found < 0 ? null : found + marker.Length;
        }
        private static bool LooksLikeTag(string s, int i) {
            if (i + 1 >= s.Length) {
                return false;
            }
            char after = s[i + 1];
            if (after is '!' or '?') {
                return true;
            }
            // For "</" a letter must follow the slash; "</ " or "</" at the end is not a tag.
            return after == '/' ? i + 2 < s.Length && IsNameStart(s[i + 2]) : IsNameStart(after);
        }
        private static bool IsNameStart(char c) => c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z');
        private static int TagEnd(string s, int i) {
            // A '>' inside a quoted attribute value does not end the tag.
            char quote = '\0';
            for (int p = i + 1; p < s.Length; p++) {
                char c = s[p];
                if (quote != '\0') {
                    if (c == quote) {
                        quote = '\0';
                    }
                    continue;
                }
                if (c is '"' or '\'') {
                    quote = c;
                }
                else if (c == '>') {
                    return p;
                }
            }
            return -1;
        }
        private static (string Name, bool Closing, bool SelfClosing) ParseTag(string tag) {
            // Declarations and processing instructions such as "<!DOCTYPE" or "<?xml" yield no
            // name and so add no break.
            if (tag.StartsWith('!') || tag.StartsWith('?')) {
                return (null, false, false);
            }
            // In "br/" the name scan stops at '/', giving "br" with selfClosing set.
            bool selfClosing = tag.EndsWith('/');
            bool closing = tag.StartsWith('/');
            string body = closing ? tag[1..] : tag;
            int i = 0;
            while (i < body.Length && body[i] is not ('\t' or '\n' or '\r' or ' ' or '/')) {
                i++;
            }
            string name = body[..i].ToLowerInvariant();
            // The name is lowercased and loses any prefix, so "<SVG:Title>" is treated as "title".
            int colon = name.LastIndexOf(':');
            if (colon >= 0) {
                name = name[(colon + 1)..];
            }
            return (name.Length == 0 ? null : name, closing, selfClosing);
        }
        private static int? FindRawTextClose(string s, int from, string name) {
            int found = s.IndexOf("</" + name, System.Math.Min(from, s.Length), System.StringComparison.OrdinalIgnoreCase);
            if (found < 0) {
                return null;
            }
            // A close tag with no '>' skips to the end of the input.
            int end = s.IndexOf('>', found);
            return end < 0 ? s.Length : end + 1;
        }
        // Elements whose close would otherwise glue the surrounding words together;
        // each contributes a line break so paragraph boundaries survive the strip.
        private static readonly System.Collections.Generic.HashSet<string> BlockElements =
            new(System.StringComparer.Ordinal) {
                "p", "div", "br", "hr", "li", "ul", "ol", "tr", "table", "section", "article",
                "header", "footer", "aside", "nav", "blockquote", "pre", "figure", "figcaption",
                "h1", "h2", "h3", "h4", "h5", "h6", "dt", "dd", "dl", "caption", "title",
            };
        // Raw-text elements: their contents are not text the reader would see.
        private static readonly System.Collections.Generic.HashSet<string> SkippedElements =
            new(System.StringComparer.Ordinal) { "script", "style", "head" };
    }
}
