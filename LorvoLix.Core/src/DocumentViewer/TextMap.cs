/*
 * Records how the speech string given to text-to-speech lines up with the displayed text of each
 * page. TextMapBuilder collects speech pieces with their page and display position and produces a
 * TextMap whose segments ascend in spoken offset; speech added with AppendSpokenOnly belongs to no
 * segment. TextMap then converts in both directions: DisplayRanges maps a spoken range to page
 * ranges, SpokenOffset maps a page position to speech, Covers tests a position, and Slice cuts out
 * a sub-map rebased to zero.
 */
using LorvoLix.Core.Models;

namespace LorvoLix.Core.DocumentViewer;

/// <summary>
/// One run of the text handed to TTS: where it starts there, how long it is,
/// which source page of the document it came from, and where in that page's
/// displayed text it sits, so the player can follow the speech across pages.
/// </summary>
public readonly record struct TextMapSegment(int SpokenStart, int Length, int Page, int DisplayStart)
{
    /// <summary>
    /// Both ranges share Length because a segment maps character for character, with no change in
    /// width between speech and display.
    /// </summary>
    public TextRange SpokenRange => new(SpokenStart, Length);
    public TextRange DisplayRange => new(DisplayStart, Length);
}

public sealed class TextMap : IEquatable<TextMap>
{
    public static TextMap Empty { get; } = new(Array.Empty<TextMapSegment>());
    public IReadOnlyList<TextMapSegment> Segments { get; }

    public TextMap(IReadOnlyList<TextMapSegment> segments) => Segments = segments;

    /// <summary>
    /// A voice that reports no timing maps 1:1: the speech is the page's
    /// displayed text from the given position on.
    /// </summary>
    public static TextMap Identity(int length, int page, int displayStart) =>
        length <= 0 ? Empty : new(new[] { new TextMapSegment(0, length, page, displayStart) });

    /// <summary>The displayed parts of a spoken range: one per segment it overlaps.</summary>
    public IReadOnlyList<(int Page, TextRange DisplayRange)> DisplayRanges(TextRange spoken)
    {
        if (spoken.Length <= 0)
            return Array.Empty<(int, TextRange)>();
        List<(int, TextRange)> parts = new();
        foreach (TextMapSegment segment in Segments)
        {
            int overlap = segment.SpokenRange.IntersectionLength(spoken);
            if (overlap <= 0)
            {
                // Segments are taken to ascend in SpokenStart, so the first one starting at or
                // past the range end stops the scan.
                if (segment.SpokenStart >= spoken.End)
                    break;
                continue;
            }
            // Example: a segment spoken 10 to 20 at display 100, with the spoken range 15 length
            // 10, gives overlap 5 and start 15, so display range 105 length 5.
            int start = Math.Max(segment.SpokenStart, spoken.Location);
            parts.Add((segment.Page, new TextRange(segment.DisplayStart + (start - segment.SpokenStart), overlap)));
        }
        return parts;
    }

    /// <summary>The speech offset of that displayed character, else of the next spoken run after it on the page.</summary>
    public int? SpokenOffset(int page, int displayIndex)
    {
        TextMapSegment? best = null;
        foreach (TextMapSegment segment in Segments)
        {
            if (segment.Page != page)
                continue;
            // An exact hit returns the spoken offset at the same distance into the segment.
            if (displayIndex >= segment.DisplayStart && displayIndex < segment.DisplayStart + segment.Length)
                return segment.SpokenStart + (displayIndex - segment.DisplayStart);
            // Otherwise the segment on that page with the smallest DisplayStart after the index is
            // kept; the result is null when nothing follows on the page, including when the page
            // has no segments.
            if (segment.DisplayStart > displayIndex && (best == null || segment.DisplayStart < best.Value.DisplayStart))
                best = segment;
        }
        return best?.SpokenStart;
    }

    /// <summary>Whether the displayed character is being spoken at all (false over spaces the speech omits).</summary>
    public bool Covers(int page, int displayIndex) =>
        Segments.Any(s => s.Page == page && displayIndex >= s.DisplayStart && displayIndex < s.DisplayStart + s.Length);

    /// <summary>The part of the speech over [start, start+length), segments clipped, rebased to 0.</summary>
    public TextMap Slice(int start, int length)
    {
        TextRange range = new(start, length);
        List<TextMapSegment> slice = new();
        foreach (TextMapSegment segment in Segments)
        {
            int overlap = segment.SpokenRange.IntersectionLength(range);
            if (overlap <= 0)
                continue;
            // Example: a segment spoken 10 to 20 at display 100 with Slice(15, 20) gives at 15, so
            // the new segment is spoken 0, length 5, display 105.
            int at = Math.Max(segment.SpokenStart, start);
            slice.Add(new TextMapSegment(at - start, overlap, segment.Page,
                segment.DisplayStart + (at - segment.SpokenStart)));
        }
        return new TextMap(slice);
    }

    public int? FirstPage => Segments.Count > 0 ? Segments[0].Page : null;

    /// <summary>
    /// Equality compares the segments in order; the hash uses only the count, which equal maps
    /// always share.
    /// </summary>
    public bool Equals(TextMap? other) =>
        other != null && Segments.SequenceEqual(other.Segments);
    public override bool Equals(object? obj) => Equals(obj as TextMap);
    public override int GetHashCode() => Segments.Count;
}

/// <summary>Accumulates speech and records where each run of it starts.</summary>
public sealed class TextMapBuilder
{
    readonly System.Text.StringBuilder _text = new();
    readonly List<TextMapSegment> _segments = new();

    public bool IsEmpty => _text.Length == 0;

    public bool EndsWith(char c) => _text.Length > 0 && _text[^1] == c;

    /// <summary>A run that continues the previous one on the same page, in both the
    /// speech and the display, merges with it, so the map stays small.</summary>
    public void Append(string piece, int page, int displayStart)
    {
        if (piece.Length == 0)
            return;
        int at = _text.Length;
        if (_segments.Count > 0)
        {
            TextMapSegment last = _segments[^1];
            // Merging needs the same page and both positions to continue exactly where the last
            // segment ends. "ab" at display 0 followed by "cd" at display 2 gives one segment of
            // length 4, while "cd" at display 3 starts a new one. After AppendSpokenOnly the
            // speech offset no longer meets the last segment's end, so the next piece always
            // starts a new segment.
            if (last.Page == page && last.SpokenStart + last.Length == at
                && last.DisplayStart + last.Length == displayStart)
            {
                _segments[^1] = last with { Length = last.Length + piece.Length };
                _text.Append(piece);
                return;
            }
        }
        _segments.Add(new TextMapSegment(at, piece.Length, page, displayStart));
        _text.Append(piece);
    }

    /// <summary>Speech for a word the display already shows a different way.</summary>
    public void AppendSpokenOnly(string piece) => _text.Append(piece);

    public string Text => _text.ToString();
    public int Length => _text.Length;
    /// <summary>
    /// ToArray copies the list, so later appends leave a map that was already taken unchanged.
    /// </summary>
    public TextMap Map => new(_segments.ToArray());
}
