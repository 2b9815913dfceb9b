/*
 * Wraps PNG bytes with the pixel size taken straight from the header, so nothing is decoded.
 */
using System.Buffers.Binary;

namespace LorvoLix.Core.DocumentViewer;

/// <summary>A rendered page as PNG bytes, with the pixel size read from the PNG header.</summary>
public sealed record PageImage(byte[] Bytes, int PixelWidth, int PixelHeight)
{
	/// <returns>null when the bytes are not a PNG with an IHDR chunk and a positive size.</returns>
	public static PageImage? FromPng(byte[]? png)
	{
		// Checks the signature's first four bytes and the first chunk type at bytes 12..15; 24
		// bytes cover the big-endian width and height at 16 and 20.
		if (png is null || png.Length < 24
			|| png[0] != 0x89 || png[1] != (byte)'P' || png[2] != (byte)'N' || png[3] != (byte)'G'
			|| png[12] != (byte)'I' || png[13] != (byte)'H' || png[14] != (byte)'D' || png[15] != (byte)'R')
			return null;
		var width = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16, 4));
		var height = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20, 4));
		// Header values with the top bit set read as negative and are rejected here.
		if (width <= 0 || height <= 0)
			return null;
		return new PageImage(png, width, height);
	}
}
