/*
 * Walks MP3 bytes header by header. TryReadFrame turns a frame header into the frame's byte
 * length, duration and sample rate. The public methods jump over ID3v2 tags by their stated size
 * and step over unrecognised bytes one at a time. Seconds and SampleRate accept a first frame only
 * when ConfirmsSync finds a plausible successor after it. WithoutId3 uses the same walk only to
 * locate where tags begin and end.
 */
namespace LorvoLix.Core.Audio;

/// <summary>
/// Playtime of an MP3 stream, measured by summing its frames rather than estimated
/// from the byte length. Frames are recognised from their headers; a first frame is
/// accepted only when another frame (or the end of the stream) follows it.
/// <see cref="WithoutId3"/> removes ID3 tags so that several streams can be
/// concatenated into one. Frame lengths use the per-layer samples-per-frame figures,
/// so the duration matches what a decoder plays.
/// </summary>
public static class Mp3Duration
{
    public static double Seconds(ReadOnlySpan<byte> mp3)
    {
        var seconds = 0d;
        var at = 0;
        var synced = false;
        // Once a frame is confirmed, later frames are accepted without a look-ahead. This lasts
        // until an ID3 tag or an unparseable byte breaks the chain.
        while (at + 4 <= mp3.Length)
        {
            if (IsId3v2(mp3, at))
            {
                at += Id3v2Length(mp3, at);
                synced = false;
            }
            else if (TryReadFrame(mp3, at, out var length, out var frameSeconds) &&
                     (synced || ConfirmsSync(mp3, at + length)))
            {
                seconds += frameSeconds;
                at += length;
                synced = true;
            }
            else
            {
                // An ID3v1 tag at the very end carries no frames; everything else
                // that fails to parse is opaque bytes, skipped one at a time.
                if (mp3.Length - at == ID3v1Length &&
                    mp3[at] == 'T' && mp3[at + 1] == 'A' && mp3[at + 2] == 'G') break;
                at++;
                synced = false;
            }
        }
        return seconds;
    }

    /// <summary>Sample rate of the first valid frame (0 when the stream has none).</summary>
    public static int SampleRate(ReadOnlySpan<byte> mp3)
    {
        var at = 0;
        while (at + 4 <= mp3.Length)
        {
            if (IsId3v2(mp3, at))
            {
                at += Id3v2Length(mp3, at);
                continue;
            }

            // Unlike Seconds, this method needs a confirming successor for every candidate, so a
            // stray sync pattern ahead of the audio is not taken as the rate.
            if (TryReadFrame(mp3, at, out var length, out _, out var sampleRate) &&
                ConfirmsSync(mp3, at + length)) return sampleRate;
            at++;
        }
        return 0;
    }

    /// <summary>
    /// The stream without its ID3 tags: every ID3v2 container found while walking the
    /// frames is dropped, as is an ID3v1 tag at the very end; all other bytes are kept.
    /// </summary>
    public static byte[] WithoutId3(byte[] mp3)
    {
        // Input shorter than an ID3v2 header is returned as the same array, not a copy.
        if (mp3.Length < 10) return mp3;

        using var merged = new MemoryStream(mp3.Length);
        var copied = 0;
        var at = 0;
        while (at + ID3v2HeaderLength <= mp3.Length)
        {
            if (IsId3v2(mp3, at))
            {
                // Bytes from the last kept position up to the tag are written out. Then copied
                // moves past the tag, so only the tag's own bytes are left out.
                merged.Write(mp3, copied, at - copied);
                // The clamp stops a tag whose stated size runs past the end from pushing the index
                // beyond the buffer.
                at = Math.Min(mp3.Length, at + Id3v2Length(mp3, at));
                copied = at;
            }
            else if (TryReadFrame(mp3, at, out var length, out _))
            {
                at += length;
            }
            else
            {
                at++;
            }
        }

        var end = mp3.Length;
        // The trailing tag is trimmed only when it lies wholly in the part not yet written, so the
        // final write stays in range.
        if (end - ID3v1Length >= copied && mp3[end - ID3v1Length] == 'T' &&
            mp3[end - ID3v1Length + 1] == 'A' && mp3[end - ID3v1Length + 2] == 'G') end -= ID3v1Length;
        if (end > copied) merged.Write(mp3, copied, end - copied);
        return merged.ToArray();
    }

    /// <summary>
    /// A frame candidate is confirmed when its computed end is the end of the stream,
    /// an ID3v2 tag or another valid frame header; random bytes rarely produce a second
    /// consistent frame there.
    /// </summary>
    private static bool ConfirmsSync(ReadOnlySpan<byte> mp3, int next) =>
        next >= mp3.Length ||
        IsId3v2(mp3, next) ||
        (next + 4 <= mp3.Length && TryReadFrame(mp3, next, out _, out _));

    private static bool TryReadFrame(
        ReadOnlySpan<byte> mp3,
        int at,
        out int length,
        out double seconds) =>
        TryReadFrame(mp3, at, out length, out seconds, out _);

    private static bool TryReadFrame(
        ReadOnlySpan<byte> mp3,
        int at,
        out int length,
        out double seconds,
        out int sampleRate)
    {
        length = 0;
        seconds = 0;
        sampleRate = 0;
        if (at + 4 > mp3.Length) return false;

        var b1 = mp3[at + 1];
        var b2 = mp3[at + 2];
        // Frame sync: the first byte and the top three bits of the second byte must all be set.
        if (mp3[at] != 0xFF || (b1 & 0xE0) != 0xE0) return false;

        var version = (b1 >> 3) & 0b11;
        var layerBits = (b1 >> 1) & 0b11;
        var bitrateIndex = (b2 >> 4) & 0b1111;
        var sampleRateIndex = (b2 >> 2) & 0b11;
        var padding = (b2 >> 1) & 1;

        // These field values have no usable entry in the tables below, so the candidate is
        // rejected.
        if (version == 0b01 || layerBits == 0b00 || bitrateIndex is 0 or 0b1111 ||
            sampleRateIndex == 0b11) return false;

        var layer = 4 - layerBits;
        var mpeg1 = version == 0b11;
        var bitrateColumn = mpeg1 ? layer - 1 : layer == 1 ? 3 : 4;
        var bitsPerSecond = Bitrates[bitrateColumn][bitrateIndex] * 1000;
        sampleRate = SampleRates[version][sampleRateIndex];
        var samplesPerFrame = layer switch
        {
            1 => 384,
            2 => 1152,
            _ => mpeg1 ? 1152 : 576,
        };
        length = layer == 1
            ? (12 * bitsPerSecond / sampleRate + padding) * 4
            : samplesPerFrame / 8 * bitsPerSecond / sampleRate + padding;
        // A length below 4 is shorter than the header itself, so the candidate is rejected.
        if (length < 4) return false;

        seconds = (double)samplesPerFrame / sampleRate;
        return true;
    }

    private static bool IsId3v2(ReadOnlySpan<byte> mp3, int at) =>
        at + ID3v2HeaderLength <= mp3.Length &&
        mp3[at] == 'I' && mp3[at + 1] == 'D' && mp3[at + 2] == '3';

    private static int Id3v2Length(ReadOnlySpan<byte> mp3, int at)
    {
        // Sync-safe size: four 7-bit bytes (high bit always clear in a valid tag).
        var size = ((mp3[at + 6] & 0x7F) << 21) | ((mp3[at + 7] & 0x7F) << 14) |
                   ((mp3[at + 8] & 0x7F) << 7) | (mp3[at + 9] & 0x7F);
        // Flag bit 0x10 marks a footer, which adds another 10 bytes after the tag body. Example:
        // size bytes 00 00 02 01 give (2 << 7) | 1 = 257, so the tag spans 10 + 257 = 267 bytes,
        // or 277 with a footer.
        var footer = (mp3[at + 5] & 0x10) != 0;
        return ID3v2HeaderLength + size + (footer ? ID3v2HeaderLength : 0);
    }

    private const int ID3v1Length = 128;
    private const int ID3v2HeaderLength = 10;

    // Bitrates in kbit/s by bitrate index: MPEG-1 layers I, II and III, then MPEG-2/2.5
    // layer I and layers II/III ("free" and "bad" indices are rejected before lookup).
    private static readonly int[][] Bitrates =
    [
        [0, 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448],
        [0, 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384],
        [0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320],
        [0, 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256],
        [0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160],
    ];

    // MPEG version bits x sample-rate index: 2.5, reserved, 2, 1.
    private static readonly int[][] SampleRates =
    [
        [11025, 12000, 8000],
        [],
        [22050, 24000, 16000],
        [44100, 48000, 32000],
    ];
}
