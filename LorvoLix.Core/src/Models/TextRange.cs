/*
 * A start-and-length span over text, with overlap measurement.
 */
namespace LorvoLix.Core.Models;

public readonly record struct TextRange(int Location, int Length)
{
    public int End => Location + Length;

    public bool IsEmpty => Length <= 0;

    public int IntersectionLength(TextRange other)
    {
        var start = Math.Max(Location, other.Location);
        var end = Math.Min(End, other.End);
        // Clamped at zero: [0,5] and [7,2] give 0, not -2, and touching ranges such as [0,5] and
        // [5,3] also give 0, so Intersects treats them as disjoint.
        return Math.Max(0, end - start);
    }

    public bool Intersects(TextRange other)
        => IntersectionLength(other) > 0;

    public override string ToString() => $"[{Location},{Length}]";
}
