/*
 * Decodes MP3 bytes to mono PCM. Bytes go through Mp3FrameSplitter, and each verified frame is fed
 * to NLayer's MpegFrameDecoder through the reused FrameReader adapter. Each frame is decoded into
 * the shared _frameBuffer, stereo is averaged to mono, and runs of equal sample rate are gathered
 * into PcmBlocks. A frame that throws is counted in DamagedFrames and replaced by silence of its
 * own length, so ProducedSamples keeps tracking the duration. Feed and Finish share one splitter,
 * so Finish must come last.
 */
using NLayer;

namespace LorvoLix.Core.Audio.Streaming;

/// <summary>PCM ready to be played: mono floats in [-1, 1].</summary>
public sealed record PcmBlock(float[] Samples, int SampleRate)
{
    /// <summary>
    /// For example, 22050 samples at 22050 Hz give 1.0 second, and a rate of 0 or below gives 0
    /// rather than a division.
    /// </summary>
    public double Seconds => SampleRate <= 0 ? 0 : Samples.Length / (double)SampleRate;
}

/// <summary>
/// Turns MP3 frames that have fully arrived into PCM.
/// A frame the decoder rejects is counted and replaced by silence, never played
/// as whatever the decoder produced from wrong bits.
/// </summary>
public sealed class Mp3StreamDecoder
{
    readonly Mp3FrameSplitter _splitter = new();
    readonly MpegFrameDecoder _decoder = new();
    /// <summary>
    /// The buffer holds 1152 values for each of two channels, interleaved.
    /// </summary>
    readonly float[] _frameBuffer = new float[1152 * 2];
    /// <summary>
    /// One reader serves every frame; Load swaps the frame in and rewinds it.
    /// </summary>
    readonly FrameReader _reader = new();

    public int SampleRate { get; private set; }

    /// <summary>Samples produced, silenced frames included — duration so far.</summary>
    public long ProducedSamples { get; private set; }

    /// <summary>
    /// Fed bytes the decoder has accounted for — a prefix of the stream. What
    /// lies beyond it is what the track still has to be reread from.
    /// </summary>
    public long DecodedThroughByte => _splitter.FramesEnd;

    /// <summary>Frames the decoder failed on.</summary>
    public int DamagedFrames { get; private set; }

    /// <summary>Decodes complete frames into PCM blocks, split where the sample rate changes.</summary>
    public IReadOnlyList<PcmBlock> Feed(ReadOnlySpan<byte> data) => Decode(_splitter.Feed(data));

    public IReadOnlyList<PcmBlock> Finish() => Decode(_splitter.Finish());

    List<PcmBlock> Decode(IReadOnlyList<Mp3Frame> frames)
    {
        var blocks = new List<PcmBlock>();
        var current = new List<float>();
        // Because rate starts at 0 and current is empty, the first frame never causes a split.
        var rate = 0;

        foreach (var frame in frames)
        {
            var frameRate = frame.Header.SampleRate;
            // Frames at 24000, 24000 and 22050 Hz yield one block of two frames at 24000 and one
            // block at 22050. Blocks never span two Feed calls.
            if (current.Count > 0 && frameRate != rate)
            {
                blocks.Add(new PcmBlock(current.ToArray(), rate));
                current.Clear();
            }
            rate = frameRate;

            // This is fixed by the first frame ever decoded; later rate changes only show in the
            // block rates.
            if (SampleRate == 0)
                SampleRate = frameRate;

            AppendFrame(frame, current);
        }

        if (current.Count > 0)
        {
            blocks.Add(new PcmBlock(current.ToArray(), rate));
        }

        // These counts are mono samples after the mixdown, with silenced frames included.
        foreach (var block in blocks)
            ProducedSamples += block.Samples.Length;

        return blocks;
    }

    void AppendFrame(Mp3Frame frame, List<float> into)
    {
        // This is the per-channel sample count from the header, and it sets the length of the
        // silence that replaces a failed frame.
        int samples = frame.Header.Samples;
        int channels = frame.Header.Channels;

        int read;
        try
        {
            _reader.Load(frame);
            read = _decoder.DecodeFrame(_reader, _frameBuffer, 0);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A frame that fails its CRC, or garbage that looked like a header.
            // Keep going, and leave the hole in the audio's own timeline.
            DamagedFrames++;
            // The decoder is reset so nothing left over from the failed frame feeds into the next
            // one.
            _decoder.Reset();
            for (int i = 0; i < samples; i++)
                into.Add(0f);

            return;
        }

        // Stereo comes out interleaved and is mixed down to mono.
        if (channels == 2)
        {
            // Here read counts interleaved values. For example, L 0.4 and R -0.2 become 0.1, and
            // an odd trailing value is skipped.
            for (int i = 0; i + 1 < read; i += 2)
                into.Add(0.5f * (_frameBuffer[i] + _frameBuffer[i + 1]));
        }
        else
        {
            for (int i = 0; i < read; i++)
                into.Add(_frameBuffer[i]);
        }
    }

    /// <summary>
    /// Hands NLayer one frame at a time, so it is given exactly the bytes
    /// of the frame in front of it and nothing that belongs to another one.
    /// </summary>
    sealed class FrameReader : IMpegFrame
    {
        /// <summary>
        /// This stays unset until Load, and Reset checks for null because of it.
        /// </summary>
        Mp3Frame _frame = null!;
        int _offset;
        int _bits;
        ulong _bucket;

        Mp3FrameHeader Header => _frame.Header;

        public void Load(Mp3Frame frame)
        {
            _frame = frame;
            Reset();
        }

        public int SampleRate => Header.SampleRate;

        public int SampleRateIndex => Header.SampleRateIndex;

        public int FrameLength => Header.Length;

        public int BitRate => Header.Bitrate;

        public int BitRateIndex => Header.BitrateIndex;

        /// <summary>
        /// This maps the header's version field: 3 means MPEG-1, 2 means MPEG-2, and any other
        /// value means MPEG-2.5.
        /// </summary>
        public MpegVersion Version => Header.VersionBits switch
        {
            2 => MpegVersion.Version2,
            3 => MpegVersion.Version1,
            _ => MpegVersion.Version25,
        };

        public MpegLayer Layer => (MpegLayer)Header.Layer;

        public MpegChannelMode ChannelMode => (MpegChannelMode)Header.ChannelModeBits;

        public int ChannelModeExtension => Header.ModeExtension;

        public int SampleCount => Header.Samples;

        public bool IsCopyrighted => Header.Copyright;

        public bool HasCrc => Header.HasCrc;

        // Frames only reach here after the splitter has verified them.
        public bool IsCorrupted => false;

        public void Reset()
        {
            // Past the 4-byte header, and the 2-byte CRC when there is one.
            _offset = _frame is { Header.HasCrc: true } ? 4 + 2 : 4;
            _bits = 0;
            _bucket = 0;
        }

        public int ReadBits(int bitCount)
        {
            if (bitCount is < 1 or > 32)
                throw new ArgumentOutOfRangeException(nameof(bitCount));

            var data = _frame.Data;
            // Bits come most significant first, loaded a byte at a time. From bytes AB CD,
            // ReadBits(4) gives 0xA and leaves 4 bits. ReadBits(8) then loads CD and gives (0xABCD
            // >> 4) & 0xFF = 0xBC.
            while (_bits < bitCount)
            {
                // Reading past the frame throws, and AppendFrame turns that into a silenced frame.
                if (_offset >= data.Length)
                    throw new EndOfStreamException();

                _bucket = (_bucket << 8) | data[_offset++];
                _bits += 8;
            }

            // At most 39 bits are pending, so the 64-bit bucket never loses bits that have not
            // been read. Older bits are masked off.
            int result = (int)((_bucket >> (_bits - bitCount)) & ((1UL << bitCount) - 1));
            _bits -= bitCount;
            return result;
        }
    }
}
