/*
 * Holds the geometry of each PDF page: its text in reading order, a flat array of four floats per
 * character for that character's box, and its text lines. Callers address characters by their
 * index in the text. LineBoxes merges a range of character boxes into one rectangle per visual
 * line for highlighting, and CharacterAt finds the character under a point.
 */
using LorvoLix.Core.Models;

namespace LorvoLix.Core.DocumentViewer;

/// <summary>
/// Geometry of a laid-out (or rasterised) PDF page, so the document renderers can
/// reason about glyph positions, per-sentence boxes and locating text by position
/// in one single place.
/// </summary>
public sealed class PdfLayout(string sourcePath, IReadOnlyList<PdfLayoutPage> pages, bool isImage = false)
{
    public string SourcePath { get; } = sourcePath;
    public IReadOnlyList<PdfLayoutPage> Pages { get; } = pages;
    public bool IsImage { get; } = isImage;
}

public sealed class PdfLayoutPage(double width, double height, string text, float[] boxes, IReadOnlyList<PdfTextLine> lines)
{
    /// <summary>
    /// Character i occupies entries 4i to 4i+3, read as x, y, width and height.
    /// </summary>
    private readonly float[] _boxes = boxes;

    public static PdfLayoutPage Blank(double width, double height)
    {
        return new PdfLayoutPage(width, height, string.Empty, [], []);
    }

    public double Width { get; } = width;
    public double Height { get; } = height;

    /// <summary>The page text in reading order.</summary>
    public string Text { get; } = text;

    public IReadOnlyList<PdfTextLine> Lines { get; } = lines;

    public RectD BoxOf(int index)
    {
        // An index beyond the array gives Zero. For example, 10 characters need 40 floats, and
        // index 10 would need entry 43.
        if (index < 0 || index * 4 + 3 >= _boxes.Length)
        {
            return RectD.Zero;
        }

        return new RectD(_boxes[index * 4], _boxes[index * 4 + 1], _boxes[index * 4 + 2], _boxes[index * 4 + 3]);
    }

    /// <summary>
    /// The end is exclusive, and the range is clipped to the text. Each non-empty box joins the
    /// first rectangle whose vertical centre lies within half the taller height. With height 10,
    /// centres 5 and 8 merge, while 5 and 17 start a new line.
    /// </summary>
    public IReadOnlyList<RectD> LineBoxes(int start, int end)
    {
        List<RectD> result = [];
        for (var i = Math.Max(0, start); i < Math.Min(end, Text.Length); i++)
        {
            var box = BoxOf(i);
            if (box.IsEmpty)
            {
                continue;
            }

            var merged = result.FindIndex(l => Math.Abs(l.MidY - box.MidY) < Math.Max(l.Height, box.Height) * 0.5);
            if (merged < 0)
            {
                result.Add(box);
            }
            else
            {
                result[merged] = Union(result[merged], box);
            }
        }

        return result;
    }

    /// <summary>
    /// Only boxes whose vertical extent, widened by 1 on each side, contains the point are
    /// considered. The horizontal gap is 0 inside a box, ties keep the earlier character, and
    /// anything farther than 3 units away returns -1.
    /// </summary>
    public int CharacterAt(PointD point)
    {
        var best = -1;
        var bestDistance = double.MaxValue;
        for (var i = 0; i < Text.Length; i++)
        {
            var box = BoxOf(i);
            if (box.IsEmpty || point.Y < box.Y - 1 || point.Y > box.Bottom + 1)
            {
                continue;
            }

            var distance = point.X < box.X ? box.X - point.X : point.X > box.Right ? point.X - box.Right : 0;
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = i;
            }
        }

        return bestDistance <= 3 ? best : -1;
    }

    public static RectD Union(RectD a, RectD b)
    {
        var x = Math.Min(a.X, b.X);
        var y = Math.Min(a.Y, b.Y);
        return new RectD(x, y, Math.Max(a.Right, b.Right) - x, Math.Max(a.Bottom, b.Bottom) - y);
    }
}
