/*
 * Reads one PdfPig page into the size it is shown at and its glyphs placed on it. The crop box
 * gives the unrotated frame, the page's rotation turns it, and every letter is read through the
 * cached letter reader and moved into top-left page space by Place. A letter's box stands on its
 * baseline, so raised marks (an apostrophe, a quotation mark, a geresh) share their line's bottom.
 * A letter drawn with no glyph box (a space, some Type 3 fonts) is boxed from its baseline and
 * point size instead.
 */
using LorvoLix.Core.Models;

namespace LorvoLix.Core.DocumentViewer;

public sealed partial class PdfLayoutReader {
    /// <summary>Page <paramref name="number"/> (one-based) of an open PdfPig document: its
    /// shown width and height, which swap on a quarter turn, and its glyphs in content order.</summary>
    private static (double Width, double Height, IReadOnlyList<PdfGlyph> Glyphs) Page(dynamic document, int number) {
        dynamic page = document.GetPage(number);
        dynamic crop = page.CropBox.Bounds;
        double cropX = (double)crop.Left, cropY = (double)crop.Bottom;
        double width = (double)crop.Width, height = (double)crop.Height;
        // PDF allows any multiple of 90, negative ones included; Place knows 0, 90, 180 and 270.
        int rotation = (((int)page.Rotation.Value % 360) + 360) % 360;
        var glyphs = new List<PdfGlyph>();
        foreach (object letter in page.Letters) {
            var data = Letter(letter);
            var (left, bottom, right, top) = (data.Left, Math.Min(data.StartY, data.EndY), data.Right, data.Top);
            if (right - left <= 0 || top - bottom <= 0) {
                left = Math.Min(data.StartX, data.EndX);
                right = Math.Max(data.StartX, data.EndX);
                top = bottom + data.Size;
            }
            glyphs.Add(new PdfGlyph(data.Value ?? string.Empty,
                Place(left, bottom, right, top, cropX, cropY, width, height, rotation), data.Size));
        }
        return rotation is 90 or 270 ? (height, width, glyphs) : (width, height, glyphs);
    }
}
