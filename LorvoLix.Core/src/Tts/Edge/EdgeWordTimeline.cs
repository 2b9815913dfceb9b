/*
 * Builds timed source highlights for one piece from batches of Edge word boundaries. Each boundary
 * is found in the piece text from a forward-only cursor, mapped to a source range, and stored with
 * its offset. The lock guards the timings list, the cursor and the cached snapshot, so Add and
 * Snapshot may run on different threads.
 */
using LorvoLix.Core.Tts.Cloud;

namespace LorvoLix.Core.Tts.Edge;

/// <summary>
/// Reconciles Edge's boundary stream against its piece text: each boundary's text is matched exactly
/// (ordinal `IndexOf`) from a cursor that only moves forward, then mapped back to source coordinates.
/// </summary>
public sealed class EdgeWordTimeline
{
    private EdgeStreamPiece _piece;
    private readonly object _gate = new();
    private readonly List<WordTiming> _timings = [];
    private WordTiming[]? _snapshot;
    private int _cursor;

    public EdgeWordTimeline(EdgeStreamPiece piece) => _piece = piece;

    public void Add(IEnumerable<EdgeWordBoundary> boundaries)
    {
        lock (_gate)
        {
            foreach (var boundary in boundaries)
            {
                // Searching from the cursor makes repeated words match successive occurrences
                // rather than the first one.
                var hit = _piece.Text.IndexOf(boundary.Text, _cursor, StringComparison.Ordinal);
                // An unmatched boundary is dropped and leaves the cursor where it was.
                if (hit < 0) continue;
                _cursor = hit + boundary.Text.Length;
                // A boundary over whitespace only has no source range, but the cursor still moves
                // past it.
                if (_piece.SourceRangeOf(hit, boundary.Text.Length) is not { } range) continue;
                // `_snapshot` is read by `Snapshot` under this gate; every add drops the cached copy.
                _timings.Add(new WordTiming(range, boundary.OffsetSeconds));
                _snapshot = null;
            }
        }
    }

    public IReadOnlyList<WordTiming> Snapshot()
    {
        lock (_gate) return _snapshot ??= [.. _timings];
    }
}
