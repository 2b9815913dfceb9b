/*
 * Condenses an imported document into its section count and a hex FNV-1a digest of its full text.
 * A stored entry's fingerprint can then be compared with a fresh import by record equality.
 */
namespace LorvoLix.Core.Library;

using System.Text;
using LorvoLix.Core.Documents;

/// <summary>What a library entry remembers of the book besides its path: the section count and a hash of the full text.
/// Equality over two value members, so both round-trip <c>==</c> without a comparer handed in.</summary>
public sealed record DocumentFingerprint(int SectionCount, string TextHash)
{
    public static DocumentFingerprint Of(ImportedDocument document) =>
        new(document.Sections.Count, Hash(document.FullText));

    /// <summary>FNV-1a over UTF-8 bytes, hex-encoded via the invariant formatter, so the digest is stable across .NET versions and cultures.
    /// Encoded a chunk at a time through <see cref="Encoding.GetBytes(ReadOnlySpan{char}, Span{byte})"/>: byte identical to one encode of the whole text,
    /// but no full size byte[] per call.
    /// Chunk borders never split a surrogate pair, which would encode lone surrogates as U+FFFD and change the digest.</summary>
    public static string Hash(string text)
    {
        const ulong Offset = 14695981039346656037UL, Prime = 1099511628211UL;
        text ??= string.Empty;
        var hash = Offset;
        // Four bytes per char is ample, since no UTF-16 char encodes to more than three UTF-8
        // bytes; the buffer is 4 KiB on the stack.
        Span<byte> buffer = stackalloc byte[ChunkChars * 4];
        var start = 0;
        while (start < text.Length)
        {
            var size = Math.Min(ChunkChars, text.Length - start);
            // For example, 1500 chars with a high surrogate at index 1023 give a first chunk of
            // 1023, and the next chunk starts with the whole pair. The last chunk is never
            // trimmed, so a trailing lone surrogate is still hashed.
            if (start + size < text.Length && char.IsHighSurrogate(text[start + size - 1]))
                size--;
            foreach (var b in buffer[..Encoding.UTF8.GetBytes(text.AsSpan(start, size), buffer)])
            {
                hash ^= b;
                hash *= Prime;
            }
            start += size;
        }
        // The digest is lowercase hex without leading zeros, so it runs up to 16 characters and
        // its length varies.
        return hash.ToString("x", System.Globalization.CultureInfo.InvariantCulture);
    }

    private const int ChunkChars = 1024;
}
