/*
 * Holds decoded frames as chunks, each tagged with its absolute start. End grows with every
 * append, Copy reads any absolute range through a binary search, and DropBefore frees whole chunks
 * from the front. Clear restarts numbering at 0.
 */
namespace LorvoLix.Core.Audio.Streaming;

/// <summary>
/// Decoded audio still ahead of the speaker, addressed by absolute frame index
/// so that everything else can reason in real time rather than in buffers.
/// </summary>
public sealed class PcmQueue
{
    readonly List<(long Start, float[] Samples)> _chunks = [];

    /// <summary>Absolute index of the first frame that may still be asked for.</summary>
    public long Start => _chunks.Count > 0 ? _chunks[0].Start : End;

    /// <summary>Absolute index one past the last received frame.</summary>
    public long End { get; private set; }

    public void Append(float[] samples)
    {
        if (samples.Length == 0)
            return;

        // The array is kept as given, not copied.
        _chunks.Add((End, samples));
        End += samples.Length;
    }

    /// <summary>
    /// Copies frames [<paramref name="from"/>, from + destination.Length) into
    /// <paramref name="destination"/>. Anything not yet received is left silent.
    /// </summary>
    public void Copy(long from, Span<float> destination)
    {
        destination.Clear();
        if (destination.IsEmpty || _chunks.Count == 0)
            return;

        long to = from + destination.Length;
        // With chunks at 0 (100 frames) and 100 (50 frames), Copy(120, 40 frames) copies
        // source[20..50) into destination[0..30), and the last 10 stay silent.
        int chunk = FindChunk(Math.Max(from, Start));
        for (; chunk < _chunks.Count; chunk++)
        {
            var (start, source) = _chunks[chunk];
            if (start >= to)
                break;

            long from2 = Math.Max(start, from);
            long to2 = Math.Min(start + source.Length, to);
            if (to2 > from2)
                source.AsSpan((int)(from2 - start), (int)(to2 - from2)).CopyTo(destination[(int)(from2 - from)..]);
        }
    }

    public void DropBefore(long frame)
    {
        int dropped = 0;
        // Only whole chunks are dropped, so a chunk that straddles the frame stays and Start may
        // lie below it.
        while (dropped < _chunks.Count && _chunks[dropped].Start + _chunks[dropped].Samples.Length <= frame)
            dropped++;

        if (dropped > 0)
            _chunks.RemoveRange(0, dropped);
    }

    public void Clear()
    {
        _chunks.Clear();
        End = 0;
    }

    int FindChunk(long frame)
    {
        int low = 0;
        int high = _chunks.Count - 1;
        while (low < high)
        {
            // Rounding mid up lets low = mid make progress. The search ends on the last chunk
            // starting at or before the frame, or on 0 if none does.
            int mid = (low + high + 1) / 2;
            if (_chunks[mid].Start <= frame)
                low = mid;
            else
                high = mid - 1;
        }
        return Math.Max(0, low);
    }
}
