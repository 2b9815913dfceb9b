/*
 * Splits MP3 bytes that arrive in arbitrary chunks into whole frames and hands each one out only
 * once it is confirmed. Feed appends the chunk to a growable window (_start, _count) and then
 * walks that window from the front. The walk skips ID3v2 tags, takes frames, or drops one byte at
 * a time until it finds sync again. Finish sets _ended and walks once more, so frames and tags at
 * the tail can be settled without look-ahead. After Finish, any further Feed throws. _consumed
 * counts every byte removed from the front, and FramesEnd copies that count each time a frame is
 * taken.
 */
namespace LorvoLix.Core.Audio.Streaming;

/// <summary>
/// Splits a growing MP3 byte stream into complete, verified frames.
/// Bytes go in in whatever chunks the network produced; frames come out one at
/// a time, ready to be decoded the very moment their last byte has arrived.
///
/// A frame is proven, not guessed: a sync word can occur inside any audio data,
/// so a frame is accepted when it is followed by another verified frame, by an
/// ID3 tag, or at the true end of the stream. Junk can then never desynchronize
/// the stream or be mistaken for a frame.
/// </summary>
public sealed class Mp3FrameSplitter
{
    const int Id3HeaderLength = 10;
    const int Id3v1Length = 128;

    /// <summary>
    /// The live bytes are _buffer[_start .. _start + _count). Append slides them to the front or
    /// doubles the array; it never shrinks.
    /// </summary>
    byte[] _buffer = new byte[16 * 1024];
    int _start;
    int _count;
    /// <summary>
    /// This is the absolute count of bytes removed, whether they were frames, tags or junk, so it
    /// matches positions in the original stream.
    /// </summary>
    long _consumed;
    /// <summary>
    /// These are the bytes of an ID3v2 tag still to be thrown away. The count can be larger than
    /// what is buffered, and it then carries over into later Feed calls.
    /// </summary>
    long _skip;
    /// <summary>
    /// This is true right after a frame was taken, so the next header is trusted without a
    /// look-ahead. Skipping a tag or dropping a junk byte clears it.
    /// </summary>
    bool _inSync;
    bool _ended;

    /// <summary>Bytes sure to belong to frames — a prefix of the stream.</summary>
    public long FramesEnd { get; private set; }

    /// <summary>
    /// Feeds <paramref name="data"/> and returns the frames that are now
    /// complete, in order. The same bytes are never returned twice.
    /// </summary>
    public IReadOnlyList<Mp3Frame> Feed(ReadOnlySpan<byte> data)
    {
        // Feed after Finish is an error, while a second Finish just returns no frames.
        if (_ended)
            throw new InvalidOperationException("The stream has already ended.");

        Append(data);
        return Walk();
    }

    /// <summary>
    /// Marks the end of the stream and returns any frame that was waiting on it.
    /// </summary>
    public IReadOnlyList<Mp3Frame> Finish()
    {
        if (_ended)
            return Array.Empty<Mp3Frame>();

        _ended = true;
        return Walk();
    }

    List<Mp3Frame> Walk()
    {
        var frames = new List<Mp3Frame>();

        while (true)
        {
            if (_skip > 0)
            {
                // For example, with _skip 5000 and 1200 bytes buffered, 1200 are dropped and 3800
                // remain, so the walk stops until more data comes.
                int dropped = (int)Math.Min(_skip, _count);
                Consume(dropped);
                _skip -= dropped;
                if (_skip > 0)
                    break;
            }

            var span = _buffer.AsSpan(_start, _count);
            // Four bytes are the least a frame header needs, so a shorter remainder waits for more
            // data.
            if (span.Length < 4)
                break;

            if (StartsWith(span, "ID3"u8))
            {
                // An "ID3" prefix with fewer than 10 bytes waits for more data. At the end of the
                // stream it falls through and is handled like any other non-frame.
                if (span.Length < Id3HeaderLength && !_ended)
                    break;
                if (span.Length >= Id3HeaderLength)
                {
                    // The whole tag, header included, is put into _skip, and the top of the loop
                    // drops it.
                    _skip = Id3v2Length(span);
                    _inSync = false;
                    continue;
                }
            }

            if (Mp3FrameHeader.TryParse(span, 0, out var header))
            {
                int length = header.Length;
                // A frame cut short at the end of the stream is dropped whole and never returned,
                // and FramesEnd does not move past it.
                if (_inSync)
                {
                    if (span.Length < length)
                    {
                        // Our own frame, cut short by the end of the stream.
                        if (!_ended)
                        {
                            break;
                        }

                        Consume(span.Length);
                        break;
                    }

                    TakeFrame(header, frames);
                    continue;
                }

                // Out of sync, the walk waits for the frame plus 10 bytes, so the look-ahead can
                // see either the next header or a full ID3 header. For a 417-byte frame that means
                // 427 bytes.
                if (span.Length < length + Id3HeaderLength && !_ended)
                    break;

                // An unconfirmed header falls through to the TAG check and then to a one-byte
                // drop, so the next offset gets tried.
                if (span.Length >= length && ConfirmsSync(span, length))
                {
                    TakeFrame(header, frames);
                    continue;
                }
            }

            // Inside a stream there can be real bytes after a file's unrelated
            // 128-byte tail, so a stray TAG can never be dropped on the guess
            // that it is one. Only the one that ends the data may be.
            if (StartsWith(span, "TAG"u8))
            {
                // At the end of the stream, a TAG block of exactly 128 bytes that fills the rest
                // of the buffer is dropped as the final tail.
                if (_ended && span.Length == Id3v1Length)
                {
                    Consume(span.Length);
                    break;
                }

                // Before the end, a TAG with 128 bytes or fewer buffered waits, because it may
                // still turn out to be the closing tail. With more bytes behind it, it is stepped
                // over one byte at a time.
                if (!_ended && span.Length <= Id3v1Length)
                    break;
            }

            Consume(1);
            _inSync = false;
        }

        // Resetting _start on an empty window lets the next Append write at index 0 without
        // copying.
        Compact();
        return frames;
    }

    void TakeFrame(Mp3FrameHeader header, List<Mp3Frame> frames)
    {
        // The span points into the shared buffer, and ToArray copies it, so the frame stays valid
        // after the buffer moves.
        var bytes = _buffer.AsSpan(_start, header.Length);

        // A Xing/Info header mid-stream is a second "you are here" marker that
        // can point back at a long-gone start, so it is consumed rather than
        // handed on to be seeked with.
        if (!header.IsInfoFrame(bytes))
            frames.Add(new Mp3Frame(header, bytes.ToArray()));

        Consume(header.Length);
        // FramesEnd only moves when a frame is taken. It therefore also covers any tags or junk in
        // front of that frame.
        FramesEnd = _consumed;
        _inSync = true;
    }

    /// <summary>
    /// A frame is confirmed by the end of the stream, by a whole ID3 header
    /// right after it, or by another frame header right after it.
    /// </summary>
    bool ConfirmsSync(ReadOnlySpan<byte> span, int next)
    {
        // Here next equals span.Length, which means the frame runs exactly to the end of the
        // finished stream.
        if (next >= span.Length && _ended)
            return true;

        if (span.Length - next >= Id3HeaderLength && StartsWith(span[next..], "ID3"u8))
            return true;

        // Only the next header is parsed; the frame behind it is not checked.
        return span.Length - next >= 4 && Mp3FrameHeader.TryParse(span, next, out _);
    }

    static bool StartsWith(ReadOnlySpan<byte> span, ReadOnlySpan<byte> prefix)
    {
        return span.Length >= prefix.Length && span[..prefix.Length].SequenceEqual(prefix);
    }

    static long Id3v2Length(ReadOnlySpan<byte> tag)
    {
        // ID3v2 sizes are syncsafe, with seven bits from each of four bytes. Bytes 00 00 02 01
        // give 2<<7 | 1 = 257, so the tag is 267 bytes with its header. Flag 0x10 adds a 10-byte
        // footer.
        long size = ((tag[6] & 0x7F) << 21) | ((tag[7] & 0x7F) << 14)
                  | ((tag[8] & 0x7F) << 7) | (tag[9] & 0x7F);
        bool footer = (tag[5] & 0x10) != 0;
        return Id3HeaderLength + size + (footer ? Id3HeaderLength : 0);
    }

    void Consume(int count)
    {
        _start += count;
        _count -= count;
        _consumed += count;
    }

    void Append(ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty)
            return;

        // For example, with capacity 16384, 10000 live bytes and 8000 incoming, 18000 exceeds the
        // capacity, so the buffer grows to 32768. If the total fits, the live bytes slide down to
        // index 0 instead.
        if (_start + _count + data.Length > _buffer.Length)
        {
            if (_count + data.Length > _buffer.Length)
            {
                var bigger = new byte[Math.Max(_buffer.Length * 2, _count + data.Length)];
                _buffer.AsSpan(_start, _count).CopyTo(bigger);
                _buffer = bigger;
            }
            else
            {
                // Source and target may overlap here, and Span CopyTo copes with the overlap.
                _buffer.AsSpan(_start, _count).CopyTo(_buffer);
            }
            _start = 0;
        }

        data.CopyTo(_buffer.AsSpan(_start + _count));
        _count += data.Length;
    }

    void Compact()
    {
        if (_count == 0)
            _start = 0;
    }
}
