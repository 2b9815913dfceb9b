/*
 * Parses a four-byte MPEG audio frame header into its fields and derives the bitrate, sample rate,
 * samples per frame and frame length in bytes. It also checks whether a frame's bytes carry a
 * Xing, Info or VBRI tag. TryParse takes a buffer and an offset, so it can be tried at successive
 * positions, and IsInfoFrame is then called on the parsed header with that frame's bytes.
 */
using System;
namespace LorvoLix.Core.Audio.Streaming;

public readonly record struct Mp3FrameHeader(int VersionBits, int Layer, int BitrateIndex, int Bitrate,
	int SampleRateIndex, int SampleRate, int Length, int Samples, int ChannelModeBits, int ModeExtension,
	bool HasCrc, bool Copyright) {
	public bool IsMpeg1 => VersionBits == 3;
	public int Channels => ChannelModeBits == 3 ? 1 : 2;
	public double Seconds => (double)Samples / SampleRate;

	private static readonly int[][] Bitrates = [
		[0, 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448],
		[0, 32, 48, 56,  64,  80,  96, 112, 128, 160, 192, 224, 256, 320, 384],
		[0, 32, 40, 48,  56,  64,  80,  96, 112, 128, 160, 192, 224, 256, 320],
		[0, 32, 48, 56,  64,  80,  96, 112, 128, 144, 160, 176, 192, 224, 256],
		[0,  8, 16, 24,  32,  40,  48,  56,  64,  80,  96, 112, 128, 144, 160]
	];
	private static readonly int[][] SampleRates = [
		[11025, 12000, 8000],
		[],
		[22050, 24000, 16000],
		[44100, 48000, 32000]
	];

	public static bool TryParse(ReadOnlySpan<byte> data, int at, out Mp3FrameHeader header) {
		header = default;
		// Four bytes must fit at the offset; a short buffer is a plain failure.
		if (at < 0 || at + 4 > data.Length) return false;
		var b1 = data[at + 1]; var b2 = data[at + 2]; var b3 = data[at + 3];
		// Frame sync: the first byte and the top three bits of the second are all ones.
		if (data[at] != 0xFF || (b1 & 0xE0) != 0xE0) return false;
		var version = (b1 >> 3) & 3;
		var layerBits = (b1 >> 1) & 3;
		var bitrateIdx = (b2 >> 4) & 0x0F;
		var sampleRateIdx = (b2 >> 2) & 3;
		var padding = (b2 >> 1) & 1;
		if (version == 1 || layerBits == 0 || bitrateIdx == 0 || bitrateIdx == 15 || sampleRateIdx == 3) return false;
		var layer = 4 - layerBits;
		var isMpeg1 = version == 3;
		var bitrateRow = isMpeg1 ? layer - 1 : layer == 1 ? 3 : 4;
		var bitrate = Bitrates[bitrateRow][bitrateIdx] * 1000;
		var sampleRate = SampleRates[version][sampleRateIdx];
		var samples = layer switch { 1 => 384, 2 => 1152, _ => isMpeg1 ? 1152 : 576 };
		// Example: layer III, MPEG-1, 128 kbps, 44100 Hz gives 1152 / 8 × 128000 / 44100 = 417
		// bytes in integer arithmetic, plus padding.
		var length = layer == 1 ? (12 * bitrate / sampleRate + padding) * 4 : samples / 8 * bitrate / sampleRate + padding;
		if (length < 4) return false;
		header = new(version, layer, bitrateIdx, bitrate, sampleRateIdx, sampleRate, length, samples,
			(b3 >> 6) & 3, (b3 >> 4) & 3, (b1 & 1) == 0, (b3 & 0x08) != 0);
		return true;
	}
	public bool IsInfoFrame(ReadOnlySpan<byte> frame) {
		if (Layer != Mp3LayerFixed) return false;
		var sideInfo = IsMpeg1 ? (Channels == 1 ? 17 : 32) : (Channels == 1 ? 9 : 17);
		// The tag follows the four header bytes, an optional two-byte CRC and the side
		// information.
		var at = 4 + (HasCrc ? 2 : 0) + sideInfo;
		if (frame.Length >= at + 4) {
			var id = frame.Slice(at, 4);
			if (id.SequenceEqual("Xing"u8) || id.SequenceEqual("Info"u8)) return true;
		}
		// Otherwise the VBRI tag is looked for at a fixed offset of 36 bytes.
		return frame.Length >= 40 && frame.Slice(36, 4).SequenceEqual("VBRI"u8);
	}
	const int Mp3LayerFixed = 3;
}

public sealed record Mp3Frame(Mp3FrameHeader Header, byte[] Data);
