/*
 * Describes where a PDF's glyphs, page sizes, title and bookmarks come from. A source may load the
 * whole document at once, or hand pages out one by one through a callback.
 */
namespace LorvoLix.Core.DocumentViewer;

public sealed record PdfGlyphPages(string Title, IReadOnlyList<(double Width, double Height, IReadOnlyList<PdfGlyph> Glyphs)> Pages, IReadOnlyList<(string Title, int Level, int Page)> Bookmarks);

/// <summary>
/// Source of a PDF's glyphs, page by page, together with its title and bookmarks.
/// </summary>
public interface IPdfGlyphSource
{
    PdfGlyphPages Read(string path);

    /// <summary>
    /// Streams pages one at a time, calling <paramref name="page"/> for each in order,
    /// and returns the title and bookmarks.
    /// </summary>
    (string Title, IReadOnlyList<(string Title, int Level, int Page)> Bookmarks) ReadPages(string path, Action<int, int, (double Width, double Height, IReadOnlyList<PdfGlyph> Glyphs)> page, CancellationToken ct)
    {
        // The default implementation reads the whole document before the first callback, so
        // cancellation is checked only between pages, not during Read.
        var pages = Read(path);
        for (var i = 0; i < pages.Pages.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            page(i, pages.Pages.Count, pages.Pages[i]);
        }

        return (pages.Title, pages.Bookmarks);
    }
}
