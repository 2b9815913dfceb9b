/*
 * Turns raw file bytes into a string by trying, in order, a byte order mark, strict UTF-8,
 * BOM-less UTF-16 recognised from where its zero bytes fall, and finally a single-byte code page
 * chosen by LooksHebrew. The legacy encodings are loaded lazily through CodePage, at most once per
 * code page, with Latin-1 used when the provider cannot supply them. Each step returns as soon as
 * it accepts the bytes, so the order decides which reading wins.
 */
using System.Text;

namespace LorvoLix.Core.DocumentViewer;

/// <summary>
/// Bytes to text, without ever mojibake: a text file that is not Unicode is
/// Windows Hebrew (1255) when its high bytes are Hebrew letters, else the
/// Windows Latin code page (1252).
/// </summary>
public static class TextFileDecoder
{
    public static string Decode(byte[] bytes)
    {
        if (bytes.Length == 0)
            return string.Empty;
        // The byte order mark is skipped rather than decoded, so the text never starts with
        // U+FEFF.
        if (bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }))
            return Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
        if (bytes.AsSpan().StartsWith(new byte[] { 0xFF, 0xFE }))
            return Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        if (bytes.AsSpan().StartsWith(new byte[] { 0xFE, 0xFF }))
            return Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);
        try
        {
            // throwOnInvalidBytes makes any malformed sequence throw, which is the signal to move
            // on; pure ASCII always passes here.
            string utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                .GetString(bytes);
            // Valid UTF-8 that contains a NUL is rejected, because UTF-16 text of ASCII letters
            // also decodes as valid UTF-8 with NULs.
            if (!utf8.Contains('\0'))
                return utf8;
        }
        catch (DecoderFallbackException)
        {
        }
        // Unmarked UTF-16 has a zero byte next to every Latin character; read
        // as one-byte text it would interleave the letters with NULs.
        if (UnmarkedUtf16(bytes) is { } utf16)
            return utf16.GetString(bytes);
        // When the chosen code page is null, Latin-1 is used, which maps every byte to a
        // character, so this last step cannot fail.
        Encoding? fallback = LooksHebrew(bytes) ? Windows1255.Value : Windows1252.Value;
        return (fallback ?? Encoding.Latin1).GetString(bytes);
    }

    // The legacy code pages come from the code page provider; where it is
    // unavailable they are null and Latin-1 is used instead.
    static readonly Lazy<Encoding?> Windows1255 = new(() => CodePage(1255));
    static readonly Lazy<Encoding?> Windows1252 = new(() => CodePage(1252));

    static Encoding? CodePage(int number)
    {
        try
        {
            // The provider is registered before the lookup because the extra code pages are found
            // only once it is registered; if either call throws, the result is null.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(number);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// UTF-16 told by its zeros: a zero byte where ASCII is generally is what
    /// BOM-less UTF-16 looks like, and none of the legacy code pages have any.
    /// </summary>
    static Encoding? UnmarkedUtf16(byte[] bytes)
    {
        // The sample is at most 4096 bytes, rounded down to an even count so bytes pair up as
        // UTF-16 units: 4097 bytes gives 4096 and 7 gives 6. Below 4 bytes there is too little to
        // judge.
        int sample = Math.Min(bytes.Length, 4096) & ~1;
        if (sample < 4)
            return null;
        int nulLow = 0, nulHigh = 0;
        for (int i = 0; i < sample; i++)
        {
            // Matches are counted separately at even and odd offsets: in little-endian UTF-16 the
            // zero high byte of an ASCII character sits at odd offsets, in big-endian at even
            // ones.
            if (bytes[i] is 0 or 5)
            {
                if (i % 2 == 0)
                    nulLow++;
                else
                    nulHigh++;
            }
        }
        int pairs = sample / 2;
        // One position needs at least 70% of the pairs and the other under 10%: with 100 pairs,
        // nulHigh 70 and nulLow 9 gives little-endian, but nulLow 10 gives nothing.
        if (nulHigh * 10 >= pairs * 7 && nulLow * 10 < pairs)
            return Encoding.Unicode;
        if (nulLow * 10 >= pairs * 7 && nulHigh * 10 < pairs)
            return Encoding.BigEndianUnicode;
        return null;
    }

    /// <summary>
    /// Hebrew letters as Windows-1255 high bytes: at least six in ten high
    /// bytes must lie in 0xE0-0xFA or 0xC0-0xD2, and at least six in ten must
    /// stand next to another high byte, as letters inside a word do.
    /// </summary>
    public static bool LooksHebrew(byte[] bytes)
    {
        int high = 0, hebrew = 0, contact = 0;
        for (int i = 0; i < bytes.Length; i++)
        {
            if (bytes[i] < 0x80)
                continue;
            high++;
            bool definite = bytes[i] is >= 0xE0 and <= 0xFA;
            bool ambiguous = bytes[i] is >= 0xC0 and <= 0xD2;
            if (definite || ambiguous)
                hebrew++;
            // A high byte counts as in contact when a neighbour on either side is also high, so a
            // lone accented letter in Latin text does not count, while each letter of a word does.
            bool besideHigh = (i > 0 && bytes[i - 1] >= 0x80)
                || (i + 1 < bytes.Length && bytes[i + 1] >= 0x80);
            if (besideHigh)
                contact++;
        }
        // For example, 10 high bytes with 7 in the ranges and 6 in contact passes (70 ≥ 60, 60 ≥
        // 60); bytes with no high byte at all are never Hebrew.
        return high > 0 && hebrew * 10 >= high * 6 && contact * 10 >= high * 6;
    }
}
