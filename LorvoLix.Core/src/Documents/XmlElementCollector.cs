/*
 * Reads an XML string into a flat list of elements with lower-cased, namespace-stripped names and
 * attributes, and into accumulated text for a chosen set of element names. Parse drives a single
 * forward-only reader. A stack of open captured names sends each text node to the innermost
 * captured element still open, and results build up in the collector's two private collections.
 */
using System.Xml;

namespace LorvoLix.Core.Documents;

/// <summary>
/// One XML element: its local (namespace-stripped) name and attribute values by local
/// name. DOCX and ODT differ in namespaces and attribute conventions, so each format's
/// extractor works from this uniform shape rather than a namespace-qualified walker.
/// </summary>
public sealed record CollectedElement(string Name, IReadOnlyDictionary<string, string> Attributes)
{
    public string? Attribute(string name) => Attributes.TryGetValue(name, out var value) ? value : null;
}

/// <summary>
/// Namespace-blind, DTD-ignoring XML reading. Text is captured per lower-cased local
/// element name, because real office documents are not consistent about
/// producer-chosen prefixes. Reading stays bounded and keeps partial results on
/// malformed input.
/// </summary>
public sealed class XmlElementCollector
{
    private readonly List<CollectedElement> _elements = [];
    /// <summary>
    /// Keyed by lower-cased local name, and compared ordinally, so Text only finds lower-case
    /// names. Text from every element sharing a name is appended with no separator, so two t
    /// elements holding "Hello" and "World" give "HelloWorld".
    /// </summary>
    private readonly Dictionary<string, string> _text = new(StringComparer.Ordinal);

    /// <summary>Every element in document order.</summary>
    public IReadOnlyList<CollectedElement> Elements => _elements;

    /// <summary>Concatenated, non-blank text of every element carrying the local name —
    /// <c>text:h</c> reads as <c>h</c>, <c>w:t</c> as <c>t</c>.</summary>
    public string? Text(string localName) =>
        _text.TryGetValue(localName, out var value) ? DocumentText.NonBlank(value) : null;

    /// <summary>
    /// Parses with a DTD-ignoring reader (XmlResolver null, DtdProcessing Ignore). A
    /// malformed part stops parsing at the fault and keeps whatever preceded it; the
    /// collector never recovers by forward-seeking and never drops the partial result.
    /// </summary>
    /// <param name="captureTextOf">Local names whose text is captured; text inside nested
    /// captured elements goes to the innermost one.</param>
    public static XmlElementCollector Parse(string xml, params string[] captureTextOf)
    {
        var collector = new XmlElementCollector();
        // Null or empty input returns an empty collector without creating a reader.
        if (string.IsNullOrEmpty(xml)) return collector;
        // Names are compared ordinally against lower-cased local names, so only lower-case entries
        // in captureTextOf can ever match.
        var capture = new HashSet<string>(captureTextOf, StringComparer.Ordinal);
        var contexts = new Stack<string>();
        try
        {
            using var reader = XmlReader.Create(new StringReader(xml), ReaderSettings());
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        var name = LocalName(reader.Name);
                        var attributes = new Dictionary<string, string>(StringComparer.Ordinal);
                        if (reader.HasAttributes)
                        {
                            while (reader.MoveToNextAttribute())
                                attributes[LocalName(reader.Name)] = reader.Value;
                            // Moves back from the last attribute to the element node, so the
                            // IsEmptyElement check below applies to the element itself.
                            reader.MoveToElement();
                        }
                        collector._elements.Add(new CollectedElement(name, attributes));
                        // An empty element such as a self-closing t is not pushed, because no
                        // EndElement arrives to pop it, and it adds no text entry.
                        if (capture.Contains(name) && !reader.IsEmptyElement)
                        {
                            contexts.Push(name);
                            // TryAdd registers a name on its first open, so a captured element
                            // with no text still has an entry, which Text then filters through
                            // NonBlank.
                            collector._text.TryAdd(name, string.Empty);
                        }
                        break;
                    case XmlNodeType.EndElement:
                        var closed = LocalName(reader.Name);
                        // Pops only when the closing name matches the top of the stack. For
                        // example, in p containing t("a") followed by "b", with both captured, "a"
                        // goes to t and "b" goes to p.
                        if (contexts.Count > 0 && contexts.Peek() == closed) contexts.Pop();
                        break;
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                    case XmlNodeType.SignificantWhitespace:
                        if (contexts.Count > 0)
                        {
                            var current = contexts.Peek();
                            // Text from every open and close of the same name keeps appending to
                            // one entry.
                            collector._text[current] = collector._text.GetValueOrDefault(current, string.Empty) + reader.Value;
                        }
                        break;
                }
            }
        }
        catch (XmlException)
        {
            // A malformed part keeps whatever elements preceded the fault.
        }
        // After malformed XML, the elements and text gathered before the fault remain in place,
        // and nothing is rolled back.
        return collector;
    }

    /// <summary>The shared hardening posture: DTD ignored (no entity expansion), no
    /// resolver (no network), close-input so an abandoned reader never leaks the part
    /// stream.</summary>
    internal static XmlReaderSettings ReaderSettings() => new()
    {
        DtdProcessing = DtdProcessing.Ignore,
        XmlResolver = null,
        IgnoreComments = true,
        IgnoreProcessingInstructions = true,
        IgnoreWhitespace = false,
        CloseInput = true,
    };

    /// <summary>
    /// Keeps what follows the last colon and lower-cases it invariantly: "w:T" becomes "t" and
    /// "Body" becomes "body". The same rule applies to attributes, so "xmlns:w" becomes "w", and
    /// attributes sharing a local name overwrite each other, with the last one winning.
    /// </summary>
    internal static string LocalName(string qualified)
    {
        var colon = qualified.LastIndexOf(':');
        var local = colon < 0 ? qualified : qualified[(colon + 1)..];
        return local.ToLowerInvariant();
    }
}
