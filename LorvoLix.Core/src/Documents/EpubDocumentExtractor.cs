/*
 * Reads an EPUB for import and knows the package's signposts. RootFilePath finds the package
 * document in META-INF/container.xml, ParseOpf reads its title and turns the spine's item
 * references into manifest hrefs in reading order, and Resolve turns such an href into the part
 * name inside the archive. Extract loads the book the way the viewer does and keeps its chapters.
 */
using LorvoLix.Core.DocumentViewer;

namespace LorvoLix.Core.Documents;

/// <summary>What a package document says: the book's title and its reading order.</summary>
public sealed record EpubPackage(string? Title, IReadOnlyList<string> ReadingOrderHrefs);

/// <summary>
/// Turns an EPUB into the text the listener hears, one section list with a chapter start per
/// reading-order file, through <see cref="BookLoader"/>.
/// </summary>
public sealed class EpubDocumentExtractor : IDocumentTextExtractor
{
    public ImportedDocument Extract(string path) => BookLoader.Load(path).Imported;

    /// <summary>The package document's path from container.xml: the first rootfile's full-path, or null.</summary>
    public static string? RootFilePath(string? containerXml)
    {
        if (string.IsNullOrEmpty(containerXml)) return null;
        var rootFile = XmlElementCollector.Parse(containerXml).Elements
            .FirstOrDefault(e => e.Name == "rootfile" && DocumentText.NonBlank(e.Attribute("full-path")) is not null);
        return DocumentText.NonBlank(rootFile?.Attribute("full-path"));
    }

    /// <summary>
    /// The title (dc:title) and the spine's hrefs in order; an itemref naming no manifest item is
    /// skipped.
    /// </summary>
    public static EpubPackage ParseOpf(string opfXml)
    {
        var package = XmlElementCollector.Parse(opfXml, "title");
        var manifest = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var item in package.Elements.Where(e => e.Name == "item"))
            if (item.Attribute("id") is { } id && item.Attribute("href") is { Length: > 0 } href)
                manifest.TryAdd(id, href);
        var order = package.Elements
            .Where(e => e.Name == "itemref")
            .Select(e => e.Attribute("idref") is { } idref && manifest.TryGetValue(idref, out var href) ? href : null)
            .OfType<string>()
            .ToList();
        return new EpubPackage(package.Text("title"), order);
    }

    /// <summary>
    /// The archive part an href names, relative to the package's folder: the fragment is dropped,
    /// escapes are decoded and "." and ".." segments are folded, so "../Text/ch%201.xhtml#p3"
    /// from "OEBPS/Content" gives "OEBPS/Text/ch 1.xhtml".
    /// </summary>
    public static string Resolve(string href, string directory)
    {
        var hash = href.IndexOf('#');
        var relative = Uri.UnescapeDataString(hash < 0 ? href : href[..hash]);
        var combined = relative.StartsWith('/') || directory.Length == 0 ? relative : directory + "/" + relative;
        var parts = new List<string>();
        foreach (var segment in combined.Split('/', '\\'))
        {
            if (segment is "" or ".") continue;
            if (segment == "..")
            {
                if (parts.Count > 0) parts.RemoveAt(parts.Count - 1);
                continue;
            }
            parts.Add(segment);
        }
        return string.Join('/', parts);
    }
}
